/*
 * Declares storage for cached per-order information. An order is inserted with its creation time
 * and read back by id as an OrderInfoCashed. It is then changed through separate updates for DTO
 * data, deleted positions, background colour and out-of-turn data, and ClearData wipes the store.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces
{
    public interface IOrderInfoService
    {
        void Insert(IKitchenOrder order, DateTime timeCreated);
        OrderInfoCashed Get(Guid orderId);
        void Update(KvsOrderDto orderDto, string sauceMask, IKitchenOrder order = null, bool isClearBackgroundColor = false);
        void UpdateForDeletedPosition(IKitchenOrder order, OrderInfoCashed orderInfo);
        void UpdateBackgroundColor(OrderInfoCashed infoCashed, string backgrounColor);
        void UpdateOutOfTurnInfo(OrderInfoCashed orderInfoCashed, KvsOrderDto orderDto, string terminalCode);
        void ClearData();
    }
}
