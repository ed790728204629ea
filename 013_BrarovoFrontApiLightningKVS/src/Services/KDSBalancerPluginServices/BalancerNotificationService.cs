/*
 * Listens to the balancer plugin's external notifications, caches the routing data each one
 * carries per kitchen order, and re-raises each one as an Updated KitchenOrderChanged event for
 * the live order. The constructor subscribes at once. Each notification string is deserialized and
 * checked against the current order. The data is then either stored with the order's revision or,
 * when the order is gone, removed both from the owner instance and from the cache.
 * GetKithenOrderData reads that cache for other services, RemoveKitchenOrderData drops entries,
 * and Dispose ends the subscription before clearing the cache.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Disposables;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices
{
    public class BalancerNotificationService : IBalancerNotificationService
    {
        /// <summary>
        /// Holds the external notification subscription so Dispose can end it.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Latest routing data per kitchen order id; it is written from the notification callback
        /// and read by callers of GetKithenOrderData, hence the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, KitchenOrderData> kitchenOrderData = new ConcurrentDictionary<Guid, KitchenOrderData>();
        private readonly ILog logger;
        private readonly IEventViewerHelper eventViewerHelper;
        private readonly IRemoverOrderInstance ownerInstance;
        public event EventHandler<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged;

        public BalancerNotificationService(IRemoverOrderInstance removerInstance, IEventViewerHelper eventViewerHelper, ILog logger)
        {
            this.logger = logger;
            this.eventViewerHelper = eventViewerHelper;
            ownerInstance = removerInstance;
            // Subscribing in the constructor means a notification can arrive before any
            // KitchenOrderChanged handler is attached, and then the event is raised to no one.
            Init();
        }

        private void Init()
        {
            try
            {
                subscriptions.Add(PluginContext.Operations
                    .GetExternalNotificationSubscription("Brarovo.Front.Api.KDSBalancePlugin.Data")
                    .Subscribe(BalancerNotification));
            }
            catch (Exception e)
            {
                // A failed subscription is logged and swallowed, so the service is still
                // constructed but receives no balancer data; the event viewer helper may be null,
                // the logger may not.
                logger.Error($"[{nameof(Init)}] PluginContext.Operations.GetExternalNotificationSubscription(Brarovo.Front.Api.KDSBalancePlugin.Data)" +
                             $".Subscribe({nameof(BalancerNotification)}) returns error\r\n{e}");
                eventViewerHelper?.WriteError("Ошибка подписки на событие Brarovo.Front.Api.KDSBalancePlugin.Data " + e.Message);
            }
        }

        private void BalancerNotification(string obj)
        {
            try
            {
                // The stopwatch exists only with trace logging on; otherwise sw stays null and the
                // timing log prints an empty value.
                Stopwatch sw = null;
                if (logger.IsTraceEnabled)
                {
                    sw = Stopwatch.StartNew();
                }

                logger.Info($"[BalancerNotification] Get balancer notification: {obj}");

                KitchenOrderData data = SerializeHelper.Deserialize<KitchenOrderData>(obj);

                try
                {
                    IKitchenOrder order = PluginContext.Operations.TryGetKitchenOrderById(data.kitchenOrderId);
                    if (order == null)
                    {
                        // A missing order is deleted from the owner instance and its cached data
                        // dropped, and no event is raised.
                        logger.Info($"[{nameof(BalancerNotification)}] Order {data.kitchenOrderId} is null, try send remove");
                        ownerInstance.DeleteOrderById(data.kitchenOrderId);
                        RemoveKitchenOrderData(data.kitchenOrderId);
                        return;
                    }
                    // The cached entry is stamped with the revision of the order object that the
                    // event below carries, not the revision the notification held.
                    data.revision = order.Revision;
                    // Either branch leaves this notification's data as the only entry for the id,
                    // replacing any earlier one.
                    if (kitchenOrderData.ContainsKey(data.kitchenOrderId))
                    {
                        kitchenOrderData[data.kitchenOrderId] = data;
                    }
                    else
                    {
                        kitchenOrderData.TryAdd(data.kitchenOrderId, data);
                    }

                    logger.Trace($"[{nameof(BalancerNotification)}] Send kitchenOrderChanged event for order with" +
                                    $" id = \"{order?.Id}\", number = \"{order?.Number}\"");

                    var eventArgs = new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Updated);

                    KitchenOrderChanged?.Invoke(this, eventArgs);

                    sw?.Stop();
                    logger.Trace($"[{nameof(BalancerNotification)}] execution took {sw?.ElapsedMilliseconds}.");
                }
                catch (EntityNotFoundException e)
                {
                    // An EntityNotFoundException from the lookup or from an event handler drops
                    // the cached data but does not ask the owner instance to delete the order.
                    logger.Error($"{e}");
                    RemoveKitchenOrderData(data.kitchenOrderId);
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a string that cannot be deserialized, is logged so
                // the exception does not escape into the subscription.
                logger.Error($"{e}");
            }
        }

        public KitchenOrderData GetKithenOrderData(Guid orderId)
        {
            // Returns null when nothing is cached for the id, including after its entry was
            // removed.
            if (!kitchenOrderData.TryGetValue(orderId, out var data))
            {
                return null;
            }
            return data;
        }

        public void RemoveKitchenOrderData(Guid orderId)
        {
            logger.Info($"Start remove KitchenOrderData for order = {orderId}");
            // Removing an id that is not cached does nothing apart from the two log lines.
            if (kitchenOrderData.ContainsKey(orderId))
            {
                kitchenOrderData.TryRemove(orderId, out var _);
            }

            logger.Info($"End remove KitchenOrderData for order = {orderId}");
        }

        public void Dispose()
        {
            // Ending the subscription before clearing keeps new notifications from refilling the
            // cache afterwards.
            subscriptions?.Dispose();
            kitchenOrderData.Clear();
        }
    }
}
