/*
 * Contract for mapping kitchen orders and routing data into MiniOrb DTOs. Its update methods take
 * an existing MiniOrbOrderDto, the instance's MiniOrbDataDto, a KVS name and MiniOrb settings, and
 * return a DTO.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Interfaces {
    public interface IMiniOrbKitchenMapper {
        KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data);
        MiniOrbOrderDto KitchenOrderMapToDto(IKitchenOrder order);

        MiniOrbOrderDto UpdateOrderDtoForKvsInstance(IKitchenOrder order, MiniOrbOrderDto orderDto,
            MiniOrbDataDto dataDto, string kvsName, ISettingsFrontMiniOrb settingsMiniOrb);

        /// <summary>
        /// Returns a bool worked out from the routing data and a terminal name.
        /// </summary>
        bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName);

        MiniOrbOrderDto UpdateOrderDtoWithoutSeparationItems(IKitchenOrder order, MiniOrbOrderDto orderDto,
            MiniOrbDataDto dataDto, string kvsName, ISettingsFrontMiniOrb settingsMiniOrb);
    }
}
