/*
 * Disposable contract for one KVS display instance. It receives fiscal state, client id, settings
 * and terminal info, and keeps a KvsOrderDto collection that GetOrders returns. It sends orders,
 * history, errors, zoom, plugin status and main terminal data. Activated and Deactivated switch
 * the instance on and off.
 */
using System;
using System.Collections.Generic;
using LoadingStatus.Checker;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IKVSInstanceService : IDisposable {
        void FiscalStateUpdated(FiscalState state);
        void ChangeClientId(string client);
        void ChangeSettingsKvs(ISettingsFrontKvs settingsKvsToUpdate, string client);
        /// <summary>
        /// Only activation takes a flag, isOnlyLocalFiscalState; Deactivated takes no arguments.
        /// </summary>
        void Activated(bool isOnlyLocalFiscalState);
        void Deactivated();
        void SendWithError(string errorMessage, int tryCount);
        void ClearError();
        /// <summary>
        /// needDisableTouchScreenAndCom defaults to false, so callers that leave it out do not ask
        /// for that disabling.
        /// </summary>
        void AddTerminalInfo(ResponseForTerminal terminalInfo, bool needDisableTouchScreenAndCom = false);
        void ChangeZoom();
        void SendHistoryOrders();
        void ChangeCurrentHistory(int pos);
        void SendOrders();
        void DeleteOrder(Guid orderId);
        bool HasError();
        void DeleteParkingData(IKitchenOrder order);
        void UpdateOrderCollection(KvsOrderDto orderDto);
        /// <summary>
        /// isHideOperation defaults to false; routingDataDto supplies the routing data that comes
        /// with the order.
        /// </summary>
        void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false);
        string GetTerminalRole();
        void SendMainTerminalDto(MainTerminalDto mainTerminalDto);
        void SetZoomFromSettings();
        void SendPluginStatus(PluginStatusDto status);

        bool IsExistHistoryOrders();
        
        void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker);

        List<KvsOrderDto> GetOrders();
    }
}
