/*
 * Decides whether a drive-thru order is coloured green by comparing when it was paid or saved with
 * the other orders' times, then writes the order to storage.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Helpers
{
    public static class OrdersBackgroundColorHelper
    {
        /// <summary>
        /// Раскраска оплаченных и сохранённых заказов
        /// </summary>
        /// <param name="o">Заказ</param>
        /// <param name="savedOrders">Список сохранённых заказов</param>
        /// <param name="otherOrders">Список остальных заказов</param>
        /// <param name="settingsKvs">Настройки</param>
        /// <param name="storageService">Хранилище заказов</param>
        /// <returns>Раскрасил ли заказ в зелёный</returns>
        public static bool SetBackgroundColors(
            KvsOrderDto o,
            List<KvsOrderDto> savedOrders,
            List<KvsOrderDto> otherOrders,
            ISettingsFrontKvs settingsKvs,
            IStorageService storageService,
            string sauceMask)
        {
            var isPaidOrder = false;

            // Orders whose routing data is marked deleted return false at once and are not written
            // to storage.
            if (o.RoutingData != null && o.RoutingData.deleted)
            {
                return isPaidOrder;
            }

            // Only orders without a group, not already green or yellow and not skipped cars are
            // considered for colouring.
            if (!o.GroupId.HasValue && 
                o.OrderBackgroundColor != BackgroundColors.GreenColor && 
                o.OrderBackgroundColor != BackgroundColors.YellowColor && 
                !o.IsSkipCar)
            {
                // When paid-in-front is enabled and the order has a payment time, the
                // stored-in-front branch is never tried, even if the paid test fails.
                if (settingsKvs.DriveThru.PaidInFrontEnable && o.PaymentTime.HasValue)
                {
                    // Green only if no saved order was saved before both this payment and this
                    // save, and no other order was created before both this payment and this
                    // creation. A null time makes a lifted comparison false, so it never blocks.
                    // Example: paid 10:05 and created 10:00, with another order created 9:58,
                    // means no green.
                    if (!savedOrders.Any(a => a.SaveTime < o.PaymentTime && a.SaveTime < o.SaveTime) &&
                        !otherOrders.Any(a => a.CreateDate < o.PaymentTime && a.CreateDate < o.CreateDate))
                    {
                        o.OrderBackgroundColor = BackgroundColors.GreenColor;
                        isPaidOrder = true;
                    }
                }
                else if (settingsKvs.DriveThru.StoredInFrontEnable)
                {
                    if(o.SaveTime.HasValue)
                    {
                        // Green when some unsaved other order was created before both this order's
                        // save and its creation; for example saved 10:05, created 10:00, with an
                        // unsaved order created 9:58.
                        if (otherOrders.Any(a => a.CreateDate < o.SaveTime && a.CreateDate < o.CreateDate && a.SaveTime == null))
                        {
                            o.OrderBackgroundColor = BackgroundColors.GreenColor;
                            isPaidOrder = true;
                        }
                    }
                }
            }
            // Skipped cars lose any colour and are stored with it cleared; other orders are stored
            // as they are. A null storage service skips
            // the write.
            if (!o.IsSkipCar)
            {
                storageService?.UpdateOrderInfo(o, sauceMask);
            }
            else
            {
                o.OrderBackgroundColor = string.Empty;
                storageService?.UpdateOrderInfo(o, sauceMask, null, isClearBackgroundColor: true);
            }

            // True only when this call turned the order green; an order that was already green
            // returns false.
            return isPaidOrder;
        }
    }
}
