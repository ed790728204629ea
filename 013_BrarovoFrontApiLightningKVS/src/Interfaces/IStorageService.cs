/*
 * Disposable storage contract for KVS order data: bump states, bump info, cached order info and
 * fiscal state. Each has insert or get operations plus updates, and ClearData wipes the stored
 * data. Connect and IsInited let callers set up the connection and check whether it is ready.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IStorageService : IDisposable {
        bool IsInited { get; }
        void Connect();
        void InsertBumpState(Guid orderId, KitchenOrderStates state);
        void InsertBumpInfo(IKitchenOrder order, KitchenOrderDataDto data);
        void InsertOrderInfo(IKitchenOrder orderInfo);
        FiscalState GetFiscalState();
        BumpInfoData GetBumpInfo(Guid orderId);
        OrderInfoCashed GetOrderInfo(Guid orderId);
        BumpStates GetBumpStates(Guid orderId);
        /// <summary>
        /// The only read that returns a collection; the other getters return single records, most
        /// of them by order Guid.
        /// </summary>
        List<BumpInfoData> GetAllBumpInfo();
        void UpdateBumpStates(BumpStates state, KitchenOrderStates routingState);
        void UpdateDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo);
        void UpdateOrderInfoBackgroundColor(OrderInfoCashed orderInfoCashed, string backgroundColor);
        /// <summary>
        /// order defaults to null and isClearBackgroundColor to false.
        /// </summary>
        void UpdateOrderInfo(KvsOrderDto orderDto, IKitchenOrder order = null, bool isClearBackgroundColor = false);
        void UpdateOrderInfoOutOfTurn(OrderInfoCashed orderInfoCashed, KvsOrderDto orderDto, string terminalCode);
        void UpdateFiscalState(FiscalState fiscalState);
        void UpdateBumpInfoByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo);
        void UpdateBumpInfo(IKitchenOrder order, IBumpActionInfo info);
        void ClearData();
    }
}
