/*
 * Decides whether a kitchen order is painted green ahead of earlier orders, then hands the order
 * to the storage service. The green rules apply only to orders that have no group, are not already
 * green or yellow, and are not skip-car. The prepaid rule, when enabled and the order has a
 * payment time, takes precedence over the saved-order rule. Skip-car orders have their color
 * cleared instead. The result reports whether the color was set or cleared.
 */
#define DEBUG

using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using NLog;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder.References;
using Brarovo.Front.Api.LightningKVS.EventsHandlers;
using Brarovo.Front.Api.LightningKVS.Plugin;
using Brarovo.LoadingStatus.Common;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    /// <summary>
    /// Хэлпер по определению цветов фона для кухонных заказов.
    /// </summary>
    public class OrdersBackgroundColorHelper : IOrdersBackgroundColorHelper
    {
        /// <summary>
        /// Настройки для доставки.
        /// </summary>
        private readonly ISettingsFrontKvs settingsKvs;
        private readonly IStorageService storageService;

        public OrdersBackgroundColorHelper(
            ISettingsFrontKvs settingsKvs,
            IStorageService storageService)
        {
            this.settingsKvs = settingsKvs;
            this.storageService = storageService;
        }

        /// <summary>
        /// Устанавливает цвета фонов согласно правилу.
        /// Возвращает признак что был изменен цвет для этого заказа.
        /// </summary>
        public bool SetBackgroundColors(KvsOrderDto o, List<KvsOrderDto> savedOrders, List<KvsOrderDto> otherOrders)
        {
            bool orderChanged = false;

            // Deleted orders leave without touching the color or storage, so they always report no
            // change.
            if (o.RoutingData is { deleted: true })
                return orderChanged;
            
            //правило для оставленных заказов
            if (o.GroupId == null && o.OrderBackgroundColor != BackgroundColors.GreenColor && o.OrderBackgroundColor != BackgroundColors.YellowColor && !o.IsSkipCar)
            {
                //Правило для оставленных через предоплату заказов
                if (settingsKvs.DriveThru.PaidInFrontEnable && o.PaymentTime != null)
                {
                    // For example, with this order paid at 10:05 and saved at 10:06, a saved order
                    // from 10:00 satisfies the first test. Green is then given only if no other
                    // order was created before both this order's payment and its creation.
                    if (savedOrders.Any(a => a.SaveTime < o.PaymentTime && a.SaveTime < o.SaveTime) &&
                        !otherOrders.Any(a => a.CreateDate < o.PaymentTime && a.CreateDate < o.CreateDate))
                    {
                        o.OrderBackgroundColor = BackgroundColors.GreenColor;
                        orderChanged = true;
                    }
                }
                //Правило для заказов через сохраненные
                else if (settingsKvs.DriveThru.StoredInFrontEnable)
                {
                    // Reached only when the prepaid rule is off or the order has no payment time.
                    // A saved order turns green when some unsaved other order was created before
                    // both its save time and its own creation.
                    if (o.SaveTime != null &&
                        otherOrders.Any(a => a.CreateDate < o.SaveTime && a.CreateDate < o.CreateDate && a.SaveTime == null))
                    {
                        o.OrderBackgroundColor = BackgroundColors.GreenColor;
                        orderChanged = true;
                    }
                }
            }

            if (o.IsSkipCar == false)
            {
                // Non-skip orders are stored with the skip flag false, whether or not the color
                // changed; a null storage service skips storing.
                storageService?.UpdateOrderInfo(o, null, false);
            }
            else
            {
                // Clearing counts as a change only if a color was present; null or empty already
                // means no change.
                if (!string.IsNullOrEmpty(o.OrderBackgroundColor))
                    orderChanged = true;
                o.OrderBackgroundColor = string.Empty;
                storageService?.UpdateOrderInfo(o, null, true);
            }

            return orderChanged;
        }
    }
}
