/*
 * Disposable contract for turning kitchen orders and routing data into KVS DTOs. It maps routing
 * data and actions, builds or updates KvsOrderDto from an IKitchenOrder using cached order info,
 * terminal settings and KVS settings, and fills in products, modifiers, origin name and shown
 * times. Some methods return a DTO, while others take a DTO and return nothing.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IKitchenMapper : IDisposable {
        string RoutingActionsMapToViewMode(List<KVSActionDto> actions, string kvsName);
        KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data);

        /// <summary>
        /// orderDto and terminalSettings default to null, so the mapper can be called with only the
        /// order and its cached info.
        /// </summary>
        KvsOrderDto KitchenOrderMapToDto(IKitchenOrder order, OrderInfoCashed infoCashed,
            KvsOrderDto orderDto = null, TerminalSettings terminalSettings = null);

        void SetOrderDateTimeToShownByRole(KvsOrderDto orderDto, IKitchenOrder order, string role);

        /// <summary>
        /// order defaults to null and isClearBackgroundColor to false.
        /// </summary>
        void UpdateCurrent(KvsOrderDto orderDto, IKitchenOrder order = null, bool isClearBackgroundColor = false);

        KvsOrderDto UpdateOrderDtoForKvsInstance(IKitchenOrder order, KvsOrderDto orderDto,
            TerminalSettings terminalSettings, OrderInfoCashed infoCashed, ISettingsFrontKvs settingsKvs);

        bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName);


        /// <summary>
        /// Takes the same inputs as UpdateOrderDtoForKvsInstance, but settingsKvs and infoCashed
        /// come in the opposite order, so positional calls must match each signature.
        /// </summary>
        KvsOrderDto UpdateOrderDtoWithoutSeparationItems(IKitchenOrder order, KvsOrderDto orderDto,
            TerminalSettings terminalSettings, ISettingsFrontKvs settingsKvs, OrderInfoCashed infoCashed);

        string GetMappedWriteOffDataToDto(string writeOffName);

        void SetOriginName(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings,
            ISettingsFrontKvs settingsFrontKvs);
        
        void UpdateModifiers(List<ModifierDto> modifiers, KitchenItemProductDto productDto, decimal productAmount, bool productDeleted);
        void ModifiersMapToDto(IKitchenOrderProductItem product, KitchenItemProductDto productDto);
        KitchenItemProductDto GetProductDtoLikeProductDto(List<KitchenItemProductDto> kitchenItems, KitchenItemProductDto kitchenItem);
        KitchenItemProductDto GetProductLikeProductForSauce(List<KitchenItemProductDto> kitchenItems, KitchenItemProductDto kitchenItem);
    }
}
