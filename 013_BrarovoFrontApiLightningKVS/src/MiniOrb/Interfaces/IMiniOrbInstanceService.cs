/*
 * Disposable contract for one MiniOrb display instance. It takes a client id and settings, keeps a
 * MiniOrbOrderDto collection, sends orders, errors and plugin status, and pages through
 * ChangePage.
 */
using System;
using LoadingStatus.Checker;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Interfaces {
    public interface IMiniOrbInstanceService : IDisposable {
        void ChangeClientId(string client);
        void ChangeSettingsMiniOrb(ISettingsFrontMiniOrb settingsMiniOrbToUpdate, string client);
        void Activated();
        void Deactivated();
        void SendWithError(string errorMessage, int tryCount);
        void ClearError();
        /// <summary>
        /// isOldOrdersError defaults to false.
        /// </summary>
        void SendOrders(bool isOldOrdersError = false);
        bool HasError();
        void UpdateOrderCollection(MiniOrbOrderDto orderDto);
        /// <summary>
        /// isHideOperation defaults to false. The order type is written as
        /// Data.Kitchen.IKitchenOrder, which resolves through the enclosing Brarovo.Front.Api
        /// namespace.
        /// </summary>
        void DeleteIfNeedOrder(Data.Kitchen.IKitchenOrder order, KitchenOrderDataDto routingDataDto,
            bool isHideOperation = false);

        void SendPluginStatus(PluginStatusDto status);
        void DeleteOrder(Guid orderId);

        void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker);
        void ChangePage(int page);
    }
}
