/*
 * Keeps the order list of one kitchen monitoring terminal and pushes a serialized snapshot of it
 * to a client through the communicator. Activated starts a background worker and loads the current
 * kitchen orders through AddOrders. After that, updates and deletions go into an ordered queue
 * through UpdateOrderCollection, and OrdersWorker drains it: it re-reads each order from the
 * operation service, runs it through the kitchen mapper and stores the result in
 * kvsData.OrderDtos. Each change ends in SendOrders, which builds a sorted page of orders,
 * compares it under senderLocker with the last sent snapshot (recentData) and sends only when they
 * differ. Orders that were removed are remembered in lastDeletedOrders for about a day, so a late
 * update must pass a fresh routing check before the order reappears.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using LoadingStatus.Helpers.Enums;
using Brarovo.Front.Api.Data.Kitchen;
using LoadingStatus.Checker;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Communication.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services
{
    /// <summary>
    /// Сервис по контролю за историей заказов терминала
    /// </summary>
    public class MiniOrbInstanceService : IMiniOrbInstanceService, IDisposable
    {
        /// <summary>
        /// Working state of the terminal: orders keyed by id, paging fields and error fields. Each
        /// snapshot sent to the client is a new object built from it in GetDataToSend.
        /// </summary>
        private readonly MiniOrbDataDto kvsData = new MiniOrbDataDto();
        private readonly CancellationTokenSource cancellationSource;
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Maps an order id to the local time it was last removed from the list. Entries older than
        /// one day are pruned inside DeleteOrderById.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> lastDeletedOrders = new ConcurrentDictionary<Guid, DateTime>();
        private readonly ICommunicatorServer communicator;
        private readonly IMiniOrbExternalDataService externalDataHelper;
        private readonly IMiniOrbKitchenMapperService kitchenMapper;
        private readonly string kvsName;
        private readonly ILog logger;
        private readonly IOperationService operationService;
        /// <summary>
        /// Guards the compare-and-record of recentData in SendOrders, so two concurrent senders
        /// cannot both compare against the same old snapshot and both record theirs.
        /// </summary>
        private readonly object senderLocker = new object();
        private readonly IMiniOrbSortService sortHelper;
        /// <summary>
        /// Pending updates keyed by order id, in insertion order. Assigning an existing key
        /// replaces its value and keeps its position, so an order queued twice before the worker
        /// reaches it is handled once, with the latest dto. Accessed only under ordersQueueLock.
        /// </summary>
        private readonly OrderedDictionary ordersQueue = new OrderedDictionary();
        private readonly object ordersQueueLock = new object();
        /// <summary>
        /// Wakes the worker. Several Set calls before a wait release it only once, which is enough
        /// because the worker empties the whole queue on each wake.
        /// </summary>
        private readonly AutoResetEvent ordersQueueSignal = new AutoResetEvent(false);
        private readonly IErrorParser errorParser;
        private readonly IEventViewerHelper eventViewerHelper;

        private string clientId;

        /// <summary>
        /// Checked by UpdateOrder, which ignores orders while this is false.
        /// </summary>
        private bool isActivated;

        /// <summary>
        /// Checked by UpdateOrderCollection, which drops updates while this is false. Set by
        /// StartOrderWorker and cleared by Deactivated.
        /// </summary>
        private bool isOrderUpdaterWorkerStarted;

        /// <summary>
        /// Copy of the last snapshot that was sent. AddOrders and Deactivated set it to null before
        /// a new load.
        /// </summary>
        private MiniOrbDataDto recentData;

        private ISettingsFrontMiniOrb settingsMiniOrb;
        private Task orderWorker;
        /// <summary>
        /// Optional health checker; every use goes through the null-conditional operator, so the
        /// service works without one.
        /// </summary>
        private IComponentChecker<IComponentDefinitionState> kvsChecker;

        public MiniOrbInstanceService(string kvsName, string clientId, ICommunicatorServer communicator,
            ISettingsFrontMiniOrb settingsMiniOrb, ILog logger, IOperationService operationService,
            IMiniOrbKitchenMapperService kitchenMapper, IMiniOrbExternalDataService externalDataHelper,
            IMiniOrbSortService sortHelper, IErrorParser errorParser, IEventViewerHelper eventViewerHelper)
        {
            // Only the collaborators used by the mapping and worker logic are null-checked.
            // kvsName, clientId, communicator and settingsMiniOrb are taken as given.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
            this.kitchenMapper = kitchenMapper ?? throw new ArgumentNullException(nameof(kitchenMapper));
            this.externalDataHelper = externalDataHelper ?? throw new ArgumentNullException(nameof(externalDataHelper));
            this.sortHelper = sortHelper ?? throw new ArgumentNullException(nameof(sortHelper));
            this.errorParser = errorParser ?? throw new ArgumentNullException(nameof(errorParser));
            this.eventViewerHelper = eventViewerHelper ?? throw new ArgumentNullException(nameof(eventViewerHelper));
            // When settings are supplied, they and the client id are applied through the same path
            // as later updates. Otherwise clientId stays unset until ChangeSettingsMiniOrb or
            // ChangeClientId is called.
            if (settingsMiniOrb != null)
            {
                ChangeSettingsMiniOrb(settingsMiniOrb, clientId);
            }

            this.kvsName = kvsName;
            logger.Info($"Started KitchenMonitoringViewer for {this.kvsName}");
            this.communicator = communicator;
            // The token is captured once. Dispose cancels it, which ends the worker loop, and
            // StartOrderWorker passes it to the task factory.
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
        }

        /// <summary>
        /// Признак активности терминала
        /// </summary>
        /// <returns></returns>
        public bool IsActiveTerminal()
        {
            return isActivated;
        }

        /// <summary>
        /// Сменить ClientId 
        /// </summary>
        /// <param name="client">Новый clientId</param>
        public void ChangeClientId(string client)
        {
            // Ids are compared case-insensitively under the current culture, so "AB" replacing
            // "ab" keeps the stored value.
            if (string.Equals(clientId, client, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            clientId = client;
        }

        /// <summary>
        /// Сменить ClientId и SettingsMiniOrb
        /// </summary>
        /// <param name="settingsMiniOrbToUpdate">Новые настройки</param>
        /// <param name="client">Новый clientId</param>
        public void ChangeSettingsMiniOrb(ISettingsFrontMiniOrb settingsMiniOrbToUpdate, string client)
        {
            // The settings object is read later by AddOrders and by the mapper calls in
            // UpdateOrder, so a swap takes effect on the next order processed.
            settingsMiniOrb = settingsMiniOrbToUpdate;
            ChangeClientId(client);
        }

        public void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker)
        {
            // Replaces the checker whose Connecting component AddOrders and Activated report to.
            kvsChecker = checker;
        }

        /// <summary>
        /// Вызвать при активации монитора заказов
        /// </summary>
        public void Activated()
        {
            // The flag is set before loading because UpdateOrder returns false while inactive. The
            // worker is started before reading orders, so updates that arrive during the load are
            // queued rather than dropped.
            isActivated = true;
            StartOrderWorker();
            IReadOnlyCollection<IKitchenOrder> orders = operationService.GetKitchenOrders();
            // With no orders the Connecting component is reported as successful and nothing is
            // sent; the list keeps whatever it held, which after Deactivated is empty.
            if (orders == null || !orders.Any())
            {
                var componentDefinitionById = kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting);
                componentDefinitionById?.Success();
                return;
            }

            // Rebuilds the whole list from the fetched orders and sends it once.
            AddOrders(orders.ToArray());
        }

        /// <summary>
        /// Отправить данные с ошибкой на клиента
        /// </summary>
        /// <param name="errorMessage">Сообщение об ошибке</param>
        /// <param name="tryCount">Кол-во попыток</param>
        public void SendWithError(string errorMessage, int tryCount)
        {
            // The error fields live on kvsData and are copied into every snapshot. The new values
            // make the snapshot differ from recentData, so the send goes through, and they stay
            // until ClearError.
            kvsData.ExceptionMessage = errorMessage;
            kvsData.TryCount = tryCount;
            SendOrders();
        }

        /// <summary>
        /// Очистить данные об ошибке
        /// </summary>
        public void ClearError()
        {
            // Sends nothing; the cleared values reach the client with the next SendOrders.
            kvsData.ExceptionMessage = string.Empty;
            kvsData.TryCount = 0;
        }

        /// <summary>
        /// Есть ли ошибка
        /// </summary>
        /// <returns></returns>
        public bool HasError()
        {
            // Either field counts as an error: an empty message with TryCount 2 still returns
            // true.
            return !String.IsNullOrWhiteSpace(kvsData.ExceptionMessage) || kvsData.TryCount != 0;
        }


        /// <summary>
        /// Удаляет заказ, если надо
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="routingDataDto"></param>
        public void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false)
        {
            // When the call is a hide operation the order is never removed; the method only logs
            // and returns.
            if (isHideOperation)
            {
                logger.Info($"[MiniOrbInstanceService.DeleteIfNeedOrder] Auto-hide is disabled for bumped orders. Skipping hide for order ID {order.Id}.");
                return;
            }

            // An order routed to this terminal and not cleared stays. Otherwise a deletion is
            // queued for the worker, not applied directly.
            if (kitchenMapper.IsTerminalForShowOrder(routingDataDto, kvsName) && !KitchenOrderDataDto.IsOrderCleared(routingDataDto))
            {
                logger.Info($"[MiniOrbInstanceService.DeleteIfNeedOrder] Order ID {order.Id} should be shown on terminal {kvsName}. Skipping deletion.");
                return;
            }

            logger.Info($"[MiniOrbInstanceService.DeleteIfNeedOrder] Adding order ID {order.Id} to deletion queue.");
            DeleteOrder(order.Id);
        }

        /// <summary>
        /// Говорит сервису, что заказ неактуален, и его надо удалить
        /// </summary>
        /// <param name="orderId">ID Заказа</param>
        public void DeleteOrder(Guid orderId)
        {
            // The deletion is queued as a dto without routing data. The worker re-reads the order,
            // so a request for an order that still exists is handled like an update that has no
            // routing data.
            UpdateOrderCollection(new MiniOrbOrderDto { Id = orderId, RoutingData = null });
        }

        /// <summary>
        /// Обновляет информацию о заказе в коллекции заказов
        /// </summary>
        /// <param name="orderDto">Заказ</param>
        public void UpdateOrderCollection(MiniOrbOrderDto orderDto)
        {
            // Before activation, or after Deactivated, updates are discarded without logging.
            if (!isOrderUpdaterWorkerStarted)
            {
                return;
            }

            lock (ordersQueueLock)
            {
                // A clone is queued rather than the caller's object. Assigning by key replaces any
                // earlier pending entry for the same order.
                ordersQueue[orderDto.Id] = orderDto.Clone() as MiniOrbOrderDto;
            }
            logger.Info($"[MiniOrbInstanceService.UpdateOrderCollection] Order with ID {orderDto.Id} added to queue.");
            // Signalled after the lock is released, so the woken worker can take the lock at once.
            ordersQueueSignal.Set();
        }

        private void DeleteOrderById(Guid orderId)
        {
            // An unknown id still leads to a send, so pending paging or error changes go out;
            // SendOrders skips the send when nothing changed.
            if (!kvsData.OrderDtos.ContainsKey(orderId))
            {
                logger.Info($"[MiniOrbInstanceService.DeleteOrder] Order with ID {orderId} not found in OrderDtos.");
                SendOrders();
                return;
            }

            kvsData.OrderDtos.TryRemove(orderId, out _);
            logger.Info($"[MiniOrbInstanceService.DeleteOrder] Order with ID {orderId} removed from OrderDtos.");

            // A repeated deletion refreshes the stored time, which restarts its one-day window.
            lastDeletedOrders.AddOrUpdate(orderId, DateTime.Now, (guid, time) => DateTime.Now);
            logger.Info($"[MiniOrbInstanceService.DeleteOrder] Order with ID {orderId} added to lastDeletedOrders.");

            SendOrders();
            logger.Info($"[MiniOrbInstanceService.DeleteOrder] Send updated orders after removing order with ID {orderId}.");

            // Entries count as old when more than one day has passed since removal (for example 25
            // hours). The Any check skips building the list in the common case where none are old.
            if (!lastDeletedOrders.Any(keyValuePair => (DateTime.Now - keyValuePair.Value).TotalDays > 1.0))
            {
                return;
            }

            var oldDeletedOrders = lastDeletedOrders.Where(keyValuePair => (DateTime.Now - keyValuePair.Value).TotalDays > 1.0)
                .ToList();
            if (!oldDeletedOrders.Any())
            {
                return;
            }

            foreach (var deletedTime in oldDeletedOrders)
            {
                lastDeletedOrders.TryRemove(deletedTime.Key, out _);
                logger.Info($"[MiniOrbInstanceService.DeleteOrder] Removed order with ID {deletedTime.Key} from lastDeletedOrders due to age.");
            }
        }

        /// <summary>
        /// Отправить данные на клиента
        /// </summary>
        public void SendOrders(bool isOldOrdersError = false)
        {
            // Paging is corrected before building data. When orders now fit on one page (for
            // example Limit 10 and 8 orders while on page 2), ChangePage(0) resets the page and
            // performs the send itself, so this call returns.
            if (kvsData.ActivePage > 0)
            {
                var activePage = kvsData.ActivePage;
                var count = kvsData.OrderDtos.Count;
                if (count <= kvsData.Limit)
                {
                    ChangePage(0);
                    return;
                }

                // When the active page is past PagesCount, ChangePage(-1) steps back one page and
                // calls SendOrders again, which repeats this check. Page 5 with PagesCount 3 goes
                // to 4, then 3, then sends.
                if (activePage > kvsData.PagesCount)
                {
                    ChangePage(-1);
                    return;
                }
            }
            // The snapshot is built outside the lock. Only the compare-and-record below is
            // serialized.
            var data = GetDataToSend(isOldOrdersError);
            Stopwatch stopwatch = null;
            if (logger.IsTraceEnabled)
            {
                stopwatch = Stopwatch.StartNew();
            }

            logger.Trace("[SendOrders] set senderLocker");
            lock (senderLocker)
            {
                // An identical snapshot is not sent again, so callers can call SendOrders after
                // any change without flooding the client.
                if (data.CompareTo(recentData) == 0)
                {
                    logger.Info("[MiniOrbInstanceService.SendOrders] No changes detected in data. Skipping sending.");
                    return;
                }

                // The snapshot is recorded before it is actually sent, so a concurrent sender
                // comparing against it skips duplicate data.
                UpdateRecentData(data);
            }

            stopwatch?.Stop();
            logger.Trace($"[{nameof(SendOrders)}] end senderLocker {stopwatch?.ElapsedMilliseconds}");

            // Serialization and sending happen outside the lock. The message is a command word, a
            // space, then the serialized snapshot.
            var serializedData = SerializeHelper.Serialize(data);
            logger.Info("[MiniOrbInstanceService.SendOrders] Sending full data for terminal " + data.Id);
            communicator.Send(clientId, $"KitchenOrderChanged {serializedData}");
        }

        /// <summary>
        /// Вызывается при выключении приложения
        /// </summary>
        public void Dispose()
        {
            // After cancelling, the signal is set so a worker blocked in WaitOne wakes up. It
            // drains any queued entries, then sees the cancellation at the loop check and exits.
            cancellationSource.Cancel();
            cancellationSource.Dispose();
            ordersQueueSignal.Set();
        }

        /// <summary>
        /// Вызывается при деактивации монитора заказов
        /// </summary>
        public void Deactivated()
        {
            // The orders are replaced with an empty dictionary and nothing is sent, so the client
            // keeps showing its last snapshot until the next send.
            kvsData.OrderDtos = new ConcurrentDictionary<Guid, MiniOrbOrderDto>();
            recentData = null;
            isActivated = false;
            // Clearing this flag makes UpdateOrderCollection ignore updates. The worker task keeps
            // running and StartOrderWorker reuses it on the next activation.
            isOrderUpdaterWorkerStarted = false;
        }


        /// <summary>
        /// Добавляет заказы в историю заказов терминала
        /// </summary>
        /// <param name="orders">Заказы</param>
        private void AddOrders(IKitchenOrder[] orders)
        {
            // Orders are processed in ascending Number order. The list and recentData are reset,
            // so this is a full reload rather than a merge.
            orders = orders.OrderBy(a => a.Number).ToArray();
            kvsData.OrderDtos = new ConcurrentDictionary<Guid, MiniOrbOrderDto>();
            recentData = null;
            logger.Info(nameof(this.AddOrders));
            var addedCount = 0;
            var isError = false;
            foreach (var order in orders)
            {
                try
                {
                    logger.Info(
                        $"[{nameof(this.AddOrders)}] Start mapping order {order.Id} number {order.Number}");
                    // Debug setting: when enabled, the order reached while addedCount equals the
                    // configured number throws. The counter is bumped first, so the error path
                    // below runs as for a real failure.
                    if (settingsMiniOrb.FrontOrbSettings.DebugOldOrdersError
                        && addedCount == settingsMiniOrb.FrontOrbSettings.DebugOldOrdersErrorNumber)
                    {
                        addedCount++;
                        throw new Exception("Can't update old orders");
                    }
                    // A null dto means the order is not for this terminal, is cleared, or failed
                    // mapping; it is skipped without marking an error.
                    var orderDto = CreateOrder(order);
                    if (orderDto == null)
                    {
                        continue;
                    }

                    // needUpdate false suppresses a send for each order; a single send follows the
                    // loop.
                    if (UpdateOrder(order, orderDto, false))
                    {
                        addedCount++;
                    }
                }
                catch (EntityNotFoundException ex)
                {
                    // A missing order is logged but does not count as an error, so it does not
                    // raise the old-orders warning.
                    logger.Error(
                        $"[{nameof(this.AddOrders)}] Not found order with id = {order.Id}\r\n {ex}");
                }
                catch (Exception ex)
                {
                    // Any other failure marks the load as partial. The loop still continues with
                    // the remaining orders.
                    logger.Error(
                        $"[{nameof(this.AddOrders)}] Get error while add order {order.Id}: {ex}");
                    if (!isError)
                    {
                        isError = true;
                    }
                }
            }
            logger.Info(
                $"[{nameof(this.AddOrders)}] Add to send orders {addedCount} where braratro returns {orders.Count()} for terminal {kvsName}");
            // The Connecting component is marked successful only when every order loaded without a
            // general error.
            if (!isError)
            {
                var checkerById = kvsChecker?.GetComponentDefinitionById(
                    ComponentDefinitionStateId.Connecting);
                checkerById?.Success();
            }
            // The first send carries the orders. On error, a second send with HasOldOrdersError
            // set follows; it differs from the first by that flag, so it is not skipped.
            SendOrders();
            if (!isError)
            {
                return;
            }

            // The parser's text is used when available, otherwise the built-in message. It is
            // written to the event log and also used for the checker warning.
            var errorMessage = errorParser.GetInternalErrorText("ParsingOldOrdersError") ?? "Имеются неполученные заказы!";
            eventViewerHelper.WriteError(errorMessage);
            SendOrders(true);
            // The checker receives the message only when its Connecting component is already in
            // the Warning state.
            if (kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting).State?.Status ==
                Status.Warning)
            {
                var definitionById = kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting);
                definitionById?.Warning(errorMessage);
            }
        }

        /// <summary>
        /// Создает заказ
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Данные о заказе</returns>
        private MiniOrbOrderDto CreateOrder(IKitchenOrder order)
        {
            try
            {
                // Reads all external data of the order and extracts the routing record stored
                // under the plugin key, then maps it to a dto.
                var externalData = externalDataHelper.GetAllExternalData(order);
                KitchenOrderData routingData =
                    externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, externalData,
                        "Brarovo.Front.Api.KDSBalancePlugin.Data");
                KitchenOrderDataDto routingDataDto = kitchenMapper.RoutingDataMapToDto(routingData);
                // An order not routed here, or already cleared, is removed from the list if
                // present (DeleteOrderByOrder does nothing otherwise) and produces no dto.
                if (!kitchenMapper.IsTerminalForShowOrder(routingDataDto, kvsName) ||
                    KitchenOrderDataDto.IsOrderCleared(routingDataDto))
                {
                    DeleteOrderByOrder(order);
                    return null;
                }

                var orderDto = kitchenMapper.KitchenOrderMapToDto(order);
                if (orderDto == null)
                {
                    return null;
                }

                // External and routing data are kept on the dto because the worker later
                // re-derives routing from AllExternalData for recently deleted orders.
                orderDto.AllExternalData = externalData;
                orderDto.RoutingData = routingDataDto;
                return orderDto;
            }
            catch (Exception exception)
            {
                // Every exception becomes a null result, so AddOrders treats a mapping failure as
                // a skipped order, not as a load error.
                logger.Error(
                    $"Error parsing order \"{order.Id}\" number \"{order.Number}\".\r\n Ex = {exception}");
                return null;
            }
        }

        private void StartOrderWorker()
        {
            // Calling this twice without a Deactivated in between does nothing.
            if (isOrderUpdaterWorkerStarted)
            {
                return;
            }

            isOrderUpdaterWorkerStarted = true;
            // A task still running from an earlier activation is reused. A new one starts only
            // when there is none or the old one finished.
            if (orderWorker == null || orderWorker.IsCompleted)
            {
                orderWorker = Task.Factory.StartNew(OrdersWorker, cancellationToken);
            }
        }

        private void OrdersWorker()
        {
            // Runs until Dispose cancels the token. One iteration waits for a signal and then
            // empties the queue.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    logger.Info("[MiniOrbInstanceService.OrdersWorker] No orders to handle, waiting...");
                    // Blocks until UpdateOrderCollection or Dispose sets the signal.
                    ordersQueueSignal.WaitOne();
                    while (true)
                    {
                        MiniOrbOrderDto orderFromQueue = null;
                        try
                        {
                            // The lock is held only to take one entry off the queue, so callers
                            // can enqueue while an order is processed.
                            lock (ordersQueueLock)
                            {
                                if (ordersQueue.Count == 0)
                                {
                                    break;
                                }
                                // The first entry is the oldest pending order id. Its value is the
                                // latest dto queued for that id.
                                var firstOrderEntry = ordersQueue.Cast<DictionaryEntry>().First();
                                orderFromQueue = (MiniOrbOrderDto)firstOrderEntry.Value;
                                ordersQueue.Remove(firstOrderEntry.Key);
                            }

                            logger.Info($"[MiniOrbInstanceService.OrdersWorker] Handling order with ID {orderFromQueue.Id}.");
                            
                            // The current order is re-read; the queued dto supplies only the
                            // routing and external data to apply.
                            var order = operationService.TryGetKitchenOrderById(orderFromQueue.Id);
                            // An order that no longer exists is removed from the list, which also
                            // records it in lastDeletedOrders.
                            if (order == null)
                            {
                                logger.Info($"[MiniOrbInstanceService.OrdersWorker] Order with ID {orderFromQueue.Id} not found. Deleting.");
                                DeleteOrderById(orderFromQueue.Id);
                                continue;
                            }
                            
                            // Orders not recently deleted, or recently deleted but now routed here
                            // again, go through the normal update.
                            if (OrderNotContainsInLastDeletedDictionary(order, orderFromQueue))
                            {
                                logger.Info($"[MiniOrbInstanceService.OrdersWorker] Updating order with ID {orderFromQueue.Id}.");
                                UpdateOrder(order, orderFromQueue);
                                continue;
                            }
                            
                            // A recently deleted order that is not routed here but is still listed
                            // is updated with its routing data cleared, and the mapper decides
                            // what remains.
                            if (kvsData.OrderDtos.ContainsKey(orderFromQueue.Id))
                            {
                                if (orderFromQueue.RoutingData != null)
                                {
                                    orderFromQueue.RoutingData = null;
                                }
                                logger.Info($"[MiniOrbInstanceService.OrdersWorker] Removing routing data for order with ID {orderFromQueue.Id}.");
                                UpdateOrder(order, orderFromQueue);
                            }
                        }
                        catch (EntityNotFoundException ex)
                        {
                            // Any failure while handling an entry removes that order from the list
                            // and moves on to the next queued entry.
                            logger.Error($"[MiniOrbInstanceService.OrdersWorker] EntityNotFoundException for order ID {orderFromQueue.Id}. Deleting order. Exception: {ex.Message}");
                            DeleteOrderById(orderFromQueue.Id);
                        }
                        catch (Exception exception)
                        {
                            logger.Error($"[MiniOrbInstanceService.OrdersWorker] Exception for order ID {orderFromQueue.Id}. Deleting order. Exception: {exception.Message}");
                            DeleteOrderById(orderFromQueue.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only failures outside the per-order handling reach here. They are logged and
                    // the outer loop waits again.
                    logger.Error($"[MiniOrbInstanceService.OrdersWorker] failed to call ordersQueueSignal.WaitOne: {ex}");
                }
            }
        }

        private bool OrderNotContainsInLastDeletedDictionary(IKitchenOrder order, MiniOrbOrderDto orderDto)
        {
            // Orders not recently deleted are always allowed through.
            if (!lastDeletedOrders.ContainsKey(orderDto.Id))
            {
                logger.Info($"[MiniOrbInstanceService.CompareOrderWithLastDeletedDictionary] Order ID {orderDto.Id} not found in lastDeletedOrders. Returning true.");
                return true;
            }

            // О заказе ничего не знаем, кроме того, что его удаляем
            if (!kitchenMapper.IsTerminalForShowOrder(orderDto.RoutingData, kvsName))
            {
                logger.Info($"[MiniOrbInstanceService.CompareOrderWithLastDeletedDictionary] Order ID {orderDto.Id} is not for the current terminal {kvsName}. Returning false.");
                return false;
            }

            // The routing is re-derived from the queued dto's own external data, not from a fresh
            // read. When it differs, the dto's routing is replaced, and the result says whether
            // that routing shows the order on this terminal.
            var routingData = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, orderDto.AllExternalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
            var routingDataDto = kitchenMapper.RoutingDataMapToDto(routingData);
            if (orderDto.RoutingData.CompareTo(routingDataDto) != 0)
            {
                logger.Info($"[MiniOrbInstanceService.CompareOrderWithLastDeletedDictionary] Routing data for order ID {orderDto.Id} is outdated. Updating routing data.");
                orderDto.RoutingData = routingDataDto;
            }
            var isTerminalForShowOrder = kitchenMapper.IsTerminalForShowOrder(routingDataDto, kvsName);
            logger.Info($"[MiniOrbInstanceService.CompareOrderWithLastDeletedDictionary] Order ID {orderDto.Id} should be shown: {isTerminalForShowOrder}.");
            return isTerminalForShowOrder;
        }

        /// <summary>
        /// Обновляет информацию по заказу
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="orderDto">Заказ для обновления</param>
        /// <param name="needUpdate">Нужно ли обновлять</param>
        /// <returns>Нужно ли продолжить обработку заказа</returns>
        private bool UpdateOrder(IKitchenOrder order, MiniOrbOrderDto orderDto, bool needUpdate = true)
        {
            // While inactive, orders are ignored without logging. A null dto is logged as a
            // mapping failure. Both cases return false, which AddOrders reads as not added.
            if (!isActivated || orderDto == null)
            {
                if (orderDto == null)
                {
                    logger.Error(
                    $"[MiniOrbInstanceService.UpdateOrder] Create mapped order for orderId = \"{order.Id}\" number = \"{order.Number}\" returns null");
                }
                return false;
            }
            MiniOrbOrderDto orderForCurrentKvs;
            kvsData.OrderDtos.TryGetValue(order.Id, out var oldOrderDto);

            // If the stored copy is marked deleted or paid, it is kept and only its routing is
            // refreshed before the mapper's path without item separation. Otherwise the new dto is
            // mapped in full.
            var isReadyPayment = oldOrderDto?.RoutingData?.deleted ?? false;
            var isWasPaidLink = oldOrderDto?.RoutingData?.paid ?? false;

            if ((isReadyPayment || isWasPaidLink) && oldOrderDto != null)
            {
                oldOrderDto.RoutingData = orderDto.RoutingData; // данные о заказе могли измениться
                // The external number is filled in only when the stored copy lacks one. Old ""
                // with new "A12" copies it; old "A10" with new "A12" keeps "A10". IsDelivery moves
                // with it.
                if (!String.IsNullOrWhiteSpace(orderDto.ExternalNumber) && String.IsNullOrWhiteSpace(oldOrderDto.ExternalNumber))
                {
                    oldOrderDto.ExternalNumber = orderDto.ExternalNumber;
                    oldOrderDto.IsDelivery = orderDto.IsDelivery;
                }
                orderForCurrentKvs =
                    kitchenMapper.UpdateOrderDtoWithoutSeparationItems(order, oldOrderDto, kvsData, kvsName, settingsMiniOrb);
            }
            else
            {
                orderForCurrentKvs =
                kitchenMapper.UpdateOrderDtoForKvsInstance(order, orderDto, kvsData, kvsName, settingsMiniOrb);
            }

            if (orderForCurrentKvs != null)
            {
                // The shown date is set only on a mapped result; a null result leads to removal or
                // to no add below.
                SetDateShown(order, orderForCurrentKvs);
            }

            // Decides between add, replace, skip and delete. When deletion is asked for,
            // DeleteOrderByOrder still checks with the external data helper before removing.
            AddOrderToOrderDtos(order, orderForCurrentKvs, out bool deleteOrder);
            if (deleteOrder)
            {
                logger.Info($"[MiniOrbInstanceService.UpdateOrder] deleting order {order.Id}.");
                DeleteOrderByOrder(order);
                return false;
            }

            // The worker path sends after each update; AddOrders passes false and sends once at
            // the end.
            if (needUpdate)
            {
                logger.Info($"[MiniOrbInstanceService.UpdateOrder] updating order {order.Id}.");
                SendOrders();
            }
            else
            {
                logger.Info($"[MiniOrbInstanceService.UpdateOrder] no need to update order {order.Id}");
            }

            return true;
        }

        private void AddOrderToOrderDtos(IKitchenOrder order, MiniOrbOrderDto orderForCurrentKvs, out bool deleteOrder)
        {
            // For an order already listed: a null result or one marked deleted asks for deletion,
            // an equal one is left alone, and a different one replaces it. For an unlisted order:
            // a null or deleted result is skipped, otherwise it is added.
            deleteOrder = false;
            if (kvsData.OrderDtos.ContainsKey(order.Id))
            {
                if (orderForCurrentKvs != null)
                {
                    if (orderForCurrentKvs.RoutingData != null && orderForCurrentKvs.RoutingData.deleted)
                    {
                        logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] Deleting order {order.Id} as it is marked deleted.");
                        deleteOrder = true;
                        return;
                    }

                    if (kvsData.OrderDtos[order.Id].CompareTo(orderForCurrentKvs) == 0)
                    {
                        logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] No changes detected for order {order.Id}. Skipping update.");
                        return;
                    }

                    kvsData.OrderDtos[order.Id] = orderForCurrentKvs;
                    logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] Updated order {order.Id} in OrderDtos.");
                    return;
                }

                logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] Deleting order {order.Id} as orderForCurrentKvs is null.");
                deleteOrder = true;
                return;
            }

            if (orderForCurrentKvs == null)
            {
                logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] orderForCurrentKvs is null. Skipping add for order {order.Id}.");
                return;
            }

            if (orderForCurrentKvs.RoutingData != null && orderForCurrentKvs.RoutingData.deleted)
            {
                logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] Order {orderForCurrentKvs.Id} is marked deleted. Skipping add.");
                return;
            }

            kvsData.OrderDtos.TryAdd(orderForCurrentKvs.Id, orderForCurrentKvs);
            logger.Info($"[MiniOrbInstanceService.AddOrderToOrderDtos] Added new order {orderForCurrentKvs.Id} to OrderDtos.");
        }

        private void DeleteOrderByOrder(IKitchenOrder order)
        {
            // Orders that are not in the list need no removal and trigger no send.
            if (!kvsData.OrderDtos.ContainsKey(order.Id))
            {
                return;
            }

            // The stored copy gets the latest external data when there is any, so the deletion
            // check below sees current values.
            var externalData = externalDataHelper.GetAllExternalData(order);
            if (externalData.Any())
            {
                kvsData.OrderDtos[order.Id].AllExternalData = externalData;
            }

            // Removes the order only when the helper agrees. Otherwise the changed external data
            // is just sent to the client.
            if (externalDataHelper.NeedDeleteOrderByDto(kvsData.OrderDtos[order.Id], order))
            {
                DeleteOrderById(order.Id);
                return;
            }

            SendOrders();
        }

        private void SetDateShown(IKitchenOrder order, MiniOrbOrderDto orderDto)
        {
            externalDataHelper.SetDateShown(order, orderDto);
        }

        private MiniOrbDataDto GetDataToSend(bool isOldOrdersError)
        {
            // Header and error fields are copied from the working state. Orders are filled in by
            // the sort helper for the active page, so the snapshot holds only one page when paging
            // is on.
            var data = new MiniOrbDataDto
            {
                Id = kvsData.Id,
                IsActive = kvsData.IsActive,
                Name = kvsData.Name,
                ExceptionMessage = kvsData.ExceptionMessage,
                TryCount = kvsData.TryCount,
                OrdersCount = kvsData.OrderDtos.Count,
                ActivePage = kvsData.ActivePage
            };
            // The old-orders flag is set only on the second send from a partial AddOrders.
            if (isOldOrdersError)
            {
                data.HasOldOrdersError = true;
            }

            sortHelper.GetSortedOrders(data, kvsData, kvsData.ActivePage);
            logger.Info($"[MiniOrbInstanceService.GetDataToSend] Sorted orders count: {data.OrderDtos.Count}");
            return data;
        }

        private void UpdateRecentData(MiniOrbDataDto old)
        {
            // A null snapshot leaves the recorded state unchanged.
            if (old == null)
            {
                return;
            }

            // The first call creates the record; later calls overwrite its fields in place.
            if (recentData == null)
            {
                recentData = new MiniOrbDataDto()
                {
                    Code = old.Code,
                    Id = old.Id,
                    IsActive = old.IsActive,
                    Name = old.Name,
                    ShowOrderSource = old.ShowOrderSource,
                    ShowCancelledOrders = old.ShowCancelledOrders,
                    ShowNonRevenuePayments = old.ShowNonRevenuePayments,
                    ShowOrderItemPackingType = old.ShowOrderItemPackingType,
                    ShowOrderSection = old.ShowOrderSection,
                    ShowOrderType = old.ShowOrderType,
                    ShowQueueCode = old.ShowQueueCode,
                    OrderSourceToShow = old.OrderSourceToShow,
                    ExceptionMessage = old.ExceptionMessage,
                    TryCount = old.TryCount,
                    OrdersCount = old.OrdersCount,
                    ActivePage = old.ActivePage
                };
            }
            else
            {
                recentData.Code = old.Code;
                recentData.Id = old.Id;
                recentData.IsActive = old.IsActive;
                recentData.Name = old.Name;
                recentData.ShowOrderSource = old.ShowOrderSource;
                recentData.ShowCancelledOrders = old.ShowCancelledOrders;
                recentData.ShowNonRevenuePayments = old.ShowNonRevenuePayments;
                recentData.ShowOrderItemPackingType = old.ShowOrderItemPackingType;
                recentData.ShowOrderSection = old.ShowOrderSection;
                recentData.ShowOrderType = old.ShowOrderType;
                recentData.ShowQueueCode = old.ShowQueueCode;
                recentData.OrderSourceToShow = old.OrderSourceToShow;
                recentData.ExceptionMessage = old.ExceptionMessage;
                recentData.TryCount = old.TryCount;
                recentData.OrdersCount = old.OrdersCount;
                recentData.ActivePage = old.ActivePage;
            }

            // Orders are stored as clones of the snapshot's list, so the record does not share
            // order objects with data built later.
            FillOrdersListFromOld(recentData.OrderList, old.OrderList);
        }

        /// <summary>
        /// An existing target list is emptied and then refilled with clones of each source order; a
        /// null source leaves it empty.
        /// </summary>
        private void FillOrdersListFromOld(List<MiniOrbOrderDto> toFill, List<MiniOrbOrderDto> old)
        {
            if (toFill == null)
            {
                toFill = new List<MiniOrbOrderDto>();
            }

            if (toFill.Any())
            {
                toFill.Clear();
            }

            if (old == null)
            {
                return;
            }

            toFill.AddRange(old.Select(orderDto => orderDto.Clone() as MiniOrbOrderDto));
        }

        public void SendPluginStatus(PluginStatusDto status)
        {
            // Plugin status bypasses the snapshot comparison and is sent on every call, in the
            // same command-word format as order data.
            var serializedStatus = SerializeHelper.Serialize(status);
            logger.Info("[MiniOrbInstanceService.SendPluginStatus] Sending Plugin staus for terminal " + kvsData?.Id);
            communicator.Send(clientId, $"PluginStatus {serializedStatus}");
        }

        // страницы начинаются с 1, нажимая на кнопку переключения мы +-1, если 0 без пагинации
        public void ChangePage(int page)
        {
            // Page 0 turns paging off; it is applied and sent even when paging was already off.
            if (page == 0)
            {
                kvsData.ActivePage = 0;
                logger.Info($"[MiniOrbInstanceService.ChangePage] Change active page to page {kvsData.ActivePage}");
                SendOrders();
                return;
            }

            var count = kvsData.OrderDtos.Count;
            // When all orders fit within Limit, page changes are ignored.
            if (count <= kvsData.Limit)
            {
                logger.Info(
                    $"[MiniOrbInstanceService.ChangePage] Not need change page because orders count {count} no more than limit {kvsData.Limit}");
                return;
            }

            // если сейчас 0 страница, то считаем, что без пагинации, и нажатие на кнопку вернуться на последнюю
            if (kvsData.ActivePage == 0 && page == -1)
            {
                // Wrap-around with PagesCount 3: from page 0, -1 goes to 3; from page 3, +1 goes
                // to 0 (no paging); from page 1, +1 goes to 2, and -1 goes to 0.
                kvsData.ActivePage = kvsData.PagesCount;
            }
            else if (kvsData.ActivePage == kvsData.PagesCount && page == 1)
            {
                kvsData.ActivePage = 0;
            }
            else
            {
                kvsData.ActivePage += page;
            }

            logger.Info($"[MiniOrbInstanceService.ChangePage] Change active page to page {kvsData.ActivePage}");
            // SendOrders re-checks the page against the order count and PagesCount before building
            // the snapshot.
            SendOrders();
        }
    }
}
