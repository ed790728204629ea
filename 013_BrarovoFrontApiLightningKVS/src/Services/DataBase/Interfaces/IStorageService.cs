/*
 * Declares a disposable store with three kinds of per-order records keyed by order id: bump
 * states, bump info and order info. It also holds a fiscal state that is read with no key.
 * IsInited exposes whether the store was initialised, and Connect is declared beside it, but the
 * interface enforces no call order. Records are inserted, read by id and updated from kitchen
 * orders, KvsOrderDto objects or bump action info. GetAllBumpInfo returns bump info records as a
 * list, and ClearData wipes stored data.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces
{
    public interface IStorageService : IDisposable
    {
        bool IsInited { get; }

        void Connect();
        void InsertBumpState(Guid orderId, KitchenOrderStates state);
        void InsertBumpInfo(IKitchenOrder order, KitchenOrderDataDto data, DateTime timeCreated);
        void InsertOrderInfo(IKitchenOrder orderInfo, DateTime timeCreated);
        FiscalState GetFiscalState();
        BumpInfoData GetBumpInfo(Guid orderId);
        OrderInfoCashed GetOrderInfo(Guid orderId);
        BumpStates GetBumpStates(Guid orderId);
        List<BumpInfoData> GetAllBumpInfo();
        void UpdateBumpStates(BumpStates state, KitchenOrderStates routingState);
        void UpdateDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo);
        void UpdateOrderInfoBackgroundColor(OrderInfoCashed orderInfoCashed, string backgroundColor);
        /// <summary>
        /// The optional order defaults to null and the colour-clearing flag to false, so a caller
        /// may pass only the DTO and sauce mask.
        /// </summary>
        void UpdateOrderInfo(KvsOrderDto orderDto, string sauceMask, IKitchenOrder order = null, bool isClearBackgroundColor = false);
        void UpdateOrderInfoOutOfTurn(OrderInfoCashed orderInfoCashed, KvsOrderDto orderDto, string terminalCode);
        void UpdateFiscalState(FiscalState fiscalState);
        void UpdateBumpInfoByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo);
        void UpdateBumpInfo(IKitchenOrder order, IBumpActionInfo info);
        void ClearData();
    }
}
