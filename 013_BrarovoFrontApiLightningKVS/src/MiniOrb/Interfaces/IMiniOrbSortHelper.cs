/*
 * One void method that takes two MiniOrbDataDto objects and a page number.
 */
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Interfaces {
    public interface IMiniOrbSortHelper {
        void GetSortedOrders(MiniOrbDataDto data, MiniOrbDataDto kvsData, int page);
    }
}
