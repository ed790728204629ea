/*
 * Turns a kitchen order into display data for a kitchen terminal. Order items become product rows,
 * and like rows are merged with their amounts summed. Packaging modifiers are dropped when the
 * terminal hides them. Print times and arrow markers on the rows are set by comparing them with
 * cached position data. The origin label, the ready override, the department order type, the order
 * type and the prefix are resolved from settings matched by name, ignoring case. The partial class
 * shares the settingsPlugin, logger and externalDataHelper fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Data.Dto;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using KitchenOrderStates = Brarovo.Front.Api.Lightning.Domain.Entities.KitchenOrderStates;
using KitchenOrderStatus = Brarovo.Front.Api.Lightning.Domain.Entities.KitchenOrderStatus;
using OrderServiceType = Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen.OrderServiceType;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public partial class KitchenMapperService : IKitchenMapperService, IDisposable
    {
        #region  private Methods
        /// <summary>
        /// When the terminal hides packing type, this removes the first packaging modifier from
        /// each row that belongs to a product item in the order. It then tries to fold that row
        /// into a like row. The loop runs over a ToList copy, so removing rows from orderDto.Items
        /// does not break the enumeration.
        /// </summary>
        private void CheckShowPackingType(IKitchenOrder order, KvsOrderDto orderDto,
            TerminalSettings terminalSettings)
        {
            if (!terminalSettings.ShowOrderItemPackingType)
            {
                foreach (var item in orderDto.Items.ToList())
                {
                    if (order.Items.OfType<IKitchenOrderProductItem>().FirstOrDefault(i => i.Id == item.Id) != null)
                    {
                        var platformModifier = item.Modifiers.FirstOrDefault(m => m.PackageTypeGroupPresentation != null);
                        if (platformModifier != null)
                        {
                            item.Modifiers.Remove(platformModifier);

                            // With the packaging modifier gone, a row may now match another row.
                            // If one is found, the amounts are summed into it and this row is
                            // removed. Rows that differed only by packaging, with amounts 1 and 2,
                            // end as one row of 3.
                            var productItemCourse = GetProductDtoLikeProductDto(orderDto.Items, item);
                            if (productItemCourse != null)
                            {
                                productItemCourse.Amount += item.Amount;
                                orderDto.Items.Remove(item);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// If the order's items cannot be updated, the arrow state is restored from the cache and
        /// the product update is skipped.
        /// </summary>
        private void SetArrows(
            IKitchenOrder order,
            KvsOrderDto orderDto,
            OrderInfoCashed infoCashed,
            bool showTagForDishesInTheCombo)
        {
            if (!IsCanUpdateOrderItems(order, orderDto))
            {
                RestoreModifiersArrows(orderDto, infoCashed);
                return;
            }
            UpdateProducts(order, orderDto, infoCashed, showTagForDishesInTheCombo);
        }

        /// <summary>
        /// For each DTO row, this finds its cached position and sets its print time and arrows. A
        /// row with no cached position is treated as new; a cached row is compared by modifiers.
        /// </summary>
        private void UpdateProducts(IKitchenOrder order, KvsOrderDto orderDto,
            OrderInfoCashed infoCashed, bool showTagForDishesInTheCombo)
        {
            // An order with no items leaves every row unchanged.
            if (!order.Items.Any())
            {
                return;
            }

            // The loop walks a snapshot. orderDto.Items is still handed to later calls.
            var items = orderDto.Items.ToList();
            // minRecent is filled lazily, at most once, and is the time given to rows marked down.
            var minRecent = DateTime.MinValue;
            var count = infoCashed.CurrentPositions?.Count ?? 0;
            foreach (var item in items)
            {
                var current = GetCurrentPositionInfo(item, infoCashed.CurrentPositions);
                // This is null when there is no cached position; below, null counts as not equal.
                var isEquals = current?.IsModifiersEquals(item.Modifiers);
                if (current == null)
                {
                    // This covers a first display with an empty cache and a row that was never
                    // printed. minRecent becomes the first row's set PrintTime, or the current
                    // time if no row has one.
                    if (count == 0 && minRecent == DateTime.MinValue && item.PrintTime == DateTime.MinValue)
                    {
                        minRecent = items.FirstOrDefault(orderItem => orderItem.PrintTime != DateTime.MinValue)?.PrintTime ?? DateTime.Now;
                    }
                    UpdatePrintTimeIfRecentIsNull(item, count, orderDto.ArrowTime, minRecent);
                }
                else
                {
                    // A known position fixes minRecent to the current time unless an earlier row
                    // already set it.
                    if (minRecent == DateTime.MinValue)
                    {
                        minRecent = DateTime.Now;
                    }

                    UpdatePrintTimeByRecent(item, current, isEquals ?? false, orderDto.ArrowTime, minRecent);
                }
                // Arrows are only computed when the order carries an ArrowTime.
                if (orderDto.ArrowTime != null)
                {
                    SetArrowDownByRecent(item, current, isEquals ?? false);
                    SetRightArrowForModifiers(item, current, orderDto.ArrowTime);
                }
                UpdatePrintTimeProductIfDeleteLikeProductExist(order, infoCashed.DeletedPositions, item, showTagForDishesInTheCombo);
                UpdateIfRemovedProductExists(item, orderDto.Items, infoCashed.DeletedPositions);
                // A down row takes minRecent, overriding the times set above. minRecent is still
                // DateTime.MinValue if every row so far was new and the cache was not empty.
                if (item.IsDown)
                {
                    item.PrintTime = minRecent;
                }
            }
        }

        /// <summary>
        /// Resolves the display origin from the sales channel settings and decides its visibility.
        /// It then always applies the drive-thru ready override last, so that override wins over
        /// the channel values.
        /// </summary>
        public void SetOriginName(IKitchenOrder order, KvsOrderDto orderDto, TerminalSettings terminalSettings,
            ISettingsFrontKvs settingsFrontKvs)
        {
            var originName = GetOriginName(order, orderDto);

            // A blank origin skips the channel lookup and the "MOP" check, but still goes through
            // the ready check.
            if (string.IsNullOrWhiteSpace(originName))
            {
                logger.Info("[KitchenMapper.SetOriginName] OriginName is empty");
                SetOriginReady(orderDto, terminalSettings, settingsFrontKvs);
                return;
            }

            var channel = settingsPlugin?
                .ChannelsSell?.FirstOrDefault(
                    channelSell => string.Equals(channelSell.Name, originName, StringComparison.CurrentCultureIgnoreCase));

            if (channel != null)
            {
                orderDto.OriginName = channel.Value;
                // The origin is shown only when the terminal shows sources and the channel name is
                // in its source list. The picture-only mode also needs the channel to be Special.
                orderDto.IsVisibleOriginName = terminalSettings.ShowOrderSource &&
                                               terminalSettings.OrderSourceToShow.Any(
                                                   source => string.Equals(source, channel.Name,
                                                       StringComparison.CurrentCultureIgnoreCase));
                orderDto.ShowOnlyPictureOrigin = orderDto.IsVisibleOriginName && channel.Special;
            }
            else
            {
                logger.Info($"[KitchenMapper.SetOriginName] OriginName \"{order.OriginName}\" for order = {order.Id} not found in settings");
            }

            // The mobile flag depends only on the origin text, whether or not a channel was found.
            if (string.Equals(originName, "MOP", StringComparison.CurrentCultureIgnoreCase))
            {
                orderDto.IsMobile = true;
            }
            SetOriginReady(orderDto, terminalSettings, settingsFrontKvs);
        }

        /// <summary>
        /// Replaces the origin label with the configured ready text and colour. This happens only
        /// when all three hold: the terminal role is "DTREXPO", a DTRunner block is configured, and
        /// at least one terminal state is Checked.
        /// </summary>
        public void SetOriginReady(KvsOrderDto orderDto, TerminalSettings terminalSettings,
            ISettingsFrontKvs settingsFrontKvs)
        {
            if (!string.Equals(terminalSettings.TerminalRole, "DTREXPO", StringComparison.CurrentCultureIgnoreCase))
            { 
                return;
            }

            if (settingsFrontKvs?.DriveThru?.DTRunner == null)
            {
                return;
            }

            logger.Info($"Trying to set order ready for DTREXPO {orderDto.Id}");

            // Per-terminal states are read from the order's external data under a fixed key. If
            // the data is missing, null is returned, and that counts as not ready.
            var kitchenOrderStates =
                externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderStates>(orderDto.Id,
                    orderDto.AllExternalData, "Brarovo.Front.Api.KDSBalancePlugin.States");

            // One Checked state among the terminals is enough; a null list or one with no Checked
            // state returns early.
            if (kitchenOrderStates?.states == null || kitchenOrderStates.states.All(stateByTerminal => stateByTerminal.state != KitchenOrderStatus.Checked))
            {
                logger.Info($"Order {orderDto.Id} not ready");
                return;
            }

            orderDto.OriginName = settingsFrontKvs.DriveThru.DTRunner.OrderReady;
            orderDto.OriginBackgroundColor = settingsFrontKvs.DriveThru.DTRunner.ReadyBackgroundColor;
            orderDto.IsVisibleOriginName = true;
            orderDto.ShowOnlyPictureOrigin = false;
        }

        /// <summary>
        /// This uses the order's own origin. An external skip-car order with a blank origin falls
        /// back to "DT".
        /// </summary>
        private string GetOriginName(IKitchenOrder order, KvsOrderDto orderDto)
        {
            var originName = order.OriginName;
            if (string.IsNullOrWhiteSpace(order.OriginName) && order.IsExternal && orderDto.IsSkipCar)
            {
                originName = "DT";
            }

            return originName;
        }

        /// <summary>
        /// Sets the order type from the table's restaurant section when the section matches a
        /// configured department name.
        /// </summary>
        private void SetDepartament(KvsOrderDto orderDto, ISettingsFrontKvs settingsKvs)
        {
            // A missing table or table number 0 leaves the order type untouched.
            if (orderDto.Table == null || orderDto.Table.Number == 0)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(orderDto.Table.RestaurantSection)
                && settingsKvs != null
                && settingsKvs.DepartmentName?.Any() == true)
            {
                var departamentOrderType = settingsKvs
                        .DepartmentName
                        .FirstOrDefault(departamentName => string.Equals(orderDto.Table.RestaurantSection,
                            departamentName.Name, StringComparison.CurrentCultureIgnoreCase));
                if (departamentOrderType != null)
                {
                    // An OrderTypeDto is created if needed. The department then overwrites its
                    // number with the table number and its type with the department value.
                    if (orderDto.OrderType == null)
                    {
                        orderDto.OrderType = new OrderTypeDto();
                    }

                    orderDto.OrderType.Number = orderDto.Table.Number;
                    orderDto.OrderType.OrderType = departamentOrderType.Value;
                }
            }
        }

        /// <summary>
        /// Returns the configured value for a write-off name, ignoring case, or null when the name
        /// or the settings are absent.
        /// </summary>
        public string GetMappedWriteOffDataToDto(string writeOffName)
        {
            string writeOffData = null;

            var writeOffDataItem = settingsPlugin?.WriteOffData?.FirstOrDefault(
                data => string.Equals(data.Name, writeOffName,
                    StringComparison.CurrentCultureIgnoreCase));

            if (writeOffDataItem != null)
            {
                writeOffData = writeOffDataItem.Value;
            }

            return writeOffData;
        }
        /// <summary>
        /// A null order type gives null. Otherwise the display type is set only when a mapping by
        /// name exists, while the service type is always mapped.
        /// </summary>
        private OrderTypeDto OrderTypeMapToDto(IOrderType orderType, Guid id,
            ISettingsFrontKvs settingsKvs)
        {
            if (orderType == null)
            {
                logger.Info($"orderType is null for order with id = \"{id}\"");
                return null;
            }
            var orderTypeDto = new OrderTypeDto();

            var orderTypeMapping = settingsKvs?.OrderTypes?.FirstOrDefault(orderTypeItem => string.Equals(orderTypeItem.Name,
                                       orderType.Name, StringComparison.CurrentCultureIgnoreCase));
            if (orderTypeMapping != null)
            {
                orderTypeDto.OrderType = orderTypeMapping.Value;
            }
            orderTypeDto.OrderServiceType = OrderServiceTypeMapToDto(orderType.OrderServiceType);

            return orderTypeDto;
        }
        /// <summary>
        /// Поиск префикса по имени канала сбыта. Если длина префикса незначительная - возвращаем этот префикс
        /// </summary>
        private string GetSpecialPrefixForOrder(string originName, ISettingsFrontKvs settingsKvs)
        {
            // A blank origin gives null; an origin with no matching prefix gives an empty string.
            if (string.IsNullOrWhiteSpace(originName))
            {
                return null;
            }

            var prefixByOriginName =
                settingsKvs
                    ?.NumberCount?.DeliveryPrefix?.FirstOrDefault(prefix =>
                        string.Equals(prefix.Name, originName, StringComparison.CurrentCultureIgnoreCase));
            if (prefixByOriginName == null)
            {
                return string.Empty;
            }

            // Only prefixes of up to two characters are used: "AB" is returned, while "ABC" gives
            // an empty string.
            if (prefixByOriginName.Value.Length <= 2) //True if normal prefix)
            {
                return prefixByOriginName.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Any service type not listed here, including unknown values, maps to COMMON_ORDER.
        /// </summary>
        private OrderServiceType OrderServiceTypeMapToDto(OrderServiceTypes orderServiceType)
        {
            switch (orderServiceType)
            {
                case OrderServiceTypes.COURIER:
                    return OrderServiceType.COURIER;
                case OrderServiceTypes.DELIVERY_BY_CLIENT:
                    return OrderServiceType.DELIVERY_BY_CLIENT;
                case OrderServiceTypes.DELIVERY_BY_RESTAURANT:
                    return OrderServiceType.DELIVERY_BY_RESTAURANT;
                default:
                    return OrderServiceType.COMMON_ORDER;
            }
        }

        /// <summary>
        /// Builds the product rows. Separately mapped products come first, then each product item
        /// is merged in through AddKitchenProduct. A null item list gives an empty list.
        /// </summary>
        private List<KitchenItemProductDto> KitchenOrderCookingItemsMapToDto(IKitchenOrder order, OrderInfoCashed infoCashed, bool showTagForDishesInTheCombo)
        {
            var kitchenItems = new List<KitchenItemProductDto>();
            if (order.Items == null)
            {
                return kitchenItems;
            }

            // Timing runs only when trace logging is on. Otherwise the sw?. calls do nothing and
            // the logged elapsed value is empty.
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            var cookingItems = order.Items?.ToList();
            kitchenItems.AddRange(AddKitchenProductsSeparateMapToDto(cookingItems));

            sw?.Stop();
            logger.Trace($"[KitchenMapper.KitchenOrdersCookingItemMapToDto] kitchenItems.AddRange(AddKitchenProductsSeparateMapToDto(cookingItems)) {sw?.Elapsed.TotalMilliseconds}");

            foreach (var cookItem in cookingItems)
            {
                // Items mapped as combo modifiers are skipped here, as are products whose number
                // is flagged as not shown.
                if (cookItem is IKitchenOrderProductItem productItem && (GetComboInfo(cookItem) != ComboInfoDto.ComboModifier))
                {
                    if (CheckIsNotToShown(productItem.Product?.Number))
                    {
                        logger.Trace("Product with number " + productItem.Product?.Number + " is not to shown");
                        continue;
                    }
                    Stopwatch swLocal = null;
                    if (logger.IsTraceEnabled)
                    {
                        swLocal = Stopwatch.StartNew();
                    }

                    AddKitchenProduct(order, productItem, infoCashed, kitchenItems, cookingItems, showTagForDishesInTheCombo);

                    swLocal?.Stop();
                    logger.Trace($"[KitchenMapper.KitchenOrdersCookingItemMapToDto] AddKitchenProduct() {swLocal?.Elapsed.TotalMilliseconds}");

                };
            }

            return kitchenItems;
        }

        /// <summary>
        /// Adds one product item to the result list. The item is skipped if an equal row already
        /// exists or if it maps to null. Otherwise it is merged into a like row or appended.
        /// </summary>
        private void AddKitchenProduct(IKitchenOrder order, IKitchenOrderProductItem productItem, OrderInfoCashed infoCashed,
            List<KitchenItemProductDto> kitchenItems, IList<IKitchenOrderCookingItem> productsInOrder, bool showTagForDishesInTheCombo)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            var searchResult = kitchenItems.FirstOrDefault(item => CheckEqualsKitchenProductItem(item, productItem));
            sw?.Stop();
            logger.Trace($"[KitchenMapper.AddKitchenProduct] STEP1 {sw?.Elapsed.TotalMilliseconds}");
            if (searchResult != null)
            {
                return;
            }
            sw?.Restart();
            var newProduct = KitchenOrderProductItemMapToDto(order, productItem, showTagForDishesInTheCombo);
            sw?.Stop();
            logger.Trace($"[KitchenMapper.AddKitchenProduct] STEP2 {sw?.Elapsed.TotalMilliseconds}");

            if (newProduct is null)
            {
                return;
            }
            sw?.Restart();
            // Cached modifiers are restored before the like-row search, so matching sees the
            // restored modifiers.
            RestoreModifiersFromDatabase(newProduct, infoCashed, productsInOrder);

            var productDtoLikeProductDto = GetProductDtoLikeProductDto(kitchenItems, newProduct);
            logger.Trace($"[KitchenMapper.AddKitchenProduct] STEP3 {sw?.Elapsed.TotalMilliseconds}");
            // Merging sums the amounts and keeps the later print time. A row with amount 1 at time
            // t1 and a new row with amount 2 at a later time t2 give amount 3 at t2.
            if (productDtoLikeProductDto != null)
            {
                productDtoLikeProductDto.Amount += newProduct.Amount;
                if (productDtoLikeProductDto.PrintTime < newProduct.PrintTime)
                {
                    productDtoLikeProductDto.PrintTime = newProduct.PrintTime;
                }
            }
            else
            {
                kitchenItems.Add(newProduct);
            }
        }
        #endregion
    }
}
