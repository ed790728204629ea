/*
 * Turns front-API kitchen orders and their routing data into DTOs for KVS terminals, and keeps a
 * product cache that is trimmed by product and product-group change notifications.
 * KitchenOrderMapToDto builds or refreshes a base KvsOrderDto from an order.
 * UpdateOrderDtoWithoutSeparationItems then applies one terminal's settings and may drop the order
 * by returning null. UpdateOrderDtoForKvsInstance runs that step, then sets arrows and separates
 * the order for sending. The routing-data mappers separately copy KitchenOrderData into
 * KitchenOrderDataDto, and ViewMode lookups read the mapped actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Models;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Enum = System.Enum;
using KitchenOrderItemData = Brarovo.Front.Api.Lightning.Domain.Entities.KitchenOrderItemData;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    /// <summary>
    /// Маппинг данных на KVS
    /// </summary>
    [BindInterface]
    public partial class KitchenMapperService : IKitchenMapperService, IDisposable
    {
        /// <summary>
        /// Fixed at construction from settingsPlugin.Sauce.NumberProduct. It becomes string.Empty
        /// when that setting is missing, null or whitespace.
        /// </summary>
        private readonly string sauceMask;

        private readonly IOperationService operationService;
        private readonly ILog logger;
        private readonly IExternalDataService externalDataHelper;
        private readonly ISettingsKvs settingsPlugin;
        private readonly IStorageService storageService;

        /// <summary>
        /// Product info keyed by product Id. Entries are evicted by ProductChanged and
        /// ProductGroupChanged and cleared on Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, BraratroProductInfo> productDictionary = new ConcurrentDictionary<Guid, BraratroProductInfo>();

        /// <summary>
        /// Holds the notification subscriptions made in the constructor, so Dispose can end all of
        /// them at once.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Ctor.
        /// </summary>
        public KitchenMapperService(IOperationService operationService,
                                               ILog log,
                                               IExternalDataService externalDataHelper,
                                               ISettingsKvs settingsPlugin,
                                               IStorageService storageService,
                                               INotificationService notificationService)
        {
            // Each dependency is checked here, so later methods use these fields without null
            // checks; a null argument fails construction with its parameter name.
            this.operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
            logger = log ?? throw new ArgumentNullException(nameof(log));
            this.externalDataHelper = externalDataHelper ?? throw new ArgumentNullException(nameof(externalDataHelper));
            this.settingsPlugin = settingsPlugin ?? throw new ArgumentNullException(nameof(settingsPlugin));
            this.storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));

            // A stream is subscribed only when the notification service exposes it, so a missing
            // stream just means that cache eviction path never fires.
            if (notificationService.ProductChanged != null)
                subscriptions.Add(notificationService.ProductChanged.Subscribe(ProductChanged));

            if (notificationService.ProductGroupChanged != null)
                subscriptions.Add(notificationService.ProductGroupChanged.Subscribe(ProductGroupChanged));

            // When Sauce is null the ?. yields null, which IsNullOrWhiteSpace treats like a blank
            // setting.
            var mask = settingsPlugin.Sauce?.NumberProduct;
            if (string.IsNullOrWhiteSpace(mask))
            {
                sauceMask = string.Empty;
                logger.Info("Not set settings for Sauce.NumberProduct");
            }
            else sauceMask = mask;
        }

        /// <summary>
        /// Clears the cache and disposes every subscription, after which the change handlers no
        /// longer receive notifications.
        /// </summary>
        public void Dispose()
        {
            productDictionary.Clear();
            subscriptions?.Dispose();
        }

        /// <summary>
        /// Evicts every cached product whose ProductGroup.Id equals the changed group's Id. A
        /// notification without an entity changes nothing.
        /// </summary>
        private void ProductGroupChanged(EntityChangedEventArgs<IProductGroup> obj)
        {
            if (obj.Entity == null)
                return;

            // Matching keys are collected in a first pass over the dictionary and removed in a
            // second pass; dictionary keys are unique, so each Id is gathered at most once.
            var removeIds = new HashSet<Guid>();
            foreach (var item in productDictionary)
            {
                if (!item.Value.ProductGroup.Id.Equals(obj.Entity.Id)) continue;
                if (!removeIds.Contains(item.Key))
                {
                    removeIds.Add(item.Key);
                }
            }

            foreach (var id in removeIds)
            {
                if (productDictionary.ContainsKey(id))
                {
                    productDictionary.TryRemove(id, out _);
                }
            }
        }

        /// <summary>
        /// Removes the cached entry keyed by the changed product's Id; a null product or an Id not
        /// in the cache leaves the cache unchanged.
        /// </summary>
        private void ProductChanged(IProduct obj)
        {
            if (obj == null)
                return;

            if (productDictionary.ContainsKey(obj.Id))
            {
                productDictionary.TryRemove(obj.Id, out _);
            }
        }

        #region AppSchemingMapper.

        /// <summary>
        /// Copies top-level fields directly and hands the nested lists and queue to helpers that
        /// return null for null input. A missing section therefore stays null in the DTO instead of
        /// becoming an empty list. Null data is logged and yields null.
        /// </summary>
        public KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data)
        {
            if (data == null)
            {
                logger.Info($"[KitchenMapper.{nameof(RoutingDataMapToDto)}] KitchenOrderData is null");
                return null;
            }

            var dto = new KitchenOrderDataDto()
            {
                state = data.state,
                actions = RoutingActionsDataMapToDto(data.actions),
                items = RoutingItemsDataMapToDto(data.items),
                queue = KitchenOrderAdditionalDataMapToDto(data.queue),
                deleted = data.deleted,
                paid = data.paid,
                clear = data.clear,
                revision = data.revision
            };

            return dto;
        }

        /// <summary>
        /// Returns the viewMode of the first action whose terminalCode equals kvsName, ignoring
        /// case under the current culture, or null when no action matches. The actions list itself
        /// must not be null, since FirstOrDefault throws on a null source.
        /// </summary>
        public string RoutingActionsMapToViewMode(List<KVSActionDto> actions, string kvsName)
        {
            var currentKvs = actions.FirstOrDefault(a => string.Equals(a.terminalCode, kvsName,
                StringComparison.CurrentCultureIgnoreCase));
            if (currentKvs is null)
            {
                return null;
            }

            return currentKvs.viewMode;
        }

        /// <summary>
        /// Flattens each action's accessLevel into bumpToStatusCode and viewMode; a null
        /// accessLevel gives null for both. A null list maps to null, an empty list to an empty
        /// list.
        /// </summary>
        private List<KVSActionDto> RoutingActionsDataMapToDto(List<KVSAction> actions)
        {
            List<KVSActionDto> actionsDto = null;
            if (actions == null)
                return actionsDto;
            actionsDto = new List<KVSActionDto>();
            foreach (var data in actions)
            {
                actionsDto.Add(new KVSActionDto()
                {
                    terminalCode = data.terminalCode,
                    bumpToStatusCode = data.accessLevel?.bumpToStatusCode,
                    viewMode = data.accessLevel?.viewMode
                });
            }

            return actionsDto;
        }

        /// <summary>
        /// Each item's own action list goes through RoutingActionsDataMapToDto, so per-item
        /// terminal permissions keep the same shape as order-level ones.
        /// </summary>
        private List<KitchenOrderItemDataDto> RoutingItemsDataMapToDto(List<KitchenOrderItemData> items)
        {
            List<KitchenOrderItemDataDto> datasDto = null;
            if (items == null)
                return datasDto;
            datasDto = new List<KitchenOrderItemDataDto>();
            foreach (var data in items)
            {
                datasDto.Add(new KitchenOrderItemDataDto()
                {
                    id = data.id,
                    actions = RoutingActionsDataMapToDto(data.actions),
                    deleted = data.deleted,
                    parentItemId = data.parentItemId
                });
            }

            return datasDto;
        }

        /// <summary>
        /// Copies group_code and queue_code; a null queue maps to null.
        /// </summary>
        private KitchenOrderAdditionalDataDto KitchenOrderAdditionalDataMapToDto(KitchenOrderAdditionalData data)
        {
            if (data == null)
                return null;

            var dto = new KitchenOrderAdditionalDataDto()
            {
                group_code = data.group_code,
                queue_code = data.queue_code
            };
            return dto;
        }

        #endregion AppSchemingMapper.

        #region MapperFunc

        /// <summary>
        /// When orderDto is passed in, it is reused and only the listed fields are overwritten; Id
        /// is set only when a new DTO is created. Any exception is logged and turned into a null
        /// result. Timings are measured only when trace logging is enabled.
        /// </summary>
        public KvsOrderDto KitchenOrderMapToDto(IKitchenOrder order, OrderInfoCashed infoCashed, 
            KvsOrderDto orderDto = null, TerminalSettings terminalSettings = null)
        {
            logger.Trace($"[KitchenMapper.{nameof(KitchenOrderMapToDto)}] NETWORK START.");
            Stopwatch networkStopwatch = null;
            if (logger.IsTraceEnabled)
                networkStopwatch = Stopwatch.StartNew();

            try
            {
                if (order == null)
                    return null;

                if (order.Items != null)
                {
                    logger.Info($"Items in order \"{order.Id}\" \"{order.Number}\" count = \"{order.Items.Count}\"");

                    // Only product items are logged; other item kinds are skipped by OfType.
                    var castedItems = order.Items.OfType<IKitchenOrderProductItem>();
                    foreach (var item in castedItems)
                        logger.Info($"Item in order \"{order.Id}\": " +
                            $"productId = \"{item.Id}\" " +
                            $"productNumber = \"{item.Product.Number}\" " +
                            $"name = \"{item.Product.Name}\" " +
                            $"amount = \"{item.Amount}\" " +
                            $"deleted = \"{item.Deleted}\"");
                }

                if (orderDto == null)
                {
                    orderDto = new KvsOrderDto
                    {
                        Id = order.Id,
                    };
                }

                orderDto.OrderNumber = order.Number.ToString();
                orderDto.CookingPriority = order.CookingPriority;
                orderDto.BaseOrderId = order.BaseOrderId;
                orderDto.GroupId = order.GroupKitchenOrderId;

                Stopwatch KitchenOrderCookingItemsMapToDtoStopwatch = null;
                if (logger.IsTraceEnabled)
                    KitchenOrderCookingItemsMapToDtoStopwatch = Stopwatch.StartNew();

                KitchenOrderCookingItemsMapToDtoStopwatch?.Start();
                // Without terminal settings, the combo-tag flag defaults to false.
                orderDto.Items = KitchenOrderCookingItemsMapToDto(order, infoCashed, 
                    terminalSettings?.ShowTagForDishesInTheCombo ?? false);
                KitchenOrderCookingItemsMapToDtoStopwatch?.Stop();
                // When trace is off the stopwatch is null, so the elapsed value logged is null.
                logger.Trace("KitchenOrdersCookingItemMapToDto execution for order {0} took {1}", order.Id, KitchenOrderCookingItemsMapToDtoStopwatch?.Elapsed.TotalMilliseconds);

                KitchenOrderCookingItemsMapToDtoStopwatch?.Restart();
                orderDto.Table = TableMapToDto(order.Table);
                KitchenOrderCookingItemsMapToDtoStopwatch?.Stop();
                logger.Trace("TableMapToDto execution for order {0} took {1}", order.Id, KitchenOrderCookingItemsMapToDtoStopwatch?.Elapsed.TotalMilliseconds);

                // A blank ExternalNumber leaves ExternalNumber and IsDelivery untouched, so a
                // reused DTO keeps whatever values it already had. A non-blank one marks the order
                // as delivery.
                if (string.IsNullOrWhiteSpace(order.ExternalNumber))
                {
                    networkStopwatch?.Stop();
                    logger.Trace($"[KitchenMapper.{nameof(KitchenOrderMapToDto)}] NETWORK END {networkStopwatch?.ElapsedMilliseconds}.");
                    return orderDto;
                }
                orderDto.ExternalNumber = order.ExternalNumber;
                orderDto.IsDelivery = true;
                networkStopwatch?.Stop();
                logger.Trace($"[KitchenMapper.{nameof(KitchenOrderMapToDto)}] NETWORK END {networkStopwatch?.ElapsedMilliseconds}.");
                return orderDto;

            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Applies one terminal's view to an already mapped DTO and returns null when the order
        /// must not be shown there. That happens when the DTO or the settings are null, when the
        /// routing data gives this terminal no access, or when CreateDate is still
        /// DateTime.MinValue after the external data step. Steps run in order, because later ones
        /// read fields set by earlier ones.
        /// </summary>
        public KvsOrderDto UpdateOrderDtoWithoutSeparationItems(
            IKitchenOrder order, 
            KvsOrderDto orderDto,
            TerminalSettings terminalSettings, 
            ISettingsFrontKvs settingsKvs,
            OrderInfoCashed infoCashed)
        {
            if (orderDto == null)
                return null;

            if (terminalSettings == null)
                return null;

            Stopwatch mapperSetStopwatch = null;
            if (logger.IsTraceEnabled)
                mapperSetStopwatch = Stopwatch.StartNew();
            
            mapperSetStopwatch?.Start();
            // The prefix is computed before the terminal check, so it is set even on a DTO that is
            // then dropped with a null result.
            orderDto.SpecialPrefix = GetSpecialPrefixForOrder(order.OriginName, settingsKvs);
            mapperSetStopwatch?.Stop();
            logger.Trace("GetSpecialPrefixForOrder execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);

            if (!IsTerminalForShowOrder(orderDto.RoutingData, terminalSettings.Code))
                return null;

            // Grouping is kept only for terminals that can show multi-orders; otherwise GroupId is
            // cleared, even if an earlier mapping set it.
            if (terminalSettings.CanShowMultiOrders) orderDto.GroupId = order.GroupKitchenOrderId;
            else orderDto.GroupId = null;

            mapperSetStopwatch?.Restart();
            // OrderType must be set here because the number-blanking check below reads
            // OrderType.OrderServiceType from it.
            orderDto.OrderType = OrderTypeMapToDto(order.OrderType, order.Id, settingsKvs);
            mapperSetStopwatch?.Stop();
            logger.Trace("OrderTypeMapToDto execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);

            CheckShowPackingType(order, orderDto, terminalSettings);
            if (terminalSettings.ShowOrderSection)
            {
                mapperSetStopwatch?.Restart();
                SetDepartament(orderDto,settingsKvs);
                mapperSetStopwatch?.Stop();
                logger.Trace("SetLocator execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);
            }

            mapperSetStopwatch?.Restart();
            SetOriginName(order, orderDto, terminalSettings,settingsKvs);
            mapperSetStopwatch?.Stop();
            logger.Trace("SetOriginName execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);

            mapperSetStopwatch?.Restart();
            // The CreateDate check right after this call depends on it; a DTO whose CreateDate
            // remains DateTime.MinValue is dropped.
            externalDataHelper.SetDataFromKitchenExternalData(orderDto, order, settingsKvs);

            if (orderDto.CreateDate == DateTime.MinValue)
                return null;
            

            SetSpecialColorForOrderType(orderDto);
            mapperSetStopwatch?.Stop();

            SetOrderStatus(orderDto, terminalSettings);


            // Example: a takeout order that is not external and whose status is not "Оплачен"
            // (compared ignoring case) gets an empty OrderNumber. A delivery order with that
            // status keeps its number, and so does any external order.
            if (!string.Equals(orderDto.OrderStatus, "Оплачен", StringComparison.CurrentCultureIgnoreCase) && !order.IsExternal)
            {
                if (orderDto.OrderType.OrderServiceType == OrderServiceType.Delivery ||
                    orderDto.OrderType.OrderServiceType == OrderServiceType.Takeout)
                {
                    orderDto.OrderNumber = string.Empty;
                }
            }

            // Item visibility is computed after the status and order type are final, and before
            // the runner and out-of-turn fields.
            UpdateItemsForShow(order, orderDto, terminalSettings);

            SetOrderFieldsForDTRunner(orderDto, terminalSettings, settingsKvs);

            // Picks this terminal's out-of-turn entry by case-insensitive code; when none matches,
            // null is passed on.
            var outTurnInfo = infoCashed.OutOfTurnInfo.FirstOrDefault(info => string.Equals(info.TerminalCode, terminalSettings.Code,
                StringComparison.CurrentCultureIgnoreCase));
            SetIsOutOfTurn(order, orderDto, settingsKvs, terminalSettings, outTurnInfo);

            return orderDto;
        }

        /// <summary>
        /// Non-deleted items are always shown. For a deleted item, the code looks up its routing
        /// entry and this terminal's action there. If there is no action, UpdateProductIfNeed runs,
        /// and the item is hidden if its routing entry is still missing. Otherwise it looks for a
        /// live sibling that matches the item; the deleted item is shown unless that sibling
        /// already has an action for this terminal.
        /// </summary>
        private void UpdateItemsForShow(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings)
        {
            // Items must be non-null, since Any throws on null; an empty list leaves nothing to
            // update.
            if (!orderDto.Items.Any())
                return;

            foreach (var item in orderDto.Items)
            {
                if (!item.Deleted)
                {
                    item.NeedShow = true;
                    continue;
                }

                var lastItem = orderDto.RoutingData.items.FirstOrDefault(
                    itemRoutingData => itemRoutingData.id == item.Id);

                if (lastItem?.actions?.FirstOrDefault(itemAction =>
                    string.Equals(itemAction.terminalCode, terminalSettings.Code,
                        StringComparison.CurrentCultureIgnoreCase)) == null)
                {
                    UpdateProductIfNeed(orderDto, order, item, terminalSettings);
                    // The routing items are searched again because the check must see whatever
                    // UpdateProductIfNeed left in RoutingData.
                    if (orderDto.RoutingData.items.FirstOrDefault(
                            itemRoutingData => itemRoutingData.id == item.Id) == null)
                    {
                        item.NeedShow = false;
                        continue;
                    }
                }

                // Example: a deleted item A and a live item B share product number, combo tag,
                // size menu index and modifiers. If B has an action for this terminal, A is
                // hidden; if B has none, A is shown.
                var productRecentParsedByDeleted = orderDto.Items.FirstOrDefault(product =>
                    {
                        if (string.Equals(product.Product.Number, item.Product.Number,
                            StringComparison.CurrentCultureIgnoreCase) &&
                        string.Equals(product.ComboTag, item.ComboTag,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Two items without size both yield null here, and null == null is
                            // true for int?, so they count as the same size.
                            int? menuIndex = product.Size?.MenuIndex;
                            int? sizeMenyIndex = item.Size?.MenuIndex;
                            if (menuIndex == sizeMenyIndex && product.IsEqualsModifiersWithoutDeleteAndArrowCheck(item.Modifiers))
                            {
                                // Only non-deleted candidates are returned, so the deleted item
                                // being examined never matches itself.
                                return !product.Deleted;
                            }
                        }

                        return false;
                    });
                if (productRecentParsedByDeleted != null)
                {
                    var datItemFromList = orderDto.RoutingData.items.FirstOrDefault(
                        itemRoutingData => itemRoutingData.id == productRecentParsedByDeleted.Id);

                    if (datItemFromList?.actions?.FirstOrDefault(
                            itemAction => string.Equals(itemAction.terminalCode, terminalSettings.Code,
                                StringComparison.CurrentCultureIgnoreCase)) == null)
                    {
                        item.NeedShow = true;
                    }
                    else item.NeedShow = false;
                }
                else item.NeedShow = true;
            }
        }

        /// <summary>
        /// Results from UpdateOrderDtoWithoutSeparationItems are reused here, and a null result
        /// from it is passed straight through. Afterwards the packing type is checked again, arrows
        /// are set on the items, and the order is separated for sending.
        /// </summary>
        public KvsOrderDto UpdateOrderDtoForKvsInstance(IKitchenOrder order, KvsOrderDto orderDto,
            TerminalSettings terminalSettings, OrderInfoCashed infoCashed, ISettingsFrontKvs settingsKvs)
        {
            orderDto = UpdateOrderDtoWithoutSeparationItems(order, orderDto, terminalSettings,settingsKvs, infoCashed);
            if (orderDto == null)
                return null;

            if (terminalSettings == null)
                return null;

            Stopwatch mapperSetStopwatch = null;
            if (logger.IsTraceEnabled)
                mapperSetStopwatch = Stopwatch.StartNew();
            CheckShowPackingType(order, orderDto, terminalSettings);

            mapperSetStopwatch?.Stop();
            logger.Trace("MapWayToGet execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);
            mapperSetStopwatch?.Restart();

            SetArrows(order, orderDto, infoCashed, terminalSettings.ShowTagForDishesInTheCombo);

            // The separated DTO is what the caller receives, so special color and runner fields
            // are set again on it instead of relying on the earlier DTO.
            var dto = SeparationOrderForSend(orderDto, order, terminalSettings);

            mapperSetStopwatch?.Stop();
            logger.Trace("SeparationOrderForSend execution for order {0} took {1}", order.Id, mapperSetStopwatch?.Elapsed.TotalMilliseconds);

            SetSpecialColorForOrderType(dto);
            SetOrderFieldsForDTRunner(dto, terminalSettings, settingsKvs);
            return dto;
        }

        #endregion MapperFunc
    }
}
