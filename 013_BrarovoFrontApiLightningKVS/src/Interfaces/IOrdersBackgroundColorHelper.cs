/*
 * Contract that sets background colors on one KvsOrderDto using the lists of saved and other
 * orders, and reports a bool result.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IOrdersBackgroundColorHelper {
        bool SetBackgroundColors(Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder.KvsOrderDto o,
            List<Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder.KvsOrderDto> savedOrders,
            List<Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder.KvsOrderDto> otherOrders);
    }
}
