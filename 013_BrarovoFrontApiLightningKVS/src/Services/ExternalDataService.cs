/*
 * Reads, writes and deletes per-order and per-item key/value strings kept through
 * operationService, and uses them to fill a KvsOrderDto with status, dates, drive-thru, parking
 * and skip flags. Values are stored as strings: dates in round-trip "O" format and flags as
 * bool.ToString(), and parsed back on read, with an unparseable value treated like a missing one.
 * Most getters read a dictionary already loaded into orderDto.AllExternalData, while the
 * IKitchenOrder overloads and writers call operationService directly. SetDateShown and
 * SetPresenterDateShown write the current time once and reuse the stored value afterwards, so the
 * first display time stays fixed. SetDataFromKitchenExternalData runs the other setters in a fixed
 * order on one DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public partial class ExternalDataService : IExternalDataService
    {
        /// <summary>
        /// Used for all diagnostics; some messages go to Info and others to Trace or Error by key
        /// and outcome.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Reads and writes the kitchen order's external data; every read and write in this class
        /// goes through it.
        /// </summary>
        private readonly IOperationService operationService;
        /// <summary>
        /// Not used directly in the code shown; it is held for the balancer-notification lookup
        /// that GetKitchenOrderDataSerialized calls first.
        /// </summary>
        private readonly IBalancerNotificationService balancerNotificationService;
        
        public ExternalDataService(ILog logger, IOperationService operationService, IBalancerNotificationService balancerNotificationService)
        {
            this.logger = logger;
            this.operationService = operationService;
            this.balancerNotificationService = balancerNotificationService;
        }

        #region Work with OrderExternalData

        /// <summary>
        /// Returns all order-level entries as a new dictionary, or an empty one when the service
        /// returns null or nothing, so callers can index and call Any() without a null check.
        /// ToDictionary throws if the source holds a key twice.
        /// </summary>
        public Dictionary<string, string> GetAllOrderExternalData(IKitchenOrder order)
        {
            var result = operationService.GetKitchenOrderAllExternalData(order, false)?.ToDictionary(x => x.Key, x => x.Value);

            if (result != null)
            {
                foreach (var item in result)
                {
                    // The two balancer keys are logged at Info so they show up at normal log
                    // levels; all other keys go to Trace.
                    if (item.Key == "Brarovo.Front.Api.KDSBalancePlugin.Data" || item.Key == "Brarovo.Front.Api.KDSBalancePlugin.States")
                    {
                        logger.Info($"Get external data for order {order.Id} key = {item.Key} value = {item.Value}");
                    }
                    else
                    {
                        logger.Trace($"Get external data for order {order.Id} key = {item.Key} value = {item.Value}");
                    }
                }
            }

            return result is null || !result.Any() ? new Dictionary<string, string>() : result;
        }

        /// <summary>
        /// Same as GetAllOrderExternalData but for one item, looked up by the item's
        /// BaseOrderItemId rather than its own Id.
        /// </summary>
        public Dictionary<string, string> GetAllItemExternalData(IKitchenOrder order, IKitchenOrderCookingItem item)
        {
            var result = operationService.GetKitchenOrderItemAllExternalData(order, item.BaseOrderItemId, false)?.ToDictionary(x => x.Key, x => x.Value);

            if (result != null)
            {
                foreach (var externalData in result)
                {
                    logger.Trace($"Get external data for order {order.Id} item {item.Id} key = {externalData.Key} value = {externalData.Value}");
                }
            }

            return result is null || !result.Any() ? new Dictionary<string, string>() : result;
        }

        /// <summary>
        /// Stores the current local time under key in round-trip "O" format, which
        /// DateTime.TryParse reads back, and returns that same time so the caller needs no second
        /// read.
        /// </summary>
        public DateTime AddOrderDateTime(IKitchenOrder order, string key)
        {
            var date = DateTime.Now;
            logger.Info($"For order id = \"{order.Id}\" {key} is empty, try add value \"{date}\"");
            // The true flag passed to ExternalDataItem is the same for every write in this class.
            operationService.AddOrUpdateKitchenOrderExternalData(order, key, new ExternalDataItem(date.ToString("O"), true));

            return date;
        }

        /// <summary>
        /// Stores the flag as bool.ToString(), "True" or "False", which bool.TryParse accepts on
        /// the way back.
        /// </summary>
        public void AddOrderBoolValue(IKitchenOrder order, string key, bool value)
        {
            logger.Info($"For order id = \"{order.Id}\" {key} is empty, try add value \"{value}\"");
            operationService.AddOrUpdateKitchenOrderExternalData(order, key, new ExternalDataItem(value.ToString(), true));
        }

        /// <summary>
        /// Reads the value live from operationService. It returns null when the key is missing, the
        /// read throws, or the text is blank or not a date, and logs the raw value in those cases.
        /// </summary>
        public DateTime? GetKitchenOrderDateTimeValue(IKitchenOrder order, string key)
        {
            var result = GetStringValueData(order, key);
            if (!string.IsNullOrWhiteSpace(result) &&
                DateTime.TryParse(result, out var valueToDateTime))
            {
                return valueToDateTime;
            }

            logger.Info($"\"{key}\" = \"{result}\"");
            return null;
        }

        /// <summary>
        /// Live-read counterpart for flags. Any text other than a case-insensitive "true"/"false",
        /// plus missing or failing reads, gives null.
        /// </summary>
        public bool? GetKitchenOrderBoolValue(IKitchenOrder order, string key)
        {
            var result = GetStringValueData(order, key);
            if (!string.IsNullOrWhiteSpace(result) &&
                bool.TryParse(result, out var valueToBool))
            {
                return valueToBool;
            }

            logger.Info($"For order \"{order.Id}\" external data \"{key}\" = \"{result}\"");
            return null;
        }

        /// <summary>
        /// Dictionary-based overload. It does no service call, so it only sees what was loaded into
        /// allExternalData. A missing key and an unparseable value both give null but are logged
        /// differently.
        /// </summary>
        public bool? GetKitchenOrderBoolValue(Guid orderId, Dictionary<string, string> allExternalData, string key)
        {
            if (!allExternalData.ContainsKey(key))
            {
                logger.Info($"For order {orderId} \"{key}\" not found");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(allExternalData[key]) &&
                bool.TryParse(allExternalData[key], out var valueToBool))
            {
                return valueToBool;
            }
            logger.Info($"For order {orderId} \"{key}\" = \"{allExternalData[key]}\"");
            return null;
        }

        /// <summary>
        /// Dictionary-based date parse. For example, "2020-01-01T10:00:00.0000000+03:00" as written
        /// by AddOrderDateTime parses back to a local DateTime.
        /// </summary>
        public DateTime? GetKitchenOrderDateTimeValue(Guid orderId, Dictionary<string, string> allExternalData, string key)
        {
            if (!allExternalData.ContainsKey(key))
            {
                logger.Info($"For order {orderId} \"{key}\" not found");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(allExternalData[key]) &&
                DateTime.TryParse(allExternalData[key], out var valueToDateTime))
            {
                return valueToDateTime;
            }
            logger.Info($"For order {orderId} \"{key}\" = \"{allExternalData[key]}\"");
            return null;
        }

        /// <summary>
        /// Turns any exception from the service into null, so every caller treats a failed read
        /// like an absent key.
        /// </summary>
        private string GetStringValueData(IKitchenOrder order, string key)
        {
            try
            {
                return operationService.TryGetKitchenOrderExternalDataByKey(order, key);
            }
            catch (Exception e)
            {
                logger.Info($"[ExternalDataHelper.GetStringValueData] get error for order = {order.Id} when trying to get value from externalData");
                logger.Info($"[ExternalDataHelper.GetStringValueData] error = {e}");
                return null;
            }
        }

        #region DriveThru - PresenterOrder

        /// <summary>
        /// Fills drive-thru fields only when settings are loaded. Each field is filled only if its
        /// switch is on and the DTO doesn't already hold a value, so values set earlier win.
        /// </summary>
        public void SetDataForDriveThru(KvsOrderDto orderDto, IKitchenOrder order, ISettingsFrontKvs settingsKvs)
        {
            if (settingsKvs?.DriveThru == null)
                return;

            if (settingsKvs.DriveThru.CreatedOnPaymentTerminalEnable && !orderDto.CreatedOnPaymentTerminal)
            {
                orderDto.CreatedOnPaymentTerminal =
                    GetExternalDataCreatedOnPaymentTerminal(order.Id, orderDto.AllExternalData);
            }

            if (settingsKvs.DriveThru.PaidInFrontEnable && !orderDto.OpenForPaymentTime.HasValue)
            {
                orderDto.OpenForPaymentTime =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "OpenForPaymentTime");
            }

            if (settingsKvs.DriveThru.PaidInFrontEnable && !orderDto.PaymentTime.HasValue)
            {
                orderDto.PaymentTime =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "PaymentTime");
            }

            if (settingsKvs.DriveThru.StoredInFrontEnable && !orderDto.SaveTime.HasValue)
            {
                orderDto.SaveTime =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                        "SaveTime");
            }

            // Unlike the fields above, ParkingTime is overwritten whenever parking is enabled,
            // becoming null if the key is missing or invalid.
            if (settingsKvs.DriveThru.ParkingEnable)
            {
                orderDto.ParkingTime =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                        "ParkingTime");
            }
        }

        /// <summary>
        /// Missing, blank or non-boolean "IsPaymentTerminal" all count as false rather than null.
        /// </summary>
        public bool GetExternalDataCreatedOnPaymentTerminal(Guid orderId, Dictionary<string, string> allExternalData)
        {
            if (!allExternalData.ContainsKey("IsPaymentTerminal"))
                return false;

            if (!string.IsNullOrWhiteSpace(allExternalData["IsPaymentTerminal"]) &&
                bool.TryParse(allExternalData["IsPaymentTerminal"], out var value))
            {
                return value;
            }

            return false;
        }
        #endregion

        #region Parking

        /// <summary>
        /// Keeps the first parking time. A parseable stored value is returned unchanged, and only a
        /// missing or invalid one is replaced with now. The logged time is therefore not
        /// necessarily the one returned. Any exception gives null.
        /// </summary>
        public DateTime? AddOrUpdateParkingTime(IKitchenOrder order)
        {
            var currentDate = DateTime.Now;
            try
            {
                logger.Info($"For order with id = \"{order.Id}\" set dateParkingExternal = \"{currentDate}\"");
                return GetKitchenOrderDateTimeValue(order, "ParkingTime") ??
                       AddOrderDateTime(order, "ParkingTime");
            }
            catch (Exception e)
            {
                logger.Error($"[ExternalDataHelper.GetStringValueData] Get error when trying to parking order {order.Id}");
                logger.Error($"[ExternalDataHelper.GetStringValueData] error {e}");
                return null;
            }
        }

        /// <summary>
        /// Writes SkipForward=true only when it isn't already true, avoiding a redundant write.
        /// Returns true on success and false only if an exception escapes.
        /// </summary>
        public bool AddOrUpdateSkipForward(IKitchenOrder order)
        {
            try
            {
                logger.Info($"For order with id = \"{order.Id}\" set SkipForward = true");
                var value = GetKitchenOrderBoolValue(order, "SkipForward");
                if (value == null || !value.Value)
                {
                    AddOrderBoolValue(order, "SkipForward", true);
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Error($"[ExternalDataHelper.AddOrUpdateSkipForward] Get error when trying to skip {order.Id}");
                logger.Error($"[ExternalDataHelper.AddOrUpdateSkipForward] error {e}");
                return false;
            }
        }

        /// <summary>
        /// A null order or blank key is ignored. Errors from the service are logged and swallowed,
        /// so callers can't tell whether the delete happened.
        /// </summary>
        public void DeleteKitchenOrderExternalData(IKitchenOrder order, string key)
        {
            if (order == null || string.IsNullOrWhiteSpace(key))
                return;

            logger.Info($"For order with id = \"{order.Id}\" delete data from key \"{key}\"");
            try
            {
                operationService.DeleteKitchenOrderExternalData(order, key);
            }
            catch (Exception e)
            {
                logger.Info($"[ExternalDataHelper.DeleteKitchenOrderExternalData] Get exception when deleting externalData for order {order.Id}");
                logger.Info($"[ExternalDataHelper.DeleteKitchenOrderExternalData] error {e}");
            }
        }
        #endregion

        /// <summary>
        /// A non-null result from the balancer notification takes precedence over stored external
        /// data. Otherwise the stored string is read live and deserialized, with a missing or
        /// failed read giving null.
        /// </summary>
        public T GetKitchenOrderDataSerialized<T>(IKitchenOrder order, string constant)
            where T : KitchenOrderExternalDataInfoBase, new()
        {
            var balancerData = GetKitchenOrderDataFromBalancerNotification<T>(order.Id);
            if(balancerData != null)
                return balancerData;
            
            logger.Trace($"[{nameof(GetKitchenOrderDataSerialized)}] Start GetStringValueData for orderId {order.Id}");
            var serializedDataTask = GetStringValueData(order, constant);
            logger.Trace($"[{nameof(GetKitchenOrderDataSerialized)}] End GetStringValueData for orderId {order.Id}");
            
            logger.Info($"ExternalDataHelper:GetKitchenOrderDataSerialized for order \"{order.Id}\" data = \"{serializedDataTask}\"");

            if (serializedDataTask == null)
                return null;

            return SerializeHelper.Deserialize<T>(serializedDataTask);
        }

        /// <summary>
        /// Same precedence as the overload above, but the fallback reads the preloaded dictionary.
        /// A missing key or blank value gives null instead of a deserialization attempt.
        /// </summary>
        public T GetKitchenOrderDataSerialized<T>(Guid orderId, Dictionary<string, string> allExternalData, string constant)
            where T : KitchenOrderExternalDataInfoBase, new()
        {
            var balancerData = GetKitchenOrderDataFromBalancerNotification<T>(orderId);
            if(balancerData != null)
                return balancerData;
            
            if (!allExternalData.ContainsKey(constant))
            {
                logger.Info($"ExternalData with key {constant} not found for order {orderId}");
                return null;
            }

            logger.Trace($"ExternalDataHelper:GetKitchenOrderDataSerialized for order \"{orderId}\" data = \"{allExternalData[constant]}\"");
            
            if (string.IsNullOrWhiteSpace(allExternalData[constant]))
                return null;

            return SerializeHelper.Deserialize<T>(allExternalData[constant]);
        }

        /// <summary>
        /// Sets DateShown from the DTO's cached data if present. Otherwise it reloads the order's
        /// data, replacing the cache only when the reload is non-empty, and as a last resort stores
        /// now so later calls find the same time. Exceptions are logged and leave DateShown as it
        /// was at that point.
        /// </summary>
        public void SetDateShown(IKitchenOrder order, KvsOrderDto orderDto)
        {
            try
            {
                if (orderDto.AllExternalData.Any())
                {
                    orderDto.DateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "DATE_SHOWN");
                    if (orderDto.DateShown != null)
                        return;
                }

                DateTime? dateShown = null;

                var extDataFromView = GetAllOrderExternalData(order);
                if (extDataFromView.Any())
                {
                    orderDto.AllExternalData = extDataFromView;
                    dateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "DATE_SHOWN");
                }

                orderDto.DateShown = dateShown ?? AddOrderDateTime(order, "DATE_SHOWN");
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
        

        /// <summary>
        /// Same first-shown pattern for PresenterDateShown, with the resolved value also written
        /// back into AllExternalData. A later read from that dictionary, such as the last step of
        /// SetDataFromKitchenExternalData, then returns the same time.
        /// </summary>
        public void SetPresenterDateShown(IKitchenOrder order, KvsOrderDto orderDto)
        {
            try
            {
                if (orderDto.AllExternalData.Any())
                {
                    orderDto.PresenterDateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                        "PresenterDateShown");
                    if (orderDto.PresenterDateShown != null)
                        return;
                }

                DateTime? presenterDateShown = null;

                if (orderDto.AllExternalData.Any())
                {
                    presenterDateShown =  GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "PresenterDateShown");
                }

                if (presenterDateShown == null)
                {
                    // Reads the store live, because the cached dictionary had no usable value.
                    // Only when the store has none either is now written.
                    if (GetKitchenOrderDateTimeValue(order, "PresenterDateShown") != null)
                    {
                        orderDto.PresenterDateShown = GetKitchenOrderDateTimeValue(order, "PresenterDateShown");
                    }
                    else
                    {
                        orderDto.PresenterDateShown = AddOrderDateTime(order, "PresenterDateShown");
                    }

                    // Value is safe here because both branches above assign a non-null date. "O"
                    // keeps the cached text in the same format AddOrderDateTime stores.
                    orderDto.AllExternalData["PresenterDateShown"] = orderDto.PresenterDateShown.Value.ToString("O");
                }
                else
                {
                    orderDto.PresenterDateShown = presenterDateShown;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Runs only when drive-thru parking is enabled and there are orders. For each DTO it
        /// clears a stored ParkingTime and resets a pink background.
        /// </summary>
        public void RemoveParkingIfNeed(List<KvsOrderDto> orders, ISettingsFrontKvs settingsKvs)
        {
            if (settingsKvs == null || settingsKvs.DriveThru?.ParkingEnable != true)
                return;

            if (orders == null || !orders.Any())
                return;

            // Iterates over a copy, so the caller's list itself is not enumerated while DTOs are
            // being changed.
            var copyOfOrders = new List<KvsOrderDto>();
            copyOfOrders.AddRange(orders);
            
            foreach (var orderDto in copyOfOrders)
            {
                try
                {
                    if (orderDto.ParkingTime != null)
                    {
                        var order = PluginContext.Operations.TryGetKitchenOrderById(orderDto.Id);
                        if (order == null)
                        {
                            // If the order can't be found, continue also skips the pink-background
                            // reset below for this DTO.
                            continue;
                        }

                        DeleteKitchenOrderExternalData(order, "ParkingTime");
                        orderDto.ParkingTime = null;
                    }

                    if (orderDto.OrderBackgroundColor == BackgroundColors.PinkColor)
                    {
                        orderDto.OrderBackgroundColor = null;
                    }
                }
                catch (EntityNotFoundException e)
                {
                    logger.Error($"Not found order {orderDto.Id}\r\n{e}");
                }
            }
        }

        /// <summary>
        /// Fills one DTO from its preloaded AllExternalData in a fixed order: cash number, status,
        /// bill and create dates, drive-thru fields, skip-car, SkipForward and presenter date.
        /// order and AllExternalData must be non-null, and only orderDto itself is checked.
        /// </summary>
        public void SetDataFromKitchenExternalData(KvsOrderDto orderDto, IKitchenOrder order, ISettingsFrontKvs settingsKvs)
        {
            if (orderDto == null)
                return;

            if (string.IsNullOrWhiteSpace(orderDto.OrderCashNumber) &&
                orderDto.AllExternalData.ContainsKey("ORDER_CASH_NUMBER") &&
                !string.IsNullOrWhiteSpace(orderDto.AllExternalData["ORDER_CASH_NUMBER"]))
            {
                orderDto.OrderCashNumber = orderDto.AllExternalData["ORDER_CASH_NUMBER"];
            }

            // Status is mapped unless RoutingData is present with both paid and deleted true. A
            // null RoutingData makes both comparisons true, so the status is mapped.
            if (orderDto.RoutingData?.paid != true
                || orderDto.RoutingData?.deleted != true)
            {
                SetOrderStatus(orderDto);
            }

            if (!orderDto.BillDate.HasValue && orderDto.AllExternalData.ContainsKey("TotalTimeStamp"))
            {
                var billDate =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "TotalTimeStamp");
                if (billDate.HasValue)
                {
                    orderDto.BillDate = billDate.Value;
                }
            }

            // DateTime.MinValue marks an unset CreateDate, and only then is CreateTime used.
            if (orderDto.CreateDate == DateTime.MinValue && orderDto.AllExternalData.ContainsKey("CreateTime"))
            {
                var createDate =
                    GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "CreateTime");
                if (createDate.HasValue)
                {
                    orderDto.CreateDate = createDate.Value;
                }
            }
            
            SetDataForDriveThru(orderDto, order, settingsKvs);

            var noItems = order.Items == null || !order.Items.Any();
            // Skip-car is checked only for orders with no items and is never reset from true to
            // false here.
            if (noItems && !orderDto.IsSkipCar)
            {
                orderDto.IsSkipCar = IsSkipCarOrder(order.Id, orderDto.AllExternalData);
            }

            if (orderDto.AllExternalData.ContainsKey("SkipForward"))
            {
                // The dictionary only decides whether the key exists. The value itself is read
                // live through the service, so a value newer than the cached one is used.
                orderDto.SkipForward = GetKitchenOrderBoolValue(order, "SkipForward");
            }
            else
            {
                orderDto.SkipForward = null;
            }

            // Overwrites any earlier PresenterDateShown with the cached value, becoming null if
            // the key is absent or unparseable.
            orderDto.PresenterDateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                "PresenterDateShown");
        }

        /// <summary>
        /// Maps a raw status to a display label. null gives the default label. Blank text, or text
        /// that does not start with a character in the regex range A-z, is returned unchanged.
        /// Otherwise "Closed" and "Deleted" get their own labels and anything else gets the
        /// default, so "Open" becomes the same label as null.
        /// </summary>
        private string GetOrderStatusMapToDto(string orderStatus, Guid orderId)
        {
            logger.Info($"OrderStatus is \"{orderStatus}\" for \"{orderId}\"");

            if (orderStatus == null)
                return "Итого";

            if (String.IsNullOrWhiteSpace(orderStatus) ||
                System.Text.RegularExpressions.Regex.Match(orderStatus, "^[A-z]*").Length == 0)
            {
                return orderStatus;
            }

            return orderStatus switch
            {
                "Closed" => "Оплачен",
                "Deleted" => "Отменен",
                _ => "Итого"
            };
        }

        /// <summary>
        /// Missing, blank or non-boolean "IsSkipCarKey" all count as false.
        /// </summary>
        public bool IsSkipCarOrder(Guid orderId, Dictionary<string, string> allExternalData)
        {
            if (!allExternalData.ContainsKey("IsSkipCarKey"))
                return false;

            if (!string.IsNullOrWhiteSpace(allExternalData["IsSkipCarKey"]) &&
                bool.TryParse(allExternalData["IsSkipCarKey"], out var value))
            {
                return value;
            }

            return false;
        }

        /// <summary>
        /// Needs both counters present and integer. For example, PrintedItemsCount="5" and
        /// DeletedPrintedItemsCount="2" give NotDeletedCount=5 and DeletedCount=2. If either is
        /// missing, blank or non-numeric, the result is null.
        /// </summary>
        public KitchenOrderUpdaterPositionsData GetKitchenOrderUpdaterPositionsData(Guid orderId, Dictionary<string, string> allExternalData)
        {
            if (!allExternalData.ContainsKey("PrintedItemsCount"))
            {
                logger.Info($"For order {orderId} \"PrintedItemsCount\" not found");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(allExternalData["PrintedItemsCount"]) &&
                int.TryParse(allExternalData["PrintedItemsCount"], out var printedItemsCount))
            {
                if (!allExternalData.ContainsKey("DeletedPrintedItemsCount"))
                {
                    logger.Info($"For order {orderId} \"DeletedPrintedItemsCount\" not found");
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(allExternalData["DeletedPrintedItemsCount"]) &&
                    int.TryParse(allExternalData["DeletedPrintedItemsCount"], out var deletedPrintedItemsCount))
                {
                    return new KitchenOrderUpdaterPositionsData
                    {
                        DeletedCount = deletedPrintedItemsCount,
                        NotDeletedCount = printedItemsCount
                    };
                }
            }

            return null;
        }
        
        /// <summary>
        /// Leaves OrderStatus untouched when "ORDER_STATUS" is absent, so a status set elsewhere
        /// survives.
        /// </summary>
        public void SetOrderStatus(KvsOrderDto orderDto)
        {
            if (orderDto.AllExternalData.ContainsKey("ORDER_STATUS"))
            {
                orderDto.OrderStatus = GetOrderStatusMapToDto(orderDto.AllExternalData["ORDER_STATUS"], orderDto.Id);
            }
        }
        #endregion
    }
}
