/*
 * Declares the mapping between kitchen domain objects and display DTOs. Routing data becomes a
 * KitchenOrderDataDto, routing actions plus a terminal name become a view-mode string, and an
 * IKitchenOrder with its OrderInfoCashed becomes a KvsOrderDto. Further members adjust an existing
 * KvsOrderDto for a terminal, set shown times by role, set origin names and handle product
 * modifiers. The two GetProduct methods take a list and one KitchenItemProductDto and return a
 * KitchenItemProductDto.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IKitchenMapperService : IDisposable
    {
        KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data);
        string RoutingActionsMapToViewMode(List<KVSActionDto> actions, string kvsName);
        /// <summary>
        /// The optional DTO and terminal settings default to null, so the same call serves both
        /// creating a fresh DTO and passing an existing one.
        /// </summary>
        KvsOrderDto KitchenOrderMapToDto(IKitchenOrder order, OrderInfoCashed infoCashed, KvsOrderDto orderDto = null, TerminalSettings terminalSettings = null);
        void SetOrderDateTimeToShownByRole(KvsOrderDto orderDto, IKitchenOrder order, string role);
        void UpdateCurrent(KvsOrderDto orderDto, IKitchenOrder order = null, bool isClearBackgroundColor = false);
        KvsOrderDto UpdateOrderDtoForKvsInstance(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings, OrderInfoCashed infoCashed, ISettingsFrontKvs settingsKvs);
        bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName);
        KvsOrderDto UpdateOrderDtoWithoutSeparationItems(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings, ISettingsFrontKvs settingsKvs, OrderInfoCashed infoCashed);
        string GetMappedWriteOffDataToDto(string writeOffName);
        void SetOriginName(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings, ISettingsFrontKvs settingsFrontKvs = null);
        /// <summary>
        /// The product amount and deleted flag are passed alongside the modifiers, so modifier
        /// updates can take the parent product's state into account.
        /// </summary>
        void UpdateModifiers(List<ModifierDto> modifiers, KitchenItemProductDto productDto, int productAmount, bool productDeleted);
        void ModifiersMapToDto(IKitchenOrderProductItem product, KitchenItemProductDto productDto);
        KitchenItemProductDto GetProductDtoLikeProductDto(List<KitchenItemProductDto> kitchenItems, KitchenItemProductDto kitchenItem);
        KitchenItemProductDto GetProductLikeProductForSauce(List<KitchenItemProductDto> kitchenItems, KitchenItemProductDto kitchenItem);
    }
}
