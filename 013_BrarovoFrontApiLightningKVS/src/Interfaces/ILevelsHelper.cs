/*
 * Contract with a single method that returns a list of KvsOrderDto.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface ILevelsHelper {
        List<KvsOrderDto> GetOrders();
    }
}
