/*
 * Maps kitchen routing data and kitchen orders into the DTOs sent to a kitchen display terminal,
 * and decides whether an order belongs to a given terminal. RoutingDataMapToDto turns routing
 * state, order-level and item-level actions and queue codes into a DTO tree, yielding null for
 * each null branch. KitchenOrderMapToDto builds a base order DTO. UpdateOrderDtoForKvsInstance
 * then runs UpdateOrderDtoWithoutSeparationItems, which needs the DTO's RoutingData to hold an
 * action for the terminal and fills origin, external data and special prefix.
 * SeparationOrderForSend then copies the result into a new DTO for that terminal. The logger and
 * external data service injected at construction are the only state.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services
{
    public class MiniOrbKitchenMapperService : IMiniOrbKitchenMapperService
    {
        /// <summary>
        /// Used for every informational and error message, including the per-call traces of
        /// terminal actions.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Fills external-data fields on an order DTO during the update step.
        /// </summary>
        private readonly IMiniOrbExternalDataService externalDataHelper;

        public MiniOrbKitchenMapperService(ILog log, IMiniOrbExternalDataService externalDataHelper)
        {
            // Both dependencies are required, so later calls never need to check them for null.
            this.logger = log ?? throw new ArgumentNullException(nameof(log));
            this.externalDataHelper = externalDataHelper ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Builds a new DTO tree from routing data; scalar flags are copied as they are, and each
        /// nested part is mapped by a helper that returns null for a null input.
        /// </summary>
        public KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data)
        {
            if (data == null)
            {
                logger.Info("[MiniOrbKitchenMapper.RoutingDataMapToDto] KitchenOrderData is null");
                return null;
            }
            return new KitchenOrderDataDto()
            {
                state = data.state,
                actions = RoutingActionsDataMapToDto(data.actions),
                items = RoutingItemsDataMapToDto(data.items),
                queue = KitchenOrderAdditionalDataMapToDto(data.queue),
                deleted = data.deleted,
                paid = data.paid,
                clear = data.clear
            };
        }

        /// <summary>
        /// Static because it uses no instance state; a null list gives null, while an empty list
        /// gives an empty list.
        /// </summary>
        private static List<KVSActionDto> RoutingActionsDataMapToDto(List<KVSAction> actions)
        {
            if (actions == null)
            {
                return null;
            }

            List<KVSActionDto> actionDtos = new List<KVSActionDto>();
            foreach (KVSAction action in actions)
            {
                actionDtos.Add(new KVSActionDto()
                {
                    terminalCode = action.terminalCode,
                    bumpToStatusCode = action.accessLevel?.bumpToStatusCode
                });
            }

            return actionDtos;
        }

        /// <summary>
        /// Item actions go through the same action mapper, so a null item action list stays null in
        /// the item DTO.
        /// </summary>
        private List<KitchenOrderItemDataDto> RoutingItemsDataMapToDto(List<KitchenOrderItemData> items)
        {
            if (items == null)
            {
                return null;
            }

            List<KitchenOrderItemDataDto> itemsDto = new List<KitchenOrderItemDataDto>();
            foreach (KitchenOrderItemData item in items)
            {
                itemsDto.Add(new KitchenOrderItemDataDto()
                {
                    id = item.id,
                    actions = RoutingActionsDataMapToDto(item.actions),
                    deleted = item.deleted,
                    parentItemId = item.parentItemId
                });
            }

            return itemsDto;
        }

        /// <summary>
        /// Copies only the group and queue codes.
        /// </summary>
        private KitchenOrderAdditionalDataDto KitchenOrderAdditionalDataMapToDto(KitchenOrderAdditionalData data)
        {
            if (data == null)
            {
                return null;
            }

            return new KitchenOrderAdditionalDataDto()
            {
                group_code = data.group_code,
                queue_code = data.queue_code
            };
        }

        /// <summary>
        /// Any exception during mapping is logged and turned into a null result, so callers see
        /// null for both a null order and a failed mapping.
        /// </summary>
        public MiniOrbOrderDto KitchenOrderMapToDto(IKitchenOrder order)
        {
            try
            {
                if (order == null)
                {
                    logger.Info("[KitchenMapper.KitchenOrderMapToDto] Order is null. Returning null.");
                    return null;
                }

                MiniOrbOrderDto dto = new MiniOrbOrderDto
                {
                    OrderNumber = order.Number.ToString(),
                    BaseOrderId = order.BaseOrderId,
                    Id = order.Id
                };

                // A blank external number returns the DTO with IsDelivery left at its default.
                if (string.IsNullOrWhiteSpace(order.ExternalNumber))
                {
                    logger.Info($"[KitchenMapper.KitchenOrderMapToDto] External number is empty for Order ID {order.Id}. Returning order DTO.");
                    return dto;
                }

                dto.ExternalNumber = order.ExternalNumber;
                // A non-blank external number is what marks the order as a delivery, e.g.
                // ExternalNumber "A1" sets IsDelivery to true.
                dto.IsDelivery = true;

                return dto;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no DTO or the terminal is not among the routing actions;
        /// otherwise the passed DTO is changed in place and returned.
        /// </summary>
        public MiniOrbOrderDto UpdateOrderDtoWithoutSeparationItems(IKitchenOrder order, MiniOrbOrderDto orderDto, MiniOrbDataDto dataDto, string kvsName, ISettingsFrontMiniOrb settingsMiniOrb)
        {
            if (orderDto == null)
            {
                logger.Info($"[MiniOrbInstanceService.UpdateOrderDtoWithoutSeparationItems] orderDto is null for order ID {order.Id}. Skipping update.");
                return null;
            }
            // The terminal check reads the DTO's RoutingData, which has to be set before this
            // call.
            if (!IsTerminalForShowOrder(orderDto.RoutingData, kvsName))
            {
                logger.Info($"[MiniOrbInstanceService.UpdateOrderDtoWithoutSeparationItems] Order ID {order.Id} is not for terminal {kvsName}. Skipping update.");
                return null;
            }

            orderDto.OrderNumber = order.Number.ToString();

            SetOriginName(order, orderDto);
            externalDataHelper.SetDataFromKitchenExternalData(orderDto, order);

            // Uses order.OriginName directly, so the "DT" fallback from GetOriginName does not
            // reach the prefix, and a blank origin gives a null prefix.
            orderDto.SpecialPrefix = GetSpecialPrefixForOrder(order.OriginName, settingsMiniOrb);

            return orderDto;
        }

        /// <summary>
        /// Combines the in-place update with SeparationOrderForSend; a null from either step ends
        /// the call with null.
        /// </summary>
        public MiniOrbOrderDto UpdateOrderDtoForKvsInstance(IKitchenOrder order, MiniOrbOrderDto orderDto, MiniOrbDataDto dataDto, string kvsName, ISettingsFrontMiniOrb settingsMiniOrb)
        {
            orderDto = UpdateOrderDtoWithoutSeparationItems(order, orderDto, dataDto, kvsName, settingsMiniOrb);
            if (orderDto == null)
            {
                return null;
            }

            MiniOrbOrderDto kvsOrderDto = SeparationOrderForSend(orderDto, order, kvsName);
            if (kvsOrderDto == null)
            {
                return null;
            }
            return kvsOrderDto;
        }

        /// <summary>
        /// Only sets IsMobile, and only to true. Inside the branch the origin is non-blank, so the
        /// derived name equals order.OriginName, and "mop" in any case marks the order as mobile.
        /// </summary>
        private void SetOriginName(IKitchenOrder order, MiniOrbOrderDto orderDto) 
        {
            string originName = GetOriginName(order);

            if (!string.IsNullOrWhiteSpace(order.OriginName))
            {
                if (string.Equals(originName, "MOP", StringComparison.CurrentCultureIgnoreCase))
                    orderDto.IsMobile = true;
            }
        }

        /// <summary>
        /// Logs the raw origin, then replaces a blank origin with "DT" when the order is external;
        /// a blank origin on a non-external order is returned unchanged.
        /// </summary>
        private string GetOriginName(IKitchenOrder order)
        {
            var originName = order.OriginName;

            logger.Info($"[{nameof(MiniOrbKitchenMapperService)}|{nameof(GetOriginName)}] get origin name \"{originName}\" for order {order.Id}");

            if (string.IsNullOrWhiteSpace(order.OriginName) && order.IsExternal)
                originName = "DT";

            return originName;
        }

        /// <summary>
        /// Has three outcomes: null for a blank origin, an empty string when no configured prefix
        /// matches the name (ignoring case) or the settings chain is null, and otherwise the
        /// configured value.
        /// </summary>
        private string GetSpecialPrefixForOrder(string originName, ISettingsFrontMiniOrb settingsMiniOrb)
        {
            if (string.IsNullOrWhiteSpace(originName))
                return null;

            var deliveryPrefix = settingsMiniOrb?.FrontOrbSettings?.DeliveryPrefix?.FirstOrDefault(prefix => string.Equals(prefix.Name, originName, StringComparison.CurrentCultureIgnoreCase));

            if (deliveryPrefix == null)
                return string.Empty;

            // Only values of up to two characters are used: a value "D" is returned, while "DEL"
            // gives an empty string.
            if (deliveryPrefix.Value.Length <= 2)
                return deliveryPrefix.Value;

            return string.Empty;
        }

        /// <summary>
        /// True only when at least one routing action has a terminal code exactly equal to kvsName.
        /// The == comparison is ordinal and case-sensitive, so "kvs1" does not match "KVS1".
        /// </summary>
        public bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName)
        {
            if (routingDataDto == null)
            {
                logger.Info($"[MiniOrbInstanceService.IsTerminalForShowOrder] routingDataDto is null. Skipping check.");
                return false;
            }

            if (routingDataDto.actions == null || routingDataDto.actions.Count <= 0)
            {
                logger.Info($"[MiniOrbInstanceService.IsTerminalForShowOrder] routingDataDto.actions is null or empty. Skipping check.");
                return false;
            }

            // Logs every terminal code before matching, which helps trace why an order was
            // skipped.
            logger.Info($"[MiniOrbInstanceService.IsTerminalForShowOrder] Available actions: {string.Join(", ", routingDataDto.actions.Select(action => $"{{terminalCode: {action.terminalCode}}}"))}");

            if (routingDataDto.actions.FirstOrDefault(action => action.terminalCode == kvsName) == null)
            {
                logger.Info($"[MiniOrbInstanceService.IsTerminalForShowOrder] No action found for terminalCode: {kvsName}. Skipping check.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the terminal again, then builds a fresh DTO from the listed fields; any field not
        /// listed keeps its default in the copy.
        /// </summary>
        private MiniOrbOrderDto SeparationOrderForSend(MiniOrbOrderDto orderDto, IKitchenOrder order, string kvsName)
        {
            if (orderDto == null)
            {
                logger.Info($"[MiniOrbInstanceService.SeparationOrderForSend] orderDto is null. Skipping separation.");
                return null;
            }

            if (order == null || !IsTerminalForShowOrder(orderDto.RoutingData, kvsName))
            {
                logger.Info($"[MiniOrbInstanceService.SeparationOrderForSend] Order ID {orderDto.Id} is not for terminal {kvsName} or order is null. Skipping separation.");
                return null;
            }

            MiniOrbOrderDto kvsOrderDto = new MiniOrbOrderDto()
            {
                DateShown = orderDto.DateShown,
                MiniOrbDateShown = orderDto.MiniOrbDateShown,
                OrderNumber = orderDto.OrderNumber,
                BaseOrderId = orderDto.BaseOrderId,
                Id = orderDto.Id,
                RoutingData = orderDto.RoutingData,
                OrderCashNumber = orderDto.OrderCashNumber,
                BillDate = orderDto.BillDate,
                CreateDate = orderDto.CreateDate,
                ExternalNumber = orderDto.ExternalNumber,
                IsDelivery = orderDto.IsDelivery,
                MiniOrbBumpTime = orderDto.MiniOrbBumpTime,
                SpecialPrefix = orderDto.SpecialPrefix,
                IsMobile = orderDto.IsMobile
            };

            logger.Info($"[MiniOrbInstanceService.SeparationOrderForSend] Created new KvsOrderDto for terminal {kvsName} with Order ID {orderDto.Id}.");

            // External data is added pair by pair into the new DTO's collection, not assigned as a
            // whole.
            foreach (KeyValuePair<string, string> pair in orderDto.AllExternalData)
            {
                kvsOrderDto.AllExternalData.Add(pair.Key, pair.Value);
            }

            logger.Info($"[MiniOrbInstanceService.SeparationOrderForSend] Copied external data for Order ID {orderDto.Id}.");

            return kvsOrderDto;
        }
    }
}
