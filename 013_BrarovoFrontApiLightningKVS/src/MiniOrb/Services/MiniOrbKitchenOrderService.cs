/*
 * Turns kitchen order change notifications into updates or removals in the owning MiniOrb
 * instance. Activated subscribes to the notification service. Each event is queued by order id
 * under a lock, and an AutoResetEvent is signalled. A single background task, started in the
 * constructor, wakes on the signal and drains the queue oldest-first. It removes orders for
 * Removed events and otherwise maps and filters them in UpdateOrder. The last DTO pushed for each
 * order is cached to spot paid or deleted orders. Dispose unsubscribes, cancels and signals so the
 * worker can end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services;
public class MiniOrbKitchenOrderService : IMiniOrbKitchenOrderService, IDisposable
{
    private readonly Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger;
    private readonly INotificationService notificationService;
    private readonly IMiniOrbKitchenMapperService kitchenMapper;

    private readonly IMiniOrbExternalDataService externalDataHelper;
    /// <summary>
    /// Guards Activated so the notification subscription is added only once.
    /// </summary>
    private bool isActivated;

    private readonly CancellationToken cancellationToken;
    private readonly CancellationTokenSource cancellationSource;
    private bool isOrderUpdaterWorkerStarted;
    private Task ordersWorker;

    private readonly IMiniOrbInstanceService ownerInstance;
    private readonly ISettingsFrontMiniOrb settingsMiniOrb;
    private readonly CompositeDisposable subscriptions = new CompositeDisposable();
    /// <summary>
    /// Last DTO pushed to the owner per order id. UpdateOrder reads it to find orders already
    /// marked paid or deleted.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MiniOrbOrderDto> ordersDtoDictionary = new ConcurrentDictionary<Guid, MiniOrbOrderDto>();

    /// <summary>
    /// Pending events keyed by order id, kept in insertion order; each value is an
    /// EntityChangedEventArgs for that order.
    /// </summary>
    private readonly OrderedDictionary ordersQueue = new OrderedDictionary();
    /// <summary>
    /// OrderedDictionary is not thread-safe, so every read and write of ordersQueue happens under
    /// this lock.
    /// </summary>
    private readonly object ordersQueueLock = new object();
    /// <summary>
    /// Several Set calls before the worker waits collapse into one wake-up. That is enough because
    /// the worker drains the whole queue each time it wakes.
    /// </summary>
    private readonly AutoResetEvent ordersQueueSignal = new AutoResetEvent(false);


    /// <summary>
    /// The constructor.
    /// </summary>
    public MiniOrbKitchenOrderService(ISettingsFrontMiniOrb settingsMiniOrb, Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger, INotificationService notificationService, IMiniOrbKitchenMapperService kitchenMapper,
        IMiniOrbInstanceService ownerInstance, IMiniOrbExternalDataService externalDataHelper)
    {
        this.settingsMiniOrb = settingsMiniOrb;
        this.logger = logger;
        this.notificationService = notificationService;
        this.kitchenMapper = kitchenMapper;
        cancellationSource = new CancellationTokenSource();
        cancellationToken = cancellationSource.Token;
        this.ownerInstance = ownerInstance;
        this.externalDataHelper = externalDataHelper;
        // The worker starts here, before Activated is called; until events arrive it just blocks
        // on the signal.
        StartWorkingWithOrders();
    }

    public void Activated()
    {
        if (isActivated)
            return;

        subscriptions.Add(notificationService.KitchenOrderChanged.Subscribe(Update));
        isActivated = true;
    }

    public void Update(object o, EntityChangedEventArgs<IKitchenOrder> e)
    {
        logger.Trace($"[KitchenOrderService.Update] Get KitchenOrderChanged from balancer for order id = \"{e?.Entity?.Id}\", number = \"{e?.Entity?.Number}\"");

        // The private overload catches and logs every failure, including a null argument, so
        // nothing propagates back into the notification stream.
        Update(e);
    }

    private void Update(EntityChangedEventArgs<IKitchenOrder> obj)
    {
        try
        {
            if (obj.Entity == null)
            {
                logger.Error("[KitchenOrderService.Update] KitchenOrder is null. Nothing to update. ");
                return;
            }

            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Info($"[KitchenOrderService.Update] KitchenOrderChanged id = \"{obj.Entity.Id}\", number = \"{obj.Entity.Number}\", event = \"{obj.EventType}\"");
            lock (ordersQueueLock)
            {
                // Assigning an existing key replaces the pending event but keeps its original
                // position. For example, a change followed by a removal of the same order before
                // the worker runs leaves only the removal, still at the change's place in line.
                ordersQueue[obj.Entity.Id] = obj;
            }

            // Signalled outside the lock; the worker takes the lock itself before reading the
            // queue.
            ordersQueueSignal.Set();

            sw?.Stop();
            logger.Trace($"[KitchenOrderService.Update] execution took {sw?.ElapsedMilliseconds}.");
        }
        catch (Exception e)
        {
            logger.Error($"{e}");
        }
    }

    private void StartWorkingWithOrders()
    {
        if (isOrderUpdaterWorkerStarted)
            return;

        isOrderUpdaterWorkerStarted = true;
        // Only the constructor calls this method. If the token were already cancelled, StartNew
        // would not run the worker.
        ordersWorker = Task.Factory.StartNew(OrdersWorker, cancellationToken);
    }

    private void OrdersWorker()
    {
        // Cancellation is checked only between wake-ups, so a drain in progress finishes first.
        // Dispose sets the signal so a blocked WaitOne returns and this check runs.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                ordersQueueSignal.WaitOne();
                while (true)
                {
                    try
                    {
                        Stopwatch sw = null;
                        if (logger.IsTraceEnabled)
                        {
                            sw = Stopwatch.StartNew();
                        }

                        EntityChangedEventArgs<IKitchenOrder> entityChangedEventArgs;
                        // The lock is held only to take and remove the oldest entry. Slow mapping
                        // and owner calls run outside it, so Update can keep queuing meanwhile.
                        lock (ordersQueueLock)
                        {
                            if (ordersQueue.Count == 0)
                                break;
                            var ordersEntry = ordersQueue.Cast<System.Collections.DictionaryEntry>().First();
                            entityChangedEventArgs = (EntityChangedEventArgs<IKitchenOrder>)ordersEntry.Value;
                            ordersQueue.Remove(ordersEntry.Key);
                        }

                        logger.Info($"[KitchenOrderService.OrdersWorker] START update order = \"{entityChangedEventArgs.Entity.Id}\" with type event {entityChangedEventArgs.EventType}");

                        // Removed events go straight to deletion; every other event type is
                        // rebuilt through UpdateOrder.
                        if (entityChangedEventArgs.EventType == EntityEventType.Removed)
                        {
                            logger.Info("[KitchenOrderService.OrdersWorker] Get event type Removed - remove order from orders list if exist");
                            ownerInstance.DeleteIfNeedOrder(entityChangedEventArgs.Entity);
                        }
                        else
                        {
                            UpdateOrder(entityChangedEventArgs.Entity);
                        }

                        sw?.Stop();
                        logger.Trace($"[KitchenOrderService.OrdersWorker] overall handling order {entityChangedEventArgs.Entity.Id} took {sw?.ElapsedMilliseconds}.");
                        
                    }
                    catch (Exception e)
                    {
                        // A failure on one entry is logged, and the loop goes on to the next
                        // queued order.
                        logger.Error($"[KitchenOrderService.OrdersWorker] Get exception when parsing order = {e}");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error($"[KitchenOrderService.OrdersWorker] failed to call ordersQueueSignal.WaitOne: {e}");
            }
        }

        isOrderUpdaterWorkerStarted = false;
    }

    /// <summary>
    /// Decides between removal and update. Orders with no routing actions are removed. So are
    /// orders whose table section matches a configured department name, case-insensitively, unless
    /// ShowOrdersWithTagLocatorOrTable is set. For example, section "Hall" and department "hall"
    /// cause removal. Cached paid or deleted orders are refreshed in place. Other orders are mapped
    /// again, pushed and cached. Any exception is logged here, so the worker keeps running.
    /// </summary>
    private void UpdateOrder(IKitchenOrder order)
    {
        try
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            var allExternalData = externalDataHelper.GetAllExternalData(order);
            // Routing data is read from the order's external data under this fixed key and
            // deserialized as KitchenOrderData.
            var routingDataOrder = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, allExternalData,
                "Brarovo.Front.Api.KDSBalancePlugin.Data");

            sw?.Stop();
            logger.Trace($"externalDataHelper.GetKitchenOrderDataSerialized execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
            sw?.Restart();
            var routingDataMapped = kitchenMapper.RoutingDataMapToDto(routingDataOrder);
            sw?.Stop();
            logger.Trace($"kitchenMapper.RoutingDataMapToDto execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

            if (routingDataMapped == null || routingDataMapped.actions == null || !routingDataMapped.actions.Any())
            {
                sw?.Restart();
                ownerInstance.DeleteIfNeedOrder(order);
                sw?.Stop();
                logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                return;
            }
            
            sw?.Restart();
            // The owner gets the mapped routing data so it can decide on removal before the
            // filters below run.
            ownerInstance.DeleteIfNeedOrder(order, routingDataMapped);
            sw?.Stop();
            logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

            var restaurantSectionName = order.Table?.RestaurantSection?.Name;
            if (!settingsMiniOrb.FrontOrbSettings.ShowOrdersWithTagLocatorOrTable && !string.IsNullOrEmpty(restaurantSectionName)
                                                                                  && settingsMiniOrb.DepartmentName
                                                                                      .FirstOrDefault(departamentName =>
                                                                                          string.Equals(restaurantSectionName, departamentName.Name, StringComparison.CurrentCultureIgnoreCase)) != null)
            {
                sw?.Restart();
                ownerInstance.DeleteIfNeedOrder(order);
                sw?.Stop();
                logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id}, ShowOrdersWithTagLocatorOrTable={settingsMiniOrb.FrontOrbSettings.ShowOrdersWithTagLocatorOrTable}  took {sw?.Elapsed.TotalMilliseconds}");
                return;
            }


            // For a cached order already marked paid or deleted, only its routing and external
            // data are replaced and the same object is pushed again; the cache entry itself is not
            // replaced on this path.
            if (ordersDtoDictionary.ContainsKey(order.Id) && ordersDtoDictionary[order.Id] != null)
            {
                if (ordersDtoDictionary[order.Id].RoutingData?.paid == true ||
                    ordersDtoDictionary[order.Id].RoutingData?.deleted == true)
                {
                    ordersDtoDictionary[order.Id].RoutingData = routingDataMapped;
                    ordersDtoDictionary[order.Id].AllExternalData = allExternalData;
                    sw?.Restart();
                    ownerInstance.UpdateOrderCollection(ordersDtoDictionary[order.Id]);
                    sw?.Stop();
                    logger.Trace($"ownerInstance.UpdateOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
                    return;
                }
            }

            var orderForUpdate = PrepareOrderForUpdate(order, routingDataMapped);
            // A null from the mapper means no DTO could be built, so the order is removed rather
            // than updated.
            if (orderForUpdate == null)
            {
                sw?.Restart();
                ownerInstance.DeleteIfNeedOrder(order);
                sw?.Stop();
                logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
                return;
            }

            orderForUpdate.AllExternalData = allExternalData;
            sw?.Restart();
            ownerInstance.UpdateOrderCollection(orderForUpdate);
            sw?.Stop();
            logger.Trace($"ownerInstance.UpdateOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
            // The cache entry for an id is replaced, so the cache holds the latest mapped object.
            ordersDtoDictionary[order.Id] = orderForUpdate;
        }
        catch (Exception e)
        {
            logger.Error($"Error parsing order \"{order.Id}\" number \"{order.Number}\".\r\n Ex = {e}");
        }
    }

    /// <summary>
    /// Builds a fresh DTO from the order and attaches the mapped routing data. Returns null only
    /// when KitchenOrderMapToDto returns null.
    /// </summary>
    private MiniOrbOrderDto PrepareOrderForUpdate(IKitchenOrder order, KitchenOrderDataDto routingDataMapped)
    {
        Stopwatch sw = null;
        if (logger.IsTraceEnabled)
        {
            sw = Stopwatch.StartNew();
        }

        var orderForUpdate = kitchenMapper.KitchenOrderMapToDto(order);
        sw?.Stop();
        logger.Trace($"kitchenMapper.KitchenOrderMapToDto execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
        if (orderForUpdate == null)
            return null;

        sw?.Restart();
        orderForUpdate.RoutingData = routingDataMapped;
        sw?.Stop();
        logger.Trace($"kitchenMapper.UpdateRouting execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
        return orderForUpdate;
    }

    /// <summary>
    /// Unsubscribing first stops new events from being queued. Setting the signal after cancelling
    /// wakes a worker blocked in WaitOne so it can see the cancellation and exit.
    /// </summary>
    public void Dispose()
    {
        subscriptions?.Dispose();
        cancellationSource?.Cancel();
        cancellationSource?.Dispose();
        ordersQueueSignal.Set();
        ordersDtoDictionary?.Clear();
    }
}
