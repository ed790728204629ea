/*
 * Declares the disposable per-terminal display instance. It takes in fiscal state, client id,
 * settings changes, activation, deactivation and terminal info, and exposes sending of orders,
 * history orders, main-terminal data and plugin status. An error state is set by SendWithError
 * with a message and try count, cleared by ClearError and queried through HasError. Orders are
 * deleted by id or by kitchen order and updated from a KvsOrderDto, and GetOrders returns them as
 * a list.
 */
using LoadingStatus.Checker;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IKVSInstanceService : IDisposable
    {
        void FiscalStateUpdated(FiscalState state);
        void ChangeClientId(string client);
        void ChangeSettingsKvs(ISettingsFrontKvs settingsKvsToUpdate, string client);        
        void Activated(bool isOnlyLocalFiscalState);
        void Deactivated();
        void SendWithError(string errorMessage, int tryCount);
        void ClearError();
        void AddTerminalInfo(ResponseForTerminal terminalInfo, bool needDisableTouchScreenAndCom = false);
        void ChangeZoom();
        void SendHistoryOrders();
        void ChangeCurrentHistory(int pos);
        void SendOrders();
        void DeleteOrder(Guid orderId);
        bool HasError();
        void DeleteParkingData(Data.Kitchen.IKitchenOrder order);
        void UpdateOrderCollection(KvsOrderDto orderDto);
        /// <summary>
        /// isHideOperation defaults to false, so plain callers pass only the order and its routing
        /// data.
        /// </summary>
        void DeleteIfNeedOrder(Data.Kitchen.IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false);
        string GetTerminalRole();
        void SendMainTerminalDto(MainTerminalDto mainTerminalDto);
        void SetZoomFromSettings();
        void SendPluginStatus(PluginStatusDto status);
        bool IsExistHistoryOrders();
        void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker);
        List<KvsOrderDto> GetOrders();
        bool IsActiveTerminal();
    }
}
