/*
 * Reads and writes time stamps and routing data kept as string key/value external data on kitchen
 * orders, and uses them to fill mini-orb order DTOs and to decide when an order should leave the
 * display. Most reads use a dictionary fetched once by GetAllExternalData and carried on the DTO's
 * AllExternalData, so callers pass that snapshot instead of querying per key. Writes go back
 * through the operation service: SetMiniOrbBumpData records the bump time and SetDateShown records
 * when an order was first shown. Both NeedDelete methods check balancer data for a clear flag
 * first, then compare the stored bump time against the configured display duration.
 */
#region using
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using Brarovo.Front.Api.Data.Common;
#endregion

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services
{
    public partial class MiniOrbExternalDataService : IMiniOrbExternalDataService
    {
        readonly ILog logger;
        readonly IOperationService operationService;
        /// <summary>
        /// Supplies OrderDisplayDurationAfterResetInSeconds, the limit both NeedDelete methods
        /// compare against.
        /// </summary>
        readonly ISettingsFrontMiniOrb settingsMiniOrb;
        readonly IBalancerNotificationService balancerNotificationService;

        public MiniOrbExternalDataService(ILog logger, IOperationService operationService, ISettingsFrontMiniOrb settingsMiniOrb, IBalancerNotificationService balancerNotificationService)
        {
            this.logger = logger;
            this.operationService = operationService;
            this.settingsMiniOrb = settingsMiniOrb;
            this.balancerNotificationService = balancerNotificationService;
        }

        /// <summary>
        /// Copies the service result into a new dictionary and logs each pair; a null result from
        /// the service becomes an empty dictionary, so callers never get null.
        /// </summary>
        public Dictionary<string, string> GetAllExternalData(IKitchenOrder order)
        {
            var rawAllExternatData = operationService.GetKitchenOrderAllExternalData(order, false);
            var allExternalData = rawAllExternatData?.ToDictionary(x => x.Key, x => x.Value);

            foreach (var externalData in allExternalData ?? new Dictionary<string, string>())
            {
                logger.Info($"Get external data for order {order.Id} key = {externalData.Key} value = {externalData.Value}");
            }

            return allExternalData?.Any() == true ? allExternalData : new Dictionary<string, string>();
        }

        /// <summary>
        /// Stores the current local time in round-trip "O" format and returns that same value, so
        /// the caller can use it without reading it back.
        /// </summary>
        private DateTime AddOrderDateTime(IKitchenOrder order, string key)
        {
            var newTime = DateTime.Now;
            logger.Info($"For order id = \"{order.Id}\" {key} is empty, try add value \"{newTime}\"");
            operationService.AddOrUpdateKitchenOrderExternalData(order, key, new ExternalDataItem(newTime.ToString("O"), true));
            return newTime;
        }

        /// <summary>
        /// Unlike the public overload, this asks the service for a single key instead of reading a
        /// snapshot, so it sees values written since the snapshot was taken; blank or unparsable
        /// values give null.
        /// </summary>
        private DateTime? GetKitchenOrderDateTimeValue(IKitchenOrder order, string key)
        {
            var externalValue = operationService.TryGetKitchenOrderExternalDataByKey(order, key);
            if (!string.IsNullOrWhiteSpace(externalValue)
                && DateTime.TryParse(externalValue, out var result))
            {
                return result;
            }

            logger.Info($"\"{key}\" = \"{externalValue}\"");
            return null;
        }

        /// <summary>
        /// allExternalData must not be null. A missing key, a blank value or text DateTime.TryParse
        /// rejects all give null, and each case is logged.
        /// </summary>
        public DateTime? GetKitchenOrderDateTimeValue(Guid orderId, Dictionary<string, string> allExternalData, string key)
        {
            if (!allExternalData.ContainsKey(key))
            {
                logger.Info($"For order {orderId} \"{key}\" not found");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(allExternalData[key])
                && DateTime.TryParse(allExternalData[key], out var result))
            {
                return result;
            }

            logger.Info($"For order {orderId} \"{key}\" = \"{allExternalData[key]}\"");
            return null;
        }

        /// <summary>
        /// MINIORB_TIME is written on every call, but MiniOrbDateTimeBump only when no parseable
        /// value is stored yet. A repeat bump therefore keeps the first bump time and does not
        /// restart the countdown the NeedDelete methods measure.
        /// </summary>
        public void SetMiniOrbBumpData(IKitchenOrder order, int seconds)
        {
            logger.Info($"SetMiniOrbBumpData: kitchen order number = {order.Id}");

            IDictionary<string, ExternalDataItem> dictionaryForUpdate = new Dictionary<string, ExternalDataItem>
            {
                { "MINIORB_TIME", new ExternalDataItem(seconds.ToString(), true) }
            };

            if (GetKitchenOrderDateTimeValue(order, "MiniOrbDateTimeBump") == null)
            {
                dictionaryForUpdate.Add("MiniOrbDateTimeBump", new ExternalDataItem(DateTime.Now.ToString("O"), true));
            }

            if (dictionaryForUpdate is null || !dictionaryForUpdate.Any())
            {
                return;
            }

            logger.Info($"Try to add or update: '{JsonConvert.SerializeObject(dictionaryForUpdate, Formatting.Indented)}'.");
            // Both keys go out in one call; null is passed for the item-level data.
            operationService.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(order, dictionaryForUpdate, null);
            logger.Info("Success added or updated keys.");
        }

        /// <summary>
        /// Data found through the balancer notification takes priority over the snapshot. Otherwise
        /// a missing key or blank value gives null, and only a non-blank value is deserialized into
        /// T.
        /// </summary>
        public T GetKitchenOrderDataSerialized<T>(Guid orderId, Dictionary<string, string> allExternalData, string constant) where T : KitchenOrderExternalDataInfoBase, new()
        {
            var kdsBalancerSettings = GetKitchenOrderDataFromBalancerNotification<T>(orderId);

            if (kdsBalancerSettings != null)
            {
                return kdsBalancerSettings;
            }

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
        /// Errors are logged and swallowed, so MiniOrbDateShown may stay unset when this throws.
        /// </summary>
        public void SetDateShown(IKitchenOrder order, MiniOrbOrderDto orderDto)
        {
            try
            {
                // The DTO's existing snapshot is tried first; a stored date ends the method
                // without any service call.
                if (orderDto.AllExternalData.Any())
                {
                    orderDto.MiniOrbDateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "MINIORB_DATE_SHOWN");
                    if (orderDto.MiniOrbDateShown != null)
                        return;
                }

                DateTime? _dateShown = null;
                // The snapshot is refetched and replaces the DTO's copy only when it is non-empty,
                // so later readers of the DTO see current data.
                var allExternalData = GetAllExternalData(order);
                if (allExternalData.Any())
                {
                    orderDto.AllExternalData = allExternalData;
                    _dateShown = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "MINIORB_DATE_SHOWN");
                }

                // When no date was found, the current time is written as MINIORB_DATE_SHOWN, so
                // the next call finds it and the shown time stays fixed.
                orderDto.MiniOrbDateShown = _dateShown ?? AddOrderDateTime(order, "MINIORB_DATE_SHOWN");
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public bool NeedDeleteOrderByDto(MiniOrbOrderDto oldOrderDto, IKitchenOrder order)
        {
            try
            {
                // Routing data already on the DTO is used first; the serialized balancer entry is
                // consulted only when that value is null.
                var isCleared = oldOrderDto.RoutingData?.clear ?? GetKitchenOrderDataSerialized<KitchenOrderData>(oldOrderDto.Id, oldOrderDto.AllExternalData, "Brarovo.Front.Api.KDSBalancePlugin.Data")?.clear;
                if (isCleared == true)
                {
                    logger.Info($"[ExternalDataHelper.NeedDeleteOrder] order \"{order.Id}\" is cleared by routing.");
                    return true;
                }

                // The date is read from the old DTO's snapshot, not freshly from the service; an
                // order never bumped is kept.
                var bumpTime = GetKitchenOrderDateTimeValue(order.Id, oldOrderDto.AllExternalData, "MiniOrbDateTimeBump");
                if (bumpTime == null)
                {
                    return false;
                }

                var checkDate = DateTime.Now;
                // The full date and time are compared. For example, a bump at 23:59:50 checked
                // at 00:00:10 the next day gives 20 seconds.
                var totalSeconds = (checkDate - bumpTime.Value).TotalSeconds;

                // Math.Round rounds halves to even. With a 30-second limit, 29.6 seconds rounds to
                // 30 and the order is deleted, while 30.5 also rounds to 30.
                if ((int)Math.Round(totalSeconds) >= settingsMiniOrb.FrontOrbSettings.OrderDisplayDurationAfterResetInSeconds)
                {
                    logger.Info($"[ExternalDataHelper.NeedDeleteOrder] order \"{order.Id}\" should be deleted.");
                    return true;
                }

                logger.Info($"[ExternalDataHelper.NeedDeleteOrder] order \"{order.Id}\" should NOT be deleted.");
                // The bump time is copied to the DTO only for orders that stay, so the caller can
                // show or reuse it.
                oldOrderDto.MiniOrbBumpTime = bumpTime.Value;
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            // Any error ends here with false, so a failing order stays on the display.
            return false;
        }

        /// <summary>
        /// Same checks as NeedDeleteOrderByDto, but the clear flag comes only from the balancer
        /// entry in the given snapshot, and nothing is written back to a DTO.
        /// </summary>
        public bool NeedDeleteOrderByIKitchenOrder(IKitchenOrder order, Dictionary<string, string> allExternalData)
        {
            try
            {
                var balancerData = GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, allExternalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");

                if (balancerData?.clear == true)
                {
                    logger.Info($"[ExternalDataHelper.NeedDeleteOrder] order \"{order.Id}\" is cleared by routing.");
                    return true;
                }

                var bumpTime = GetKitchenOrderDateTimeValue(order.Id, allExternalData, "MiniOrbDateTimeBump");
                if (bumpTime == null)
                {
                    return false;
                }

                var checkDate = DateTime.Now;
                var totalSeconds = (checkDate - bumpTime.Value).TotalSeconds;
                // Rounded the same way as in NeedDeleteOrderByDto; the unrounded value is what
                // gets logged.
                var totalSecondsRounded = (int)Math.Round(totalSeconds);
                logger.Info($"[ExternalDataHelper.NeedDeleteOrderByIKitchenOrder] for order {order.Id} current date: {checkDate} show time in seconds after bump {totalSeconds}");

                if (totalSecondsRounded >= settingsMiniOrb.FrontOrbSettings.OrderDisplayDurationAfterResetInSeconds)
                {
                    logger.Info($"[ExternalDataHelper.NeedDeleteOrderByIKitchenOrder] order \"{order.Id}\" should be deleted.");
                    return true;
                }

                logger.Info($"[ExternalDataHelper.NeedDeleteOrder] order \"{order.Id}\" should NOT be deleted.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Fills only fields that are still empty, from the DTO's own snapshot. A missing key or
        /// unparsable value leaves the field unchanged.
        /// </summary>
        public void SetDataFromKitchenExternalData(MiniOrbOrderDto orderDto, IKitchenOrder order)
        {
            if (orderDto == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(orderDto.OrderCashNumber) &&
                orderDto.AllExternalData.ContainsKey("ORDER_CASH_NUMBER") &&
                !string.IsNullOrWhiteSpace(orderDto.AllExternalData["ORDER_CASH_NUMBER"]))
            {
                orderDto.OrderCashNumber = orderDto.AllExternalData["ORDER_CASH_NUMBER"];
            }

            // BillDate is null when unset, so only that case is filled from TotalTimeStamp.
            if (orderDto.BillDate == null &&
                orderDto.AllExternalData.ContainsKey("TotalTimeStamp"))
            {
                var result = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "TotalTimeStamp");
                if (result != null)
                {
                    orderDto.BillDate = result.Value;
                }
            }

            // CreateDate uses DateTime.MinValue, the default, as its unset marker; any other value
            // is kept even if CreateTime differs.
            if (orderDto.CreateDate == DateTime.MinValue &&
                orderDto.AllExternalData.ContainsKey("CreateTime"))
            {
                var result = GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "CreateTime");
                if (result != null)
                {
                    orderDto.CreateDate = result.Value;
                }
            }
        }
    }
}
