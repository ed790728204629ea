/*
 * Maps kitchen-order pieces (modifiers, products, tables) into DTOs and reads combo counts out of
 * semicolon-separated item comments. It also decides, for each KVS terminal, which status, timer
 * start and subset of items an order is sent with. SeparationOrderForSend builds the copy of a
 * mapped order for one terminal. On the way it refreshes cached order state through
 * storageService, merges items missing from routing data into matching siblings, and keeps only
 * the items routed to that terminal's code. SetOrderStatus and SetOrderDateTimeToShownByRole
 * change the DTO in place, reading external data through externalDataHelper and strings from
 * settingsPlugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS;
using Brarovo.Front.Api.LightningKVS.Services;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    /// <summary>
    /// Класс для мапинга машрутизируемого заказа для дальнейшего его сериализации и отправки на кухонный терминал
    /// </summary>
    public partial class KitchenMapperService : IKitchenMapperService, IDisposable
    {
        /// <summary>
        /// Метод получения комментария по составу комбо продукта. В случае не попадания в слова - единица
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        private int GetComboInfoBySauce(IKitchenOrderCookingItem product)
        {
            // The item comment is a list of "key=value" entries separated by ';'. A missing
            // comment object gives null here and so the default of 1.
            var orderCommons = product.Comment?.Comment.Split(';');
            
            if (orderCommons == null || !orderCommons.Any())
            {
                return 1;
            }

            // Takes the first entry whose text starts with "Соусы" and keeps the part after its
            // first '='. For example, "Соусы=a/3" gives "a/3".
            var orderComment = orderCommons.FirstOrDefault(comment => comment.StartsWith("Соусы"))?.Split('=')?[1];
            
            // With no sauce entry, or an empty value after '=', the count falls back to 1.
            if (string.IsNullOrWhiteSpace(orderComment))
            {
                return 1;
            }

            // The count is the text after the first '/'. For example, "a/3" gives 3. Int32.Parse
            // throws if that text is not an integer.
            return Int32.Parse(orderComment.Split('/')[1]);
        }

        /// <summary>
        /// Метод получения базовой информации для комбо продукта 
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        private int GetComboInfo(IKitchenOrderCookingItem product)
        {
            // Same parsing as GetComboInfoBySauce, but this looks for the first entry that is
            // neither a service field nor the sauces entry.
            var orderCommons = product.Comment?.Comment.Split(';');
            if (orderCommons == null || !orderCommons.Any())
            {
                return 1;
            }

            // Entries are scanned in order and the first qualifying one decides the result. For
            // example, "Позиция=1;Соусы=a/2;Напиток=b/4" skips the first two entries and returns
            // 4.
            foreach (var comment in orderCommons)
            {
                // Skips empty entries, entries starting with the configured WayToGet text, and
                // entries with the position, code, size or prefix keys. None of these carry a
                // combo count.
                if (!string.IsNullOrEmpty(comment)
                    && !comment.StartsWith(settingsPlugin.PackageTraySettings.WayToGet)
                    && !comment.StartsWith("Позиция")
                    && !comment.StartsWith("Код")
                    && !comment.StartsWith("Размер")
                    && !comment.StartsWith("Префикс"))
                {
                    var commentSplit = comment.Split('=');
                    if (commentSplit[0] != "Соусы")
                    {
                        // The "%20" replacement only affects the log text, not the parsed value.
                        var nameComment = commentSplit[0].Replace("%20", " ");
                        logger.Info($"Get comment info for {nameComment} - {commentSplit[1]}");
                    
                        return Int32.Parse(commentSplit[1].Split('/')[1]);
                    }
                }
            }
            // No entry qualified, so the neutral count 1 is used.
            return 1;
        }

        /// <summary>
        /// Метод для проверки того, входит ли товар в группу для скрывания
        /// </summary>
        /// <param name="articleToFind"></param>
        /// <returns></returns>
        private bool CheckIsNotToShown(string articleToFind)
        {
            // True only when the setting list exists, is not empty and holds an entry whose Value
            // equals the article exactly (case-sensitive). A null settingsPlugin gives false.
            return settingsPlugin?.NotShownArticles != null
                   && settingsPlugin.NotShownArticles.Any()
                   && settingsPlugin.NotShownArticles.FirstOrDefault(article => article.Value == articleToFind) != null;
        }
        
        /// <summary>
        /// Метод маппинга модификатора в DTO объект
        /// </summary>
        /// <param name="modifier"></param>
        /// <param name="availableModifierGroups"></param>
        /// <returns></returns>
        private ModifierDto ModifierMapToDto(IKitchenOrderModifierItem modifier, IReadOnlyList<IGroupModifier> availableModifierGroups, int productAmount)
        {
            // Groups are tried in order, and the first group holding an item with the same Number
            // and a case-insensitive equal Name wins.
            foreach (var groupModifier in availableModifierGroups)
            {
                // SingleOrDefault throws if one group holds more than one matching item. A group
                // with null Items is treated as not containing the modifier.
                var product = groupModifier.Items?.SingleOrDefault(i =>
                    i.Product.Number == modifier.Product.Number &&
                    string.Equals(i.Product.Name, modifier.Product.Name,
                        StringComparison.CurrentCultureIgnoreCase));
                if (product != null)
                {
                    // DefaultAmount is scaled by the parent product amount unless the group item
                    // is marked independent of it. For example, a default of 1 with productAmount
                    // 3 gives 3, or 1 when independent.
                    return new ModifierDto()
                    {
                        DefaultAmount = product.DefaultAmount * (product.AmountIndependentOfParentAmount ? 1 : productAmount),
                        Amount = (int) modifier.Amount,
                        Deleted = modifier.Deleted,
                        Product = ProductMapToDto(modifier.Product),
                        FastCode = modifier.Product?.FastCode
                    };
                }
                // The error is logged for every group checked before a match. A modifier found in
                // the third group therefore produces two log lines before it is returned.
                logger.Error($"not found product {modifier.Product.Number} - {modifier.Product.Name} in group {groupModifier.ProductGroup.Number} - {groupModifier.ProductGroup.Name}");
            }
            // No group contains the modifier, so callers get null and must handle it.
            return null;
        }

        /// <summary>
        /// Метод маппинга модификатора (минусовой предмодификатор) в DTO объект 
        /// </summary>
        /// <param name="modifier"></param>
        /// <returns></returns>
        private ModifierDto ZeroModifierMapToDto(IKitchenOrderZeroAmountModifierData modifier, IReadOnlyList<IGroupModifier> availableModifierGroups)
        {
            // Uses the same group lookup as ModifierMapToDto, for a modifier that was removed from
            // the product.
            foreach (var groupModifier in availableModifierGroups)
            {
                var product = groupModifier.Items?.SingleOrDefault(i =>
                    i.Product.Number == modifier.Product.Number &&
                    string.Equals(i.Product.Name, modifier.Product.Name,
                        StringComparison.CurrentCultureIgnoreCase));
                if (product != null)
                {
                    // Amount is fixed at 0 to show the removal. DefaultAmount is not scaled by the
                    // parent amount, and Deleted is left unset.
                    return new ModifierDto()
                    {
                        DefaultAmount = product.DefaultAmount,
                        Amount = 0,
                        Product = ProductMapToDto(modifier.Product),
                        FastCode = modifier.Product?.FastCode
                    };
                }
                logger.Error($"not found product {modifier.Product.Number} - {modifier.Product.Name} in group {groupModifier.ProductGroup.Number} - {groupModifier.ProductGroup.Name}");
            }
            return null;
        }

        /// <summary>
        /// Маппинг продукта на кухонном терминале в ДТО продукта
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        private ProductDto ProductMapToDto(IProduct product, string sizeName = null)
        {
            // A null product maps to null, so callers can pass modifier or item products straight
            // through.
            if (product == null)
            {
                return null;
            }
            
            var productDto  = new ProductDto()
            {
                FullName = product.FullName,
                KitchenName = product.KitchenName,
                Number = product.Number,
                Id = product.Id,
            };
            
            // Если размера нет - идем как раньше 
            if (!string.IsNullOrEmpty(sizeName))
            {
                // The size is appended after a space, with the kitchen name preferred over the
                // plain name. For example, KitchenName "Cola" and size "0.5" give "Cola 0.5"; an
                // empty KitchenName uses Name instead.
                productDto.Name = !string.IsNullOrEmpty(product.KitchenName) 
                    ? $"{product.KitchenName} {sizeName}" 
                    : $"{product.Name} {sizeName}";
            }
            else
            {
                productDto.Name = !string.IsNullOrEmpty(product.KitchenName) 
                    ? product.KitchenName 
                    : product.Name;
            }

            return productDto;
        }
        
        /// <summary>
        /// Маппинг стола в ДТО стола
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private TableDto TableMapToDto(ITable table)
        {
            // A null table maps to null, for orders with no table.
            if (table == null)
            {
                return null;
            }

            // RestaurantSection is the section's name, or null when the table has no section.
            return new TableDto()
            {
                IsActive = table.IsActive,
                Name = table.Name,
                Number = table.Number,
                RestaurantSection = table.RestaurantSection?.Name
            };
        }

        /// <summary>
        /// Метод, устанавливающий строковое значение статуса заказа 
        /// </summary>
        /// <param name="orderForTerminal"></param>
        /// <param name="terminalSettings"></param>
        private void SetOrderStatus(KvsOrderDto orderForTerminal, TerminalSettings terminalSettings)
        {
            // A null terminalSettings counts as not DT mode.
            var isDtMode = terminalSettings?.IsDtMode == true;
            if (isDtMode && orderForTerminal.IsMobile)
            {
                // In DT mode, mobile orders take their status from the external data. Then any
                // saved order that is not already saved or paid is forced to "Сохранен", and none
                // of the later rules run.
                externalDataHelper.SetOrderStatus(orderForTerminal);
                if (orderForTerminal.SaveTime != null
                    && !string.Equals(orderForTerminal.OrderStatus, "Сохранен", StringComparison.CurrentCultureIgnoreCase)
                    && !string.Equals(orderForTerminal.OrderStatus, "Оплачен", StringComparison.CurrentCultureIgnoreCase))
                {
                    orderForTerminal.OrderStatus = "Сохранен";
                }

                return;
            }
            
            // An unpaid order with a save time is shown as "Сохранен".
            if (!orderForTerminal.RoutingData.paid) // если заказ не оплачен
            {
                if (orderForTerminal.SaveTime != null
                    && !string.Equals(orderForTerminal.OrderStatus, "Сохранен", StringComparison.CurrentCultureIgnoreCase)) // если заказ сохранен 
                {
                    orderForTerminal.OrderStatus = "Сохранен";
                }
            }

            // A saved skip-car order stays "Сохранен" and returns early, even if paid. Because of
            // this, the SkipCar and "Оплачен" steps below only see skip-car orders without a save
            // time.
            if (orderForTerminal.SaveTime != null
                && orderForTerminal.IsSkipCar) // если заказ сохранен 
            {
                if (!string.Equals(orderForTerminal.OrderStatus, "Сохранен", StringComparison.CurrentCultureIgnoreCase))
                {
                    orderForTerminal.OrderStatus = "Сохранен";
                }
                return;
            }

            // Если во внешних данных заказа есть время сохранения - устанавливаем статус "Сохранен",
            // даже если время сохранения в самом заказе не задано.
            if (!orderForTerminal.RoutingData.paid)
            {
                if (orderForTerminal.SaveTime == null)
                {
                    // Looks up the "SaveTime" value in the order's external data when the DTO
                    // itself has none.
                    var dateValue = externalDataHelper.GetKitchenOrderDateTimeValue(orderForTerminal.Id,
                        orderForTerminal.AllExternalData, "SaveTime");
                    if (dateValue != null && !string.Equals(orderForTerminal.OrderStatus, "Сохранен",
                            StringComparison.CurrentCultureIgnoreCase))
                    {
                        logger.Info($"Set for order {orderForTerminal.Id} status \"Сохранен\" without time set for SaveTime");
                        orderForTerminal.OrderStatus = "Сохранен";
                    }
                }
            }
            
            // Статус SkipCar как отдельный вид статусов
            if (orderForTerminal.IsSkipCar && orderForTerminal.RoutingData.deleted)
            {
                // A skip-car order whose routing data is marked deleted gets the status text from
                // the SkipCar setting.
                orderForTerminal.OrderStatus = settingsPlugin.SkipCar;
                return;
            }
            
            // Unpaid or skip-car orders keep whatever status the steps above left.
            if (!orderForTerminal.RoutingData.paid || orderForTerminal.IsSkipCar)
            {
                return;
            }
            
            if (string.Equals(orderForTerminal.OrderStatus, "Оплачен", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }
            
            // Example: a paid, non-skip-car order with a save time skips every earlier branch and
            // ends up "Оплачен".
            orderForTerminal.OrderStatus = "Оплачен";
        }

        /// <summary>
        /// Метод установки DateTime объекта для таймера
        /// </summary>
        /// <param name="orderDto"></param>
        /// <param name="order"></param>
        /// <param name="role"></param>
        public void SetOrderDateTimeToShownByRole(KvsOrderDto orderDto, IKitchenOrder order, string role)
        {
            // The origin comes from the order. An external skip-car order with a blank origin is
            // treated as drive-through ("DT").
            string origin = order.OriginName;
            if (string.IsNullOrWhiteSpace(order.OriginName)
                && order.IsExternal
                && orderDto.IsSkipCar)
            {
                origin = "DT";
            }
            // Origin and role are compared case-sensitively. Any origin not listed falls to the
            // default branch.
            switch (origin)
            {
                // Для Касса, Киоск, Кафе, WUW
                case "COUNTER":
                case "CSO":
                case "CAFE":
                case "WUW":
                    {
                        // Для Экспо и ПП есть приоритет времени "оплаты"
                        if (role == "EXPO"
                            || role == "PRESENTER")
                        {
                            // Only replaces DateForTimer when external data has a "PaymentTime"
                            // value, but the priority flag is set either way.
                            SetDateTimerValue(orderDto, order, "PaymentTime");
                            orderDto.DateForTimerPriority = true;
                        }
                        break;
                    }
                // Для ДТ
                case "DT":
                    {
                        // Для ЭкспоДТ, ПП ДТ и раннера ДТ есть приоритет времени "Сохранения", если его нет то берем время "создания/печати"
                        if (role == "DTEXPO"
                            || role == "DTREXPO"
                            || role == "DTRUNNER")
                        {
                            // Precedence is: created-on-payment-terminal flag on the DTO, then the
                            // same flag in external data (both use the order open timestamp), then
                            // SaveTime on the DTO, then "SaveTime" in external data.
                            if (orderDto.CreatedOnPaymentTerminal)
                            {
                                SetOrderOpenTimeInDateTimerValue(orderDto, order);
                            }
                            else if (externalDataHelper.GetExternalDataCreatedOnPaymentTerminal(order.Id, orderDto.AllExternalData))
                            {
                                SetOrderOpenTimeInDateTimerValue(orderDto, order);
                            }
                            else if(orderDto.SaveTime != null)
                            {
                                orderDto.DateForTimer = orderDto.SaveTime;
                            }
                            else
                            {
                                SetDateTimerValue(orderDto, order, "SaveTime");
                            }
                            // Priority is set even if no time source was found, leaving the
                            // previous DateForTimer in place.
                            orderDto.DateForTimerPriority = true;
                        }
                        break;
                    }
                    // Delivery orders for the MFY, DRKDES, EXPO and PRESENTER roles keep their
                    // timer without priority. MOP orders on DTEXPO use the call-button timestamp.
                    // Every other origin and role pair is left unchanged.
                    default:
                    {
                        // Для всех других: Доставка, МОП, External
                        if (orderDto.IsDelivery
                        && (role == "MFY"
                            || role == "DRKDES"
                            || role == "EXPO"
                            || role == "PRESENTER"))
                        {
                            // Нет приоритета
                        }
                        else if (origin == "MOP" && role == "DTEXPO")
                        {
                            var dateForTimer = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id,
                                    orderDto.AllExternalData, "CallButtonClickTimeStamp");
                            if (dateForTimer != null)
                            {
                                orderDto.DateForTimer = dateForTimer;
                            }
                            // Priority is set even when the call-button timestamp is missing.
                            orderDto.DateForTimerPriority = true;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Uses the "OrderOpenTimeStamp" external value as the timer start, logs the result and
        /// marks it as priority.
        /// </summary>
        private void SetOrderOpenTimeInDateTimerValue(KvsOrderDto orderDto, IKitchenOrder order)
        {
            SetDateTimerValue(orderDto, order, "OrderOpenTimeStamp");
            logger.Info($"Get OrderOpenTimeStampKey for order {order.Id} value = {orderDto.DateForTimer}");
            orderDto.DateForTimerPriority = true;
        }
        
        /// <summary>
        /// Reads the named timestamp from external data and overwrites DateForTimer only when it
        /// exists, so an earlier value survives a missing key.
        /// </summary>
        private void SetDateTimerValue(KvsOrderDto orderDto, IKitchenOrder order, string constant)
        {
            var dateTimerValue = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                constant);
            if (dateTimerValue != null)
            {
                orderDto.DateForTimer = dateTimerValue;
            }
        }

        /// <summary>
        /// Маршрутизируемый заказ для данного KVS экрана
        /// </summary>
        /// <param name="routingDataDto"></param>
        /// <param name="kvsName"></param>
        /// <returns></returns>
        public bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName)
        {
            // An order is for this screen when any order-level routing action has a terminalCode
            // exactly equal to kvsName. Null routing data or an empty action list gives false.
            if (routingDataDto == null)
                return false;

            if (routingDataDto.actions ==  null || routingDataDto.actions.Count <= 0)
                return false;

            return routingDataDto.actions.FirstOrDefault(action => action.terminalCode == kvsName) != null;
        }
        
        /// <summary>
        /// Returns null when the DTO or order is missing or the terminal is not in the order's
        /// actions. Otherwise it returns a copy holding only the items routed to
        /// terminalSettings.Code. terminalSettings must not be null.
        /// </summary>
        private KvsOrderDto SeparationOrderForSend(KvsOrderDto orderDto, IKitchenOrder order,
            TerminalSettings terminalSettings)
        {
            if (orderDto == null)
            {
                return null;
            }

            if (order == null || !IsTerminalForShowOrder(orderDto.RoutingData, terminalSettings.Code))
            {
                return null;
            }

            // Scalar fields are copied, Items starts empty and is filled below, and OrderType is a
            // new object. Changing the copy's OrderType colors does not touch orderDto, while
            // RoutingData and Table are shared references.
            var orderForTerminal = new KvsOrderDto()
            {
                CookingPriority = orderDto.CookingPriority,
                DateShown = orderDto.DateShown,
                PresenterDateShown = orderDto.PresenterDateShown,
                OrderNumber = orderDto.OrderNumber,
                OriginName = orderDto.OriginName,
                OriginBackgroundColor = orderDto.OriginBackgroundColor,
                ShowOnlyPictureOrigin = orderDto.ShowOnlyPictureOrigin,
                Items = new List<KitchenItemProductDto>(),
                Table = orderDto.Table,
                BaseOrderId = orderDto.BaseOrderId,
                Id = orderDto.Id,
                RoutingData = orderDto.RoutingData,
                OrderCashNumber = orderDto.OrderCashNumber,
                OrderStatus = orderDto.OrderStatus,
                BillDate = orderDto.BillDate,
                CreateDate = orderDto.CreateDate,
                WriteOffName = orderDto.WriteOffName,
                ExternalNumber = orderDto.ExternalNumber,
                IsDelivery = orderDto.IsDelivery,
                CreatedOnPaymentTerminal = orderDto.CreatedOnPaymentTerminal,
                PaymentTime = orderDto.PaymentTime,
                ParkingTime = orderDto.ParkingTime,
                OpenForPaymentTime = orderDto.OpenForPaymentTime,
                SaveTime = orderDto.SaveTime,
                IsVisibleOriginName = orderDto.IsVisibleOriginName,
                GroupId = orderDto.GroupId,
                IsSkipCar = orderDto.IsSkipCar,
                OrderType = new OrderTypeDto()
                {
                    Number = orderDto.OrderType.Number,
                    OrderType = orderDto.OrderType.OrderType,
                    SpecialTextColor = orderDto.OrderType.SpecialTextColor,
                    OrderServiceType = orderDto.OrderType.OrderServiceType,
                    BackgroundColor = orderDto.OrderType.BackgroundColor,
                    OutOfTurnType = orderDto.OrderType.OutOfTurnType
                },
                SpecialPrefix = orderDto.SpecialPrefix,
                IsMobile = orderDto.IsMobile,
                SkipForward = orderDto.SkipForward,
                OrderAdditionalBackgroundColor = orderDto.OrderAdditionalBackgroundColor,
                IsOutOfTurn = orderDto.IsOutOfTurn,
                OutOfTurnIsTrueFirstChanged = orderDto.OutOfTurnIsTrueFirstChanged,
                OutOfTurnIsFalseFirstChanged = orderDto.OutOfTurnIsFalseFirstChanged
            };
            
            // Тут все внешние данные копируются в отфильтрованный заказ 
            foreach (var data in orderDto.AllExternalData)
            {
                // External data entries are added one by one into the copy's own collection.
                orderForTerminal.AllExternalData.Add(data.Key, data.Value);
            }
            
            // The cached order is refreshed when the stored status differs or the current
            // positions differ from the cached ones. Short-circuiting skips the position
            // comparison once a status change is found.
            if (UpdateStatus(orderDto)
                || !IsEqualsProductsWithCashedRecent(orderDto, storageService.GetOrderInfo(order.Id)?.CurrentPositions))
            {
                // Even when a change is detected, UpdateCurrent runs only if IsCanUpdateOrderItems
                // allows it.
                if (IsCanUpdateOrderItems(order, orderDto))
                {
                    logger.Trace($"Update order info for order {order.Id} backgroundColor {orderDto.OrderBackgroundColor}");
                    UpdateCurrent(orderDto, order, false);
                }
            }

            // Without routed items the copy is returned with an empty item list, after the cache
            // refresh above.
            if (orderDto.RoutingData?.items?.Any() != true)
            {
                return orderForTerminal;
            }
            
            // UpdateProductIfNeed runs before the routing check. An item whose Id was missing from
            // routing data can then be matched through the sibling Id it was given.
            foreach (var item in orderDto.Items.ToList())
            {
                UpdateProductIfNeed(orderDto, order, item, terminalSettings);    
                if (orderDto.RoutingData?.items?.FirstOrDefault(a => a.id == item.Id)?.actions
                        ?.FirstOrDefault(action => action.terminalCode == terminalSettings.Code) != null)
                {
                    orderForTerminal.Items.Add(item);
                }
            }
            
            return orderForTerminal;
        }

        /// <summary>
        /// Compares the cached status with the DTO's status.
        /// </summary>
        private bool UpdateStatus(KvsOrderDto order)
        {
            var oldStatus = storageService.GetOrderInfo(order.Id)?.Status;
            // False when no status has been stored yet or when the two are equal ignoring case, so
            // a first sighting never counts as a change.
            return !string.IsNullOrWhiteSpace(oldStatus) && !string.Equals(oldStatus, order.OrderStatus, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Gives an item that routing data does not know the Id of an equivalent routed sibling and
        /// the summed amount of all such siblings.
        /// </summary>
        private void UpdateProductIfNeed(
            KvsOrderDto orderDto,
            IKitchenOrder order,
            KitchenItemProductDto item,
            TerminalSettings terminalSettings)
        {
            // Items already present in routing data are left untouched.
            if (orderDto.RoutingData.items?.Any(i => i.id == item.Id) == true)
            {
                return;
            }

            // The candidates are the other product items of the same kitchen order.
            var kitchenOrderProductItems = order.Items
                .OfType<IKitchenOrderProductItem>()
                .Where(it => it.Id != item.Id)
                ?.ToList();

            if (kitchenOrderProductItems == null || !kitchenOrderProductItems.Any())
            {
                return;
            }
            
            int amount = 0;
            Guid itemId = Guid.Empty;
            
            foreach (var likeItem in kitchenOrderProductItems)
            {
                // Only siblings that routing data knows can lend their Id.
                if (orderDto.RoutingData?.items?.Any(i => i.id == likeItem.Id) != true)
                {
                    continue;
                }
                // Siblings are mapped with the terminal's combo-tag setting so that their ComboTag
                // is comparable with the item's.
                var likeItemDto = KitchenOrderProductItemMapToDto(order, likeItem, terminalSettings.ShowTagForDishesInTheCombo);
                // Siblings match when their modifiers are equal and their combo tags are equal
                // ignoring case.
                if (likeItemDto.IsModifiersEquals(item.Modifiers)
                    && string.Equals(likeItemDto.ComboTag, item.ComboTag, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Amounts of all matches are summed and the first match's Id is kept. For
                    // example, matches A (amount 1) and B (amount 2) give the item A's Id and
                    // amount 3.
                    amount += likeItemDto.Amount;
                    if (itemId == Guid.Empty)
                    {
                        itemId = likeItemDto.Id;
                    }
                }
            }

            // With no match, the item keeps its Id and amount and is later dropped by the routing
            // check.
            if (itemId == Guid.Empty)
            {
                return;
            }

            item.Id = itemId;
            item.Amount = amount;
        }

        /// <summary>
        /// Applies the configured special text color for the order's type text.
        /// </summary>
        private void SetSpecialColorForOrderType(KvsOrderDto orderForKvs)
        {
            // Takes the first configured entry whose Name equals the order type exactly, and
            // assigns its Value only when it differs from the current color.
            var special = settingsPlugin.SpecialColorForTypes.FirstOrDefault(specialColor =>
                specialColor.Name == orderForKvs.OrderType.OrderType);
            if (special != null
                && orderForKvs.OrderType.SpecialTextColor != special.Value)
            {
                orderForKvs.OrderType.SpecialTextColor = special.Value;
            }
        }
    }
}
