/*
 * Turns kitchen order data (KvsOrderDto, KvsDataDto) into display Order objects, splitting an
 * order into several parts when its rows exceed a per-part row limit. FillOrder is the entry point
 * for each order. It rewrites the shown number, builds the base Order, attaches images and the
 * order type, and adds an optional write-off header row. It then sorts the items with
 * SortPositions and lays out items and their modifiers row by row, cloning the Order whenever a
 * part fills up. Afterwards SetNumberOfParts must run before SetMulti, because SetMulti relies on
 * NumberOfParts to tell first and last parts from middle ones, and FillKvsData and
 * FillSmallKvsData merge a deserialized payload into an existing KvsDataDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrontLightning.Common.Configs;
using DynamicData;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace FrontLightning.Common.Helpers
{
    /// <summary>
    /// Holds no state besides the settings, and every use of them goes through null-conditional
    /// access, so a null settings object yields fallback values or no images rather than an
    /// exception.
    /// </summary>
    public class InfoHelper
    {
        /// <summary>
        /// Source of number lengths, timer thresholds and image lookup by name; may be null.
        /// </summary>
        private readonly IFrontLightnSettings frontSettings;

        public InfoHelper(IFrontLightnSettings frontSettings)
        {
            this.frontSettings = frontSettings;
        }

        /// <summary>
        /// Сортирует позиции сложным компаратором (с подпозициями и группами)
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<KitchenItemProductDto> SortPositions(List<KitchenItemProductDto> items)
        {
            var sortItems = new List<KitchenItemProductDto>();

            // Items with a blank FastCode are set aside and later placed after the child group
            // whose key matches their ParentFastCode; removing them from items means SortPositions
            // mutates the caller's list.
            var linked = (items.Where(item => string.IsNullOrWhiteSpace(item.FastCode))).ToList();
            if (linked != null && linked.Any())
            {
                foreach (var item in linked)
                {
                    items.Remove(item);
                }
            }

            // Of the remaining items, those with a blank ParentFastCode are set aside and appended
            // last by PrintTime. Removing both sets leaves only items with both codes filled,
            // which the int.Parse calls below need to be integer text, or they throw.
            var parents = (items.Where(item => string.IsNullOrWhiteSpace(item.ParentFastCode))).ToList();
            if (parents != null && parents.Any())
            {
                foreach (var item in parents)
                {
                    items.Remove(item);
                }
            }

            // For each product number with more than one sized item, those items are moved to the
            // end in Size.MenuIndex order; since the later OrderBy calls are stable, this order
            // survives only among items with equal ParentFastCode and FastCode.
            var numbs = (items.Select(item => item.Product.Number)).Distinct().ToList();
            if (numbs != null && numbs.Any())
            {
                foreach (var number in numbs)
                {
                    var sizes = (items.Where(item => item.Product.Number == number && item.Size != null)).Distinct().ToList();
                    if (sizes != null && sizes.Any() && sizes.Count() > 1)
                    {
                        // Removes every element of sizes (a collection overload, not List.Remove
                        // of a single item) before re-adding them sorted.
                        items.Remove(sizes);
                        items.AddRange(sizes.OrderBy(item => item.Size.MenuIndex));
                    }
                }
            }

            // Groups are visited by numeric ParentFastCode and items within a group by numeric
            // FastCode, so parent codes "10" and "2" put group 2 first, unlike string order.
            foreach (var childGroup in items.OrderBy(e => int.Parse(e.ParentFastCode)).GroupBy(item => int.Parse(item.ParentFastCode)))
            {
                sortItems.AddRange(childGroup.OrderBy(e => int.Parse(e.FastCode)).ToList());
                if (linked != null && linked.Any())
                {
                    // Matching compares with the integer key's text, so a linked item whose
                    // ParentFastCode is "02" does not join group 2 and ends up in the leftover
                    // block below.
                    var linkedItems = linked.Where(item => item.ParentFastCode == childGroup.Key.ToString());
                    var linkedItemsList = linkedItems?.ToList();
                    if (linkedItemsList != null && linkedItemsList.Any())
                    {
                        sortItems.AddRange(linkedItemsList.OrderBy(e => e.PrintTime));
                        foreach (var item in linkedItemsList)
                        {
                            // Matched linked items are removed so the leftover block below does
                            // not add them a second time.
                            linked.Remove(item);
                        }
                    }
                }
            }
            
            // Linked items whose parent group is absent follow all groups, ordered by PrintTime.
            if (linked != null && linked.Any())
            {
                sortItems.AddRange(linked.OrderBy(e => e.PrintTime));
            }

            if (parents != null && parents.Any())
            {
                sortItems.AddRange(parents.OrderBy(e => e.PrintTime));
            }

            return sortItems;
        }

        /// <summary>
        /// Создает коллекцию Order относительно настроек, заранее делая первоначальный расчет для поддержки мульти
        /// </summary>
        /// <param name="kvsData"></param>
        /// <param name="orderDto"></param>
        /// <param name="modRows"></param>
        /// <returns></returns>
        public List<Order> FillOrder(KvsDataDto kvsData, KvsOrderDto orderDto, int modRows)
        {
            var orders = new List<Order>();
            // Must run before FillBaseInfoOrder, which copies the rewritten OrderNumber into
            // Order.Number.
            SetOrderNumberForShow(orderDto);
            var isCanceled = false;

            // Without routing data the order is not treated as canceled, even when IsSkipCar is
            // set.
            if (orderDto.RoutingData != null)
            {
                isCanceled = orderDto.RoutingData.deleted || orderDto.IsSkipCar;
            }

            var order = FillBaseInfoOrder(kvsData, orderDto, isCanceled);
            FillImageForOrder(order, orderDto, kvsData);
            SetOrderType(kvsData, order, orderDto);

            // Becomes true when a write-off header row was added; FillModifiers uses it to keep
            // that header together with the first item.
            var isAddedCustomModifier = false;
            var groupColor = string.Empty;
            SetWriteOffNameIfNeed(orderDto, order, ref groupColor, ref isAddedCustomModifier);

            // An order with no items gives a single part holding only the base info and the
            // optional write-off row.
            if (orderDto.Items == null || orderDto.Items.Count == 0)
            {
                orders.Add(order);
            }
            else
            {
                orders.AddRange(FillModifiers(orderDto, order, modRows, groupColor, isAddedCustomModifier));
            }

            return orders;
        }

        /// <summary>
        /// Заполняет базовую информацию по заказу
        /// </summary>
        /// <param name="kvsData"></param>
        /// <param name="orderDto"></param>
        /// <param name="isCanceled"></param>
        /// <returns></returns>
        private Order FillBaseInfoOrder(KvsDataDto kvsData, KvsOrderDto orderDto, bool isCanceled)
        {
            // Builds a one-part order; CurrentPart and NumberOfParts start at 1 and are corrected
            // later by the splitting in FillModifiers and by SetNumberOfParts. Line shows the
            // queue code only when the terminal enables ShowQueueCode. Status becomes "Отменен"
            // for canceled orders except skip-car ones, which are flagged deleted but keep their
            // status. The overdue timers fall back to 36 and 121 when the settings give no value.
            var order = new Order
            {
                Id = orderDto.Id,
                Selected = false,
                IsDeleted = isCanceled,
                CashNumber = orderDto.OrderCashNumber,
                Line = kvsData?.TerminalSettings?.ShowQueueCode == true ? orderDto.RoutingData?.queue?.queue_code.ToString() : string.Empty,
                Number = orderDto.OrderNumber,
                // В поле "Откуда" выводим только если в данных указано (Что подразумевает флаг "Показывать в ФЛ откуда заказ"+ не нулл данных).
                From = orderDto.IsVisibleOriginName ? orderDto.OriginName : string.Empty,
                FromBackgroundColor = orderDto.IsVisibleOriginName ? orderDto.OriginBackgroundColor : string.Empty,
                ShowOnlyPictureFrom =  orderDto.ShowOnlyPictureOrigin,
                Status = isCanceled && !orderDto.IsSkipCar ? "Отменен" : orderDto.OrderStatus,
                DateShown = orderDto.DateShown,
                YellowOverdueTimer = frontSettings?.TimeFirstChange ?? 36,
                RedOverdueTimer = frontSettings?.TimeSecondChange ?? 121,
                CreateDate = orderDto.CreateDate,
                OrderBackgroundColor = string.IsNullOrWhiteSpace(orderDto.OrderAdditionalBackgroundColor) ? orderDto.OrderBackgroundColor : orderDto.OrderAdditionalBackgroundColor, // Если есть дополнительный цвет - используем его, иначе цвет из настроек
                CurrentPart = 1,
                NumberOfParts = 1,
                SaveTime = orderDto.SaveTime,
                ParkingTime = orderDto.ParkingTime,
                PaymentTime = orderDto.PaymentTime,
                OpenForPaymentTime = orderDto.OpenForPaymentTime,
                GroupId = orderDto.GroupId,
                IsOwnerGroup = orderDto.IsOwnerGroup,
                IsDone = orderDto.IsDone,
                DateForTimer = orderDto.DateForTimer,
                CloseDateTimePriority = orderDto.DateForTimerPriority,
                BillDate = orderDto.BillDate,
                SkipForward = orderDto.SkipForward ?? false
            };

            return order;
        }

        /// <summary>
        /// Заполняет модификаторы из КВС в Order
        /// </summary>
        /// <param name="orderDto"></param>
        /// <param name="order"></param>
        /// <param name="modRows"></param>
        /// <param name="groupColor"></param>
        /// <param name="isAddedCustomModifier"></param>
        /// <returns></returns>
        private List<Order> FillModifiers(KvsOrderDto orderDto, Order order, int modRows, string groupColor, bool isAddedCustomModifier)
        {
            // SortPositions strips most items from the list it receives and returns the ordered
            // ones, so orderDto.Items has to be replaced with its result.
            List<Order> resultOrders = new List<Order>();
            orderDto.Items = SortPositions(orderDto.Items);

            Order currentPartOrder = order;
            foreach (var mod in orderDto.Items)
            {
                if (mod == null)
                {
                    continue;
                }

                // Keeps an item with its modifiers in one part when possible. With modRows 10 and
                // 7 rows used, an item with 3 modifiers needs 4 rows, more than the 3 free, so the
                // part is closed first; with 2 modifiers it needs 3 and stays. This is skipped for
                // an empty part and for the first item after a write-off header, so that header is
                // not left alone.
                if(!isAddedCustomModifier && mod.Modifiers != null && (mod.Modifiers.Count + 1 > modRows - currentPartOrder.Modificators.Count) && currentPartOrder.Modificators.Count > 0)
                {
                    resultOrders.Add(currentPartOrder);
                    if (currentPartOrder.Modificators.Any())
                    {
                        currentPartOrder.Modificators.First().IsHeader = true;
                    }

                    // The closed part has its first row flagged as header, and the next part is a
                    // clone with CurrentPart one higher.
                    currentPartOrder = (Order)currentPartOrder.Clone();
                    currentPartOrder.CurrentPart += 1;
                }

                // FillModifier may close further parts when rows overflow; those come back as its
                // result, while currentPartOrder is replaced by reference with the part still
                // open.
                resultOrders.AddRange(FillModifier(ref currentPartOrder, mod, modRows, ref isAddedCustomModifier, ref groupColor));
            }

            // isAddedCustomModifier can still be true here only if no item was processed, and then
            // the write-off row is already a header.
            if (!isAddedCustomModifier && currentPartOrder.Modificators.Any())
            {
                currentPartOrder.Modificators.First().IsHeader = true;
            }

            // The last, still-open part is always added, so the result holds at least one part.
            resultOrders.Add(currentPartOrder);
            return resultOrders;
        }

        /// <summary>
        /// Формирование дочерней информации о заказе - номерок, название писпособления и тд
        /// </summary>
        /// <param name="orderDto"></param>
        /// <param name="order"></param>
        /// <param name="groupColor"></param>
        /// <param name="isAddedCustomModifier"></param>
        private void SetWriteOffNameIfNeed(KvsOrderDto orderDto, Order order, ref string groupColor, ref bool isAddedCustomModifier)
        {
            // Adds the write-off name as the first row, colored like the first item; setting
            // groupColor to that color stops the first item's row from becoming a header when the
            // colors match.
            if (!string.IsNullOrEmpty(orderDto.WriteOffName))
            {
                var modInfo = new Modificator
                {
                    Title = orderDto.WriteOffName,
                    IsHeader = true,
                    IsMainModificator = true
                };

                if (orderDto.Items != null)
                {
                    var firstItem = orderDto.Items.FirstOrDefault();
                    if (firstItem != null)
                    {
                        modInfo.GroupColor = firstItem.BackgroundColor;
                        groupColor = firstItem.BackgroundColor;
                    }
                }

                order.Modificators.Add(modInfo);
                isAddedCustomModifier = true;
            }
        }

        /// <summary>
        /// Устанавливает правильное отображение номерков внешних и внутренних заказов относительно настроек
        /// </summary>
        /// <param name="order"></param>
        private void SetOrderNumberForShow(KvsOrderDto order)
        {
            // Rewrites OrderNumber in place on the DTO. Delivery orders with an external number
            // show its last 4 digits if mobile, or 6 otherwise by default, behind SpecialPrefix
            // when set; delivery orders without one keep their number.
            if (order == null)
            {
                return;
            }

            if (order.IsDelivery && !string.IsNullOrWhiteSpace(order.ExternalNumber))
            {
                var externalNumber = order.IsMobile
                    ? GetOrderExternalNumberBySettings(order, frontSettings?.ExternalNumberCountMOP ?? 4)
                    : GetOrderExternalNumberBySettings(order, frontSettings?.ExternalNumberCount ?? 6);

                if (!string.IsNullOrWhiteSpace(order.SpecialPrefix))
                {
                    order.OrderNumber =$"{order.SpecialPrefix}{externalNumber}";
                }
                else
                {
                    order.OrderNumber = externalNumber;
                }
            }

            // Non-delivery orders keep only the last InternalNumberCount characters, 2 by default,
            // so "1234" becomes "34"; OrderNumber must be non-null here.
            if (!order.IsDelivery)
            {
                order.OrderNumber = string.Join("", order.OrderNumber.TakeLast(frontSettings?.InternalNumberCount ?? 2));
            }
        }
        
        /// <summary>
        /// Возвращает количество знаков внешнего заказа согласно настройкам
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public string GetOrderExternalNumberBySettings(KvsOrderDto order, int countFromSettings)
        {
            if (order == null)
            {
                return string.Empty;
            }
            
            // ExternalNumber must be non-null here. For example, "123456789" with count 6 gives
            // "456789", and "1234" with count 6 is returned whole.
            if (order.ExternalNumber.Length <= countFromSettings)
            {
                return order.ExternalNumber;
            }

            return string.Join("", order.ExternalNumber.TakeLast(countFromSettings));
        }

        /// <summary>
        ///  Разделение строк
        /// </summary>
        /// <param name="currentPartOrder"></param>
        /// <param name="mod"></param>
        /// <param name="modRows"></param>
        /// <param name="isAddedCustomModif"></param>
        /// <param name="_groupColor"></param>
        /// <returns></returns>
        private List<Order> FillModifier(ref Order currentPartOrder, KitchenItemProductDto mod, int modRows, ref bool isAddedCustomModif, ref string _groupColor)
        {
            // Returns only the parts that filled up during this call. Each row, item or modifier,
            // takes one of modRows slots, and a full part is closed just before the row that would
            // overflow it.
            List<Order> resultOrders = new List<Order>();
            // Clearing the flag after the first item lets every later item in FillModifiers go
            // through the keep-together check.
            isAddedCustomModif = false;
            // IsHeader marks a change of background color from the previous item: items colored A,
            // A, B get header, no header, header, given the starting groupColor differs from A.
            var modInfo = new Modificator
            {
                Id = mod.Id,
                PrintTime = mod.PrintTime,
                Title = mod.Product != null ? mod.Product.Name : string.Empty,
                GroupColor = mod.BackgroundColor,
                IsHeader = _groupColor != mod.BackgroundColor,
                IsDelete = mod.Deleted,
                Amount = mod.Amount,
                IsMainModificator = true,
                ModifierType = string.Empty,
                IsDown = mod.IsDown
            };

            // The combo tag is appended to the shown title, separated by a space.
            if (!string.IsNullOrWhiteSpace(mod.ComboTag))
            {
                modInfo.Title += " " + mod.ComboTag;
            }

            if (currentPartOrder.Modificators.Count >= modRows)
            {
                resultOrders.Add(currentPartOrder);
                currentPartOrder = (Order)currentPartOrder.Clone();
                currentPartOrder.CurrentPart += 1;
            }

            currentPartOrder.Modificators.Add(modInfo);
            // Sets the item row's up or down arrow flag, which the modifier rows below read to
            // force their right-row marker.
            FillImageForProduct(modInfo, currentPartOrder, mod);
            // Remembering this color makes the next item a header only if its color differs.
            _groupColor = mod.BackgroundColor;
            if (mod.Modifiers != null)
            {
                foreach (var modifier in mod.Modifiers)
                {
                    if (modifier == null)
                    {
                        continue;
                    }

                    // Modifier rows carry no Id, take the parent item's print time and color, and
                    // are never headers.
                    var modifierInfo = new Modificator
                    {
                        Id = null,
                        PrintTime = mod.PrintTime,
                        Title = modifier.Product != null ? modifier.Product.Name : string.Empty,
                        GroupColor = mod?.BackgroundColor,
                        IsHeader = false,
                        IsDelete = modifier.Deleted,
                        Amount = modifier.Amount,
                        IsMainModificator = false,
                        ModifierType = modifier.TypeModifier.ToString(),
                        IsVisibleRightRow = false
                    };

                    // The right-row marker is forced on when the parent item got an up or down
                    // arrow, independent of the modifier's own timing check.
                    FillImageForModificator(modifierInfo, currentPartOrder, modifier, mod.PrintTime, modInfo is { IsStatusDown: true } or { IsStatusUp: true });
                    
                    if (currentPartOrder.Modificators.Count >= modRows)
                    {
                        resultOrders.Add(currentPartOrder);
                        currentPartOrder = (Order)currentPartOrder.Clone();
                        currentPartOrder.CurrentPart += 1;
                    }

                    currentPartOrder.Modificators.Add(modifierInfo);
                }
            }

            return resultOrders;
        }
        
        /// <summary>
        /// Заполнение картинок стрелок для позиций
        /// </summary>
        /// <param name="mInfo"></param>
        /// <param name="order"></param>
        /// <param name="mod"></param>
        private void FillImageForProduct(Modificator mInfo, Order order, KitchenItemProductDto mod)
        {
            // Arrows go only on main, non-deleted item rows, only when the order has an ArrowTime
            // that is neither null nor DateTime.MinValue, and only when the product has a name;
            // Product must be non-null here.
            if (!mInfo.IsMainModificator || mInfo.IsDelete)
            {
                return;
            }

            if (order.ArrowTime == null || order.ArrowTime == DateTime.MinValue)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(mod.Product.Name))
            {
                return;
            }

            // Items printed after the arrow time count as later. Down items get a down arrow,
            // others an up arrow.
            if (order.ArrowTime.Value >= mod.PrintTime)
            {
                return;
            }

            // Reached only for items printed strictly after ArrowTime: with ArrowTime 12:00, an
            // item printed at 12:05 gets an arrow, and one printed at exactly 12:00 gets none.
            if (mod.IsDown)
            {
                mInfo.IsStatusDown = true;
                return;
            }

            mInfo.IsStatusUp = true;
        }

        /// <summary>
        /// Заполнение картинок стрелок для модификаторов
        /// </summary>
        /// <param name="mInfo"></param>
        /// <param name="order"></param>
        /// <param name="mod"></param>
        /// <param name="printTime"></param>
        private void FillImageForModificator(Modificator mInfo, Order order,
                                            ModifierDto mod, DateTime printTime, bool addRightRow = false)
        {
            // Applies only to modifier rows that have a type; ModifierType comes from
            // TypeModifier.ToString() in FillModifier.
            if (mInfo.IsMainModificator || string.IsNullOrWhiteSpace(mInfo.ModifierType))
            {
                return;
            }

            // Uses the same strict later-than rule as items, with the parent item's print time.
            // When it holds, the row's right marker mirrors the modifier's IsRight; otherwise it
            // stays false as set at creation.
            var showRightRow = addRightRow
                               || (order.ArrowTime != null
                                   && order.ArrowTime != DateTime.MinValue
                                   && order.ArrowTime.Value < printTime);

            if (showRightRow)
            {
                mInfo.IsVisibleRightRow = mod.IsRight;
            }

            // The image is looked up by the modifier type name, and a blank result leaves ImageMod
            // untouched.
            var image = frontSettings?.GetImageByName(mod.TypeModifier.ToString());
            if (!string.IsNullOrWhiteSpace(image))
            {
                mInfo.ImageMod = image;
            }
        }
        
        /// <summary>
        /// The order type image is shown only when the terminal enables ShowOrderType, and the
        /// footer image comes from the origin name only when the origin is flagged visible. Any
        /// exception is swallowed, so images set before the failure remain and order building
        /// continues.
        /// </summary>
        private void FillImageForOrder(Order oInfo, KvsOrderDto order, KvsDataDto kvsData)
        {
            try
            {
                var image = frontSettings?.GetImageByName(order.OrderType?.OrderType);

                if (!string.IsNullOrWhiteSpace(image))
                {
                    if (kvsData?.TerminalSettings?.ShowOrderType == true)
                    {
                        oInfo.ImageType = image;
                    }
                }

                // Картинку берем только если в данных указано "показывать в ФЛ откуда заказ".
                var orderOriginName = order.IsVisibleOriginName ? order.OriginName : string.Empty;

                if (string.IsNullOrWhiteSpace(orderOriginName))
                {
                    return;
                }

                image = frontSettings?.GetImageByName(orderOriginName);

                if (!string.IsNullOrWhiteSpace(image))
                {
                    oInfo.FooterImageType = image;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Заполнить тип заказа
        /// </summary>
        /// <param name="kvsData"></param>
        /// <param name="order"></param>
        /// <param name="orderDto"></param>
        private void SetOrderType(KvsDataDto kvsData, Order order, KvsOrderDto orderDto)
        {
            // Without order type data the Order keeps its defaults, including its type colors.
            if (orderDto.OrderType == null)
            {
                return;
            }
            // Type and number are joined when Number is positive, so "X" and 3 give "X 3".
            // Otherwise, if the terminal shows order types, the bare type name is used, with
            // OutOfTurnType appended when set; if not, the text stays empty.
            order.OrderType = orderDto.OrderType.Number > 0 ? $"{orderDto.OrderType.OrderType} {orderDto.OrderType.Number}" : string.Empty;
            if (string.IsNullOrWhiteSpace(order.OrderType)
                && kvsData?.TerminalSettings?.ShowOrderType == true)
            {
                order.OrderType = string.IsNullOrWhiteSpace(orderDto.OrderType.OutOfTurnType) ? orderDto.OrderType.OrderType : orderDto.OrderType.OrderType + " " + orderDto.OrderType.OutOfTurnType;
            }
            // The colors are copied whenever OrderType exists, even when the type text ended up
            // empty.
            order.OrderTypeColor = orderDto.OrderType.SpecialTextColor;
            order.OrderTypeBackgroundColor = orderDto.OrderType.BackgroundColor;
        }

        /// <summary>
        /// Устанавливает флаг что заказ мульти (связан с другим заказом)
        /// </summary>
        /// <param name="parts">Части внутри одного заказа</param>
        /// <param name="allOrders">Все заказы, которые показываются на ФЛ</param>
        public void SetMulti(List<Order> parts, List<KvsOrderDto> allOrders = null)
        {
            for (var i = 0; i < parts.Count; i++)
            {
                var currentOrder = parts[i];
                // Only first and last parts can link to neighbors, and middle parts get both flags
                // cleared. This depends on SetNumberOfParts: if NumberOfParts were still 1, the
                // last part of a three-part order (CurrentPart 3) would count as middle and lose
                // its flags.
                if (currentOrder.CurrentPart != 1 && currentOrder.CurrentPart != currentOrder.NumberOfParts)
                {
                    currentOrder.MultiOrderToLeft = false;
                    currentOrder.MultiOrderToRight = false;
                    continue;
                }

                var previousOrder = i > 0 ? parts[i - 1] : null;
                var nextOrder = i + 1 < parts.Count ? parts[i + 1] : null;
                // A link in each direction exists when the neighboring entry in parts reports
                // IsMulti for the current one.
                currentOrder.MultiOrderToLeft = previousOrder != null && previousOrder.IsMulti(currentOrder);
                currentOrder.MultiOrderToRight = nextOrder != null && nextOrder.IsMulti(currentOrder);

                if (allOrders == null)
                {
                    continue;
                }
                
                // At the ends of parts, the neighbor is taken from allOrders by position next to
                // the current order's DTO. First throws if the Id is missing from allOrders, and a
                // neighbor with the same Id is never linked.
                if (nextOrder == null)
                {
                    var currentOrderDto = allOrders.First(o => o.Id == currentOrder.Id);
                    var nextOrderIndex = allOrders.IndexOf(currentOrderDto) + 1;
                    if (nextOrderIndex < allOrders.Count)
                    {
                        var nextOrderDto = allOrders[nextOrderIndex];
                        currentOrder.MultiOrderToRight = currentOrder.Id != nextOrderDto.Id && currentOrder.IsMulti(nextOrderDto.Id, nextOrderDto.GroupId);
                    }
                }

                if (previousOrder == null)
                {
                    var currentOrderDto = allOrders.First(o => o.Id == currentOrder.Id);
                    var previousOrderIndex = allOrders.IndexOf(currentOrderDto) - 1;
                    if (previousOrderIndex > -1)
                    {
                        var previousOrderDto = allOrders[previousOrderIndex];
                        currentOrder.MultiOrderToLeft = currentOrder.Id != previousOrderDto.Id && currentOrder.IsMulti(previousOrderDto.Id, previousOrderDto.GroupId);
                    }
                }
            }
        }

        /// <summary>
        /// Установить количество частей в заказе
        /// </summary>
        /// <param name="parts"></param>
        public void SetNumberOfParts(List<Order> parts)
        {
            // Every part gets the number of parts sharing its Id, so three parts with Id 7 each
            // get NumberOfParts 3.
            foreach (var groupItem in parts.GroupBy(e => e.Id))
            {
                var count = parts.Where(item => item.Id == groupItem.Key).Count();
                foreach (var orderInGroup in groupItem)
                {
                    orderInGroup.NumberOfParts = count;
                }
            }
        }

        /// <summary>
        /// Copies the deserialized fields onto kvsData, creating it when null and returning that
        /// same instance; TerminalSettings is created if missing and merged through Update rather
        /// than replaced.
        /// </summary>
        public KvsDataDto FillKvsData(KvsDataDto kvsData, string content)
        {
            var kvsDataContent = SerializeHelper.Deserialize<KvsDataDto>(content);
            if (kvsData == null)
            {
                kvsData = new KvsDataDto();
            }
            kvsData.ExceptionMessage = kvsDataContent.ExceptionMessage;
            kvsData.TerminalSettings ??= new TerminalSettings();
            kvsData.TerminalSettings.Update(kvsDataContent.TerminalSettings);

            kvsData.Id = kvsDataContent.Id;
            kvsData.IsActive = kvsDataContent.IsActive;
            kvsData.Name = kvsDataContent.Name;
            kvsData.OrderList = kvsDataContent.OrderList;
            kvsData.ParkedOrderList = kvsDataContent.ParkedOrderList;
            kvsData.HistoryList = kvsDataContent.HistoryList;
            kvsData.OrdersCount = kvsDataContent.OrdersCount;
            kvsData.TryCount = kvsDataContent.TryCount;
            kvsData.Zoom = kvsDataContent.Zoom;
            kvsData.ShowingHistoryIsEmpty = kvsDataContent.ShowingHistoryIsEmpty;
            kvsData.HistoryPackage = kvsDataContent.HistoryPackage;
            kvsData.HasOldOrdersError = kvsDataContent.HasOldOrdersError;
            return kvsData;
        }

        /// <summary>
        /// Performs the same merge from the smaller payload; OrderList, ParkedOrderList,
        /// HistoryList, ShowingHistoryIsEmpty and HistoryPackage are not touched and keep their
        /// previous values.
        /// </summary>
        public KvsDataDto FillSmallKvsData(KvsDataDto kvsData, string content)
        {
            var kvsDataContent = SerializeHelper.Deserialize<KvsDataSmall>(content);
            
            if (kvsData == null)
            {
                kvsData = new KvsDataDto();
            }
            
            kvsData.ExceptionMessage = kvsDataContent.ExceptionMessage;
            kvsData.TerminalSettings ??= new TerminalSettings();
            kvsData.TerminalSettings.Update(kvsDataContent.TerminalSettings);
            kvsData.Id = kvsDataContent.Id;
            kvsData.IsActive = kvsDataContent.IsActive;
            kvsData.Name = kvsDataContent.Name;
            kvsData.OrdersCount = kvsDataContent.OrdersCount;
            kvsData.TryCount = kvsDataContent.TryCount;
            kvsData.Zoom = kvsDataContent.Zoom;
            kvsData.HasOldOrdersError = kvsDataContent.HasOldOrdersError;
            return kvsData;
        }
    }
}
