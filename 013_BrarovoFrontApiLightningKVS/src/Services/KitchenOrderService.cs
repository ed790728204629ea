/*
 * Turns kitchen order change events into stored order and bump records and display updates, one
 * order at a time on a background worker. Update only records the latest event per order id in an
 * ordered queue and signals the worker. OrdersWorker drains that queue outside the lock, sending
 * Removed events to the owner instance for deletion and all others through UpdateOrder.
 * UpdateOrder reads the order's external data, maps the balancer routing data to a DTO, and
 * persists order and bump info through the storage service. It then has the owner instance delete
 * or refresh the order. The worker starts in the constructor, events arrive only after Activated,
 * and Dispose stops both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.LightningKVS.Services.DataBase;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using System.Reactive.Disposables;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public class KitchenOrderService : IKitchenOrderService
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private readonly ILog logger;
        private readonly INotificationService notificationService;
        private readonly IKitchenMapperService kitchenMapper;
        private readonly IStorageService storageService;
        private readonly IExternalDataService externalDataHelper;

        private bool isActivated;
        private readonly CancellationToken cancellationToken;
        private readonly CancellationTokenSource cancellationSource;
        /// <summary>
        /// Keyed by order id in arrival order; assigning to an existing key keeps its place, so
        /// several events for one order collapse into the newest.
        /// </summary>
        private readonly OrderedDictionary ordersQueue = new OrderedDictionary(); //контейнер для эвентов об обновлении заказов KitchenOrderChanged
        private readonly object ordersQueueLock = new object(); //блокировщик контейнера для потока-обработчика состояния заказа ordersQueue
        /// <summary>
        /// Auto-reset: one Set wakes the worker once, and a Set made while it is draining leaves
        /// the event signalled, costing one extra pass that finds the queue empty.
        /// </summary>
        private readonly AutoResetEvent ordersQueueSignal = new AutoResetEvent(false);
        private bool isOrderUpdaterWorkerStarted;
        private readonly IOwnerInstance ownerInstance;
        
        private Task ordersWorker;

        public KitchenOrderService(ILog logger, INotificationService notificationService,
            IKitchenMapperService kitchenMapper, IStorageService storageService, IOwnerInstance ownerInstance, IExternalDataService externalDataHelper)
        {
            this.logger = logger;
            this.notificationService = notificationService;
            this.kitchenMapper = kitchenMapper;
            this.storageService = storageService;
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
            this.ownerInstance = ownerInstance;
            this.externalDataHelper = externalDataHelper;
            // The worker runs from construction, before Activated, and waits for the first signal.
            StartWorkingWithOrders();
        }

        public void Activated()
        {
            // Prevents a second subscription, which would deliver each change to Update twice.
            if (isActivated)
            {
                return;
            }

            if (notificationService != null)
            {
                // The cast selects the single-argument Update overload as the handler.
                subscriptions.Add(notificationService.KitchenOrderChanged.Subscribe((Action<EntityChangedEventArgs<IKitchenOrder>>)Update));
            }

            isActivated = true;
        }

        public void Update(object o, EntityChangedEventArgs<IKitchenOrder> e)
        {
            logger.Trace($"[KitchenOrderService.Update] Get KitchenOrderChanged from balancer for order id = \"{e.Entity.Id}\", number = \"{e.Entity.Number}\"");

            Update(e);
        }

        public void Update(EntityChangedEventArgs<IKitchenOrder> obj)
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

                lock (ordersQueueLock) //заказ в контейнер ordersQueue
                {
                    // Example: events for orders A, B, then A again leave A (holding its second
                    // event) first and B second, so A's first event is never processed.
                    ordersQueue[obj.Entity.Id] = obj;
                }

                // Signalled after the lock is released so the woken worker can take the entry at
                // once.
                ordersQueueSignal.Set(); //даем сигнал, что появился заказ на обработку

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
            // Because the token is passed in, a cancellation before the task starts keeps
            // OrdersWorker from running at all.
            ordersWorker = Task.Factory.StartNew(OrdersWorker, cancellationToken);
        }

        //поток для обработки появившихся заказов
        private void OrdersWorker()
        {
            // Cancellation is checked only between drains; Dispose sets the signal so a worker
            // blocked in WaitOne wakes and sees the token.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    ordersQueueSignal.WaitOne(); //ждем заказы

                    // Keeps taking entries until the queue is empty, so orders queued before
                    // cancellation are still processed before the loop can end.
                    while (true)
                    {
                        try
                        {
                            Stopwatch sw = null;
                            if (logger.IsTraceEnabled)
                            {
                                sw = Stopwatch.StartNew();
                            }

                            EntityChangedEventArgs<IKitchenOrder> obj = null;

                            lock (ordersQueueLock)
                            {
                                if (ordersQueue.Count == 0)
                                    break;
                                // Takes and removes the oldest entry under the lock; the order
                                // itself is handled after the lock is released so Update is not
                                // held up while an order is processed.
                                var entryNode = ordersQueue
                                    .Cast<DictionaryEntry>()
                                    .First();

                                obj = (EntityChangedEventArgs<IKitchenOrder>)entryNode.Value;
                                ordersQueue.Remove(entryNode.Key);
                            }

                            logger.Info($"[KitchenOrderService.OrdersWorker] START update order = \"{obj.Entity.Id}\" with type event {obj.EventType}");

                            // Removed events skip storage entirely and pass no routing DTO to the
                            // owner instance.
                            if (obj.EventType == EntityEventType.Removed)
                            {
                                logger.Info($"[KitchenOrderService.OrdersWorker] Get event type Removed - remove order from orders list if exist");
                                ownerInstance.DeleteIfNeedOrder(obj.Entity, null);
                            }
                            else
                            {
                                UpdateOrder(obj.Entity);
                            }

                            sw?.Stop();
                            logger.Trace($"[KitchenOrderService.OrdersWorker] overall handling order {obj.Entity.Id} took {sw?.ElapsedMilliseconds}.");
                        }
                        catch (Exception e)
                        {
                            // A failure on one order is logged and the loop moves on to the next
                            // entry.
                            logger.Error($"[KitchenOrderService.OrdersWorker] Get exception when parsing order = {e}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"[KitchenOrderService.OrdersWorker] failed to call ordersQueueSignal.WaitOne: {ex}");
                }
            }

            // Lets StartWorkingWithOrders start a new worker once this one has exited.
            isOrderUpdaterWorkerStarted = false;
        }

        private void UpdateOrder(IKitchenOrder order)
        {
            try
            {
                Stopwatch sw = null;
                if (logger.IsTraceEnabled)
                {
                    sw = Stopwatch.StartNew();
                }
                
                // External data is read once and reused for the routing data, the creation time
                // and the DTO sent to the owner instance.
                Dictionary<string, string> externalData = externalDataHelper.GetAllOrderExternalData(order);
                // Routing data is read under the same key the balancer notifications are
                // subscribed with.
                KitchenOrderData routingData = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, externalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");

                sw?.Stop();
                logger.Trace($"externalDataHelper.GetKitchenOrderDataSerialized execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                sw?.Restart();
                KitchenOrderDataDto dto = kitchenMapper.RoutingDataMapToDto(routingData);
                sw?.Stop();
                logger.Trace($"kitchenMapper.RoutingDataMapToDto execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                sw?.Restart();
                // Read before the insert below, so for a new order it stays null and the
                // deleted-position update further down is skipped.
                OrderInfoCashed orderCashed = storageService.GetOrderInfo(order.Id);
                sw?.Stop();
                logger.Trace($"storageService.GetOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                // Falls back to the local current time when the order has no CreateTime value.
                DateTime createDateTime = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, externalData, "CreateTime") ?? DateTime.Now;

                //если заказа не существует в БД, то добавляем (независимо от наличия позиций для KDS)
                if (orderCashed == null)
                {
                    sw?.Restart();
                    storageService.InsertOrderInfo(order, createDateTime);
                    sw?.Stop();
                    logger.Trace($"storageService.Insert execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
                }

                //если есть позиции KDS, то заказ добавляем для отображения
                if (dto == null || dto.actions == null || !dto.actions.Any())
                {
                    // Without routing actions the owner instance gets no DTO, and the bump info is
                    // neither created nor updated.
                    sw?.Restart();
                    ownerInstance.DeleteIfNeedOrder(order, null);
                    sw?.Stop();
                    logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
                    return;
                }

                sw?.Restart();
                var existedBump = storageService.GetBumpInfo(order.Id);
                sw?.Stop();
                logger.Trace($"storageService.GetBumpInfo execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                sw?.Restart();
                // Bump info is created with the order's creation time when actions first appear,
                // and updated from the DTO afterwards.
                if (existedBump == null)
                {
                    storageService.InsertBumpInfo(order, dto, createDateTime);
                }
                else
                {
                    storageService.UpdateBumpInfo(order, dto);
                }
                sw?.Stop();
                logger.Trace($"storageService bump info update execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                sw?.Restart();
                // Unlike the empty case above, the owner instance receives the mapped DTO here,
                // after the bump info is stored.
                ownerInstance.DeleteIfNeedOrder(order, dto);
                sw?.Stop();
                logger.Trace($"ownerInstance.DeleteIfNeedOrder execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");

                //если данный заказ есть в БД и нет у нас на экране, то проверяем его наличие на экране и удаляем удаленные
                if (orderCashed != null)
                {
                    sw?.Restart();
                    storageService.UpdateDeletedPositions(order, orderCashed);
                    sw?.Stop();
                    logger.Trace($"storageService.UpdateDeleted execution for order {order.Id} took {sw?.Elapsed.TotalMilliseconds}");
                }
                // The refresh sent to the owner instance carries the mapped routing DTO, the group
                // id and the full external data read above.
                KvsOrderDto orderDto = new KvsOrderDto
                {
                    Id = order.Id,
                    RoutingData = dto,
                    GroupId = order.GroupKitchenOrderId,
                    AllExternalData = externalData
                };
                ownerInstance.UpdateOrder(orderDto);
                sw?.Restart();
            }
            catch (Exception e)
            {
                // Errors are logged with the order id and number and not rethrown, so the worker
                // continues with the next order.
                logger.Error($"Error parsing order \"{order.Id}\" number \"{order.Number}\".\r\n Ex = {e}");
            }
        }

        public void Dispose()
        {
            // Unsubscribing first stops new events from reaching Update; cancelling and then
            // setting the signal releases a worker waiting in WaitOne so it can exit.
            subscriptions?.Dispose();
            cancellationSource?.Cancel();
            cancellationSource?.Dispose();
            ordersQueueSignal.Set();
        }
    }
}
