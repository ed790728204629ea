/*
 * Contract for building and updating the cached records behind KVS orders: OrderInfoCashed,
 * BumpInfoData and BumpStates. The create methods take an order and related DTOs and return a new
 * record. The order info update methods return an OrderInfoCashed, while the bump info and state
 * updates return nothing.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IStorageHelper {
        OrderInfoCashed CreateOrderInfo(KvsOrderDto orderDto, IKitchenOrder order);
        /// <summary>
        /// Overload that needs no KvsOrderDto.
        /// </summary>
        OrderInfoCashed CreateOrderInfo(IKitchenOrder order);

        /// <summary>
        /// isClearBackgroundColor defaults to false.
        /// </summary>
        OrderInfoCashed UpdateOrderInfo(KvsOrderDto orderDto, OrderInfoCashed info, IKitchenOrder order,
            bool isClearBackgroundColor = false);

        OrderInfoCashed UpdateDeletedInfo(IKitchenOrder order, OrderInfoCashed orderInfo);
        OrderInfoCashed UpdateOrderInfoForOutOfTurn(OrderInfoCashed orderInfoCashed, OutOfTurnInfo newOutOfTurnInfo);
        BumpInfoData CreateBumpInfo(IKitchenOrder order, KitchenOrderDataDto orderData);

        void UpdateBumpInfo(IKitchenOrder order, BumpInfoData bumpInfo, KitchenOrderDataDto orderData);
        void UpdateBumpInfoForAverage(KvsOrderDto orderDto, BumpInfoData bumpInfo);
        BumpStates CreateBumpStates(Guid orderId, KitchenOrderStates states);
        void UpdateStates(BumpStates currentStateInfo, KitchenOrderStates orderState);
    }
}
