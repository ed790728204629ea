/*
 * Keeps an insertion-ordered collection of kitchen orders keyed by order Id, plus a concurrent
 * queue of update messages that one background task drains. Add and PushOrders enqueue messages
 * and signal an AutoResetEvent. The loop then wakes, takes messages one at a time under the shared
 * lock and hands each to UpdateOrder, which asks the updater for the new state, adjusts the
 * counter and passes the whole collection to the sender. Callers can read snapshots grouped by
 * status, pull an order together with its queued messages and split children, or push them back,
 * all under the same lock the loop uses. Dispose stops the loop before releasing the event and the
 * token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using System.Collections.Specialized;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline
{
    /// <summary>
    /// Обработка сообщений.
    /// </summary>
    public class ProcessingQueueLevel : IProcessingQueueLevel, IDisposable
    {
        /// <summary>
        /// Guards orders, the drain-and-rebuild passes over the queue, and the sender calls.
        /// Monitor locks are re-entrant, so Send can lock again while UpdateOrder already holds
        /// this lock on the loop thread.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// Событие <see cref="AutoResetEvent"/> извещающие потоки о новых данных.
        /// </summary>
        private readonly AutoResetEvent processingAutoResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Источник токена отмены для цикла обработки очереди.
        /// </summary>
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Токен системы отмены <see cref="CancellationToken"/> для цикла обработки очереди.
        /// </summary>
        private readonly CancellationToken cancellationToken;

        /// <summary>
        /// Задача обработки очереди.
        /// </summary>
        private readonly Task processingTask;

        /// <summary>
        /// Очередь сообщений об обновлении заказов.
        /// </summary>
        private readonly ConcurrentQueue<KvsOrderDto> queue = new ConcurrentQueue<KvsOrderDto>();

        /// <summary>
        /// Коллекция заказов.
        /// </summary>
        private readonly OrderedDictionary orders = new OrderedDictionary();

        /// <summary>
        /// Cleared first thing in Dispose, including on the finalizer path. After that, every wake
        /// of the loop skips all work and goes straight back to the cancellation check.
        /// </summary>
        private bool isActive = true;

        /// <summary>
        /// Set to true whenever orders changes or UpdateOrder finishes a message; nothing in this
        /// class resets it.
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// Raised on the background thread after each processed message, while the lock is held.
        /// </summary>
        public event OrderUpdatedEventHandler OrderUpdatedEventHandler;

        /// <summary>
        /// Обработчик счетчика очереди.
        /// </summary>
        private Services.Interfaces.ICounter counter;

        ///<summary>Лог</summary>
        private readonly ILog logger;

        /// <summary>
        /// Обновлятор очереди.
        /// </summary>
        private readonly IUpdater updater;

        /// <summary>
        /// Отправлятор очереди.
        /// </summary>
        private readonly ISender sender;

        /// <summary>
        /// Необходимо отправить новое значние счетчика
        /// </summary>
        private bool needToSendCount;

        /// <summary>
        /// Признак уже сделанного диспоузинга.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="logger">Логгер.</param>
        /// <param name="updater">Обновлятор.</param>
        /// <param name="counter">Счетчик.</param>
        /// <param name="sender">Отправлятор.</param>
        /// <exception cref="Exception"/>
        [method:System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",MessageId = "updater")]
        [method:System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "counter")]
        public ProcessingQueueLevel(ILog logger, IUpdater updater, Services.Interfaces.ICounter counter, ISender sender = null)
        {
            // The counter is used without a null check in Processing, UpdateOrder and Dispose, so
            // it must be supplied.
            this.counter = counter;
            this.updater = updater;
            this.sender = sender;
            this.logger = logger;
            cancellationToken = cancellationSource.Token;
            // The loop starts at once. The event was created signalled, so the first WaitOne
            // returns immediately and the first pass records the counter's starting value.
            processingTask = Task.Factory.StartNew(Processing, cancellationToken);

            // Counter changes only matter for SendCount, which needs a sender, so the handler is
            // attached only when there is one. Dispose detaches it either way; removing a handler
            // that was never added does nothing.
            if (sender != null)
                counter.ChangedEventHandler += CounterChangedEventHandler;
        }

        /// <summary>
        /// Only wakes the loop. The comparison of counter.Count with the last seen value is done in
        /// Processing.
        /// </summary>
        private void CounterChangedEventHandler()
        {
            // Сигнализируем о том, что данные были обновлены, нужно проверить на необходимость отправки
            processingAutoResetEvent.Set();
        }

        /// <summary>
	    /// Деструктор.
	    /// </summary>
	    ~ProcessingQueueLevel()
        {
            // The finalizer passes false, so only the flags are set; the event, the token source
            // and the task are left alone.
            Dispose(false);
        }

        /// <summary>
        /// Добавить в очередь обновленный заказ.
        /// </summary>
        /// <param name="message">Сообщение.</param>
        public void Add(KvsOrderDto message)
        {
            // Помещаем сообщение в очередь
            lock (locker)
            {
                queue.Enqueue(message);
            }

            // Сигнализируем о том, что данные были обновлены, нужно проверить очередь а возможно и обработать добавленную запись
            processingAutoResetEvent.Set();
        }


        /// <summary>
        /// Returns true if the order is held by its Id, if its GroupId is itself a held key, if a
        /// queued message has the same Id or satisfies IsMulti, or if any held order has the same
        /// GroupId. Example: a message with GroupId 7, where one held order also has GroupId 7
        /// under another Id, gets true from the final scan.
        /// </summary>
        public bool OrderContains(KvsOrderDto orderOrMessage)
        {
            bool result = false;
            // Проверяем уже загруженные заказы
            lock (locker)
            {
                // GroupId is looked up as an order key, so a held order whose Id equals this group
                // id counts as a match.
                if (!orders.Contains(orderOrMessage.Id) && (!orderOrMessage.GroupId.HasValue || !orders.Contains(orderOrMessage.GroupId)))
                {
					// The queue is only searched when neither key lookup matched.
					result = queue.Where(a => a.Id == orderOrMessage.Id || orderOrMessage.IsMulti(a)).ToList().Any();
                }
                else
                {
                    result = true;
                }
                // The GroupId scan over held orders runs only when nothing has matched yet and a
                // GroupId is present.
                if (!result && orderOrMessage.GroupId != null)
                {
                    foreach (var keyRec in orders.Values)
                    {
                        if (((KvsOrderDto)keyRec).GroupId == orderOrMessage.GroupId)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the references under the lock, so the caller can iterate without holding it. The
        /// list contains the same order instances as the collection.
        /// </summary>
        public List<KvsOrderDto> GetOrders()
        {
            var orderList = new List<KvsOrderDto>();
            lock (locker)
            {
                foreach (KvsOrderDto o in orders.Values)
                {
                    orderList.Add(o);
                }
            }
            return orderList;
        }

        /// <summary>
        /// Each order goes into exactly one list, and PaymentTime is checked before SaveTime. An
        /// order with both times set goes to paymentOrders.
        /// </summary>
        public void GetOrdersByGroups(out List<KvsOrderDto> paymentOrders, out List<KvsOrderDto> savedOrders, out List<KvsOrderDto> otherOrders)
        {
            paymentOrders = new List<KvsOrderDto>();
            otherOrders = new List<KvsOrderDto>();
            savedOrders = new List<KvsOrderDto>();

            lock (locker)
            {
                foreach (KvsOrderDto o in orders.Values)
                {
                    if (o.PaymentTime != null)
                    {
                        paymentOrders.Add(o);
                    }
                    else
                    {
                        if (o.SaveTime != null)
                        {
                            savedOrders.Add(o);
                        }
                        else
                        {
                            otherOrders.Add(o);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Same as the three-list overload, except IsParkingOrder is checked first. A parked order
		/// that has a PaymentTime goes to parkingOrders.
		/// </summary>
		public void GetOrdersByGroups(out List<KvsOrderDto> paymentOrders, out List<KvsOrderDto> savedOrders, out List<KvsOrderDto> otherOrders, out List<KvsOrderDto> parkingOrders)
		{
			paymentOrders = new List<KvsOrderDto>();
			parkingOrders = new List<KvsOrderDto>();
			otherOrders = new List<KvsOrderDto>();
			savedOrders = new List<KvsOrderDto>();

			lock (locker)
			{
				foreach (KvsOrderDto o in orders.Values)
				{
					if (o.IsParkingOrder)
					{
						parkingOrders.Add(o);
					}
					else if (o.PaymentTime != null)
					{
						paymentOrders.Add(o);
					}
					else
					{
						if (o.SaveTime != null)
						{
							savedOrders.Add(o);
						}
						else
						{
							otherOrders.Add(o);
						}
					}
				}
			}
		}

		/// <summary>
		/// Получить сообщения об обновление заказа.
		/// </summary>
		/// <param name="order">Заказ, по которому нужно получить сообщения об обновлении.</param>
		/// <param name="orderMessages">Сообщения об обновление заказа.</param>
		/// <param name="childrenOrders">Заказы предмета обновления.</param>
		/// <param name="childrenMessages">Сообщения об обновлении дочерних заказов.</param>
		/// <returns>Возвращает заказ.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public KvsOrderDto PullOrder(KvsOrderDto order, out List<KvsOrderDto> orderMessages, out List<KvsOrderDto> childrenOrders, out List<KvsOrderDto> childrenMessages)
        {
            // The out lists are always assigned, even when the order is not held.
            orderMessages = new List<KvsOrderDto>();
            KvsOrderDto ret = null;
            lock (locker)
            {
                // Находим заказ и удаляем его из списка
                if (orders.Contains(order.Id))
                {
                    // The lookup uses only the exact Id. If nothing matches, ret stays null and no
                    // queued message for that Id is touched.
                    ret = orders[order.Id] as KvsOrderDto;
                    orders.Remove(ret.Id);
                    IsChanged = true;
                }

                // Обрабатываем все сообщения, относящиеся к изымаемому заказу (удалению)
                if (ret != null && queue.ToList().FirstOrDefault(a => a.Id == ret.Id) != null)
                {
                    KvsOrderDto message;
                    // The queue is drained completely. Messages for other orders are kept in their
                    // original order and enqueued again afterwards; messages for the pulled order
                    // are handed to the caller.
                    var other = new Queue<KvsOrderDto>();
                    while (queue.Count > 0)
                    {
                        if (queue.TryDequeue(out message))
                            if (message.Id != ret.Id)
                                other.Enqueue(message);
                            else
                                // Добавляем сообщение в массив сообщений при удалении заказа
                                orderMessages.Add(message);
                    }
                    while (other.Count > 0)
                    {
                        queue.Enqueue(other.Dequeue());
                    }
                }

                // Изымаем все дочерние заказы (разделенные на группы) из коллекции транзитных заказов и сообщений к ним
                if (ret != null)
                {
                    // Split children are pulled only when the parent was found; otherwise both
                    // child lists are empty.
                    childrenOrders = PullChildOrders(ret, out childrenMessages);
                }
                else
                {
                    childrenOrders = new List<KvsOrderDto>();
                    childrenMessages = new List<KvsOrderDto>();
                }
            }
            return ret;
        }

        /// <summary>
        /// Запихнуть заказы и сообщения в очередь.
        /// </summary>
        /// <param name="orders">Заказ.</param>
        /// <param name="messages">Сообщения.</param>
        public void PushOrders(KvsOrderDto[] orders, List<KvsOrderDto> messages)
        {
            // OrderedDictionary.Add throws on a duplicate Id. The error is logged and rethrown, so
            // orders added before the duplicate stay in the collection, messages are not enqueued
            // and the loop is not signalled.
            lock (locker)
            {
                // An empty array leaves IsChanged unchanged, but the messages are still enqueued.
                if (orders.Length > 0)
                {
                    foreach (var order in orders)
                    {
                        try
                        {
                            this.orders.Add(order.Id, order);
                        }
                        catch (Exception e)
                        {
                            if (logger != null) logger.Error($"{e.Message} {e.StackTrace}");
                            throw;
                        }
                    }

                    IsChanged = true;
                }

                foreach (var msg in messages)
                {
                    queue.Enqueue(msg);
                }
            }
            // Сигнализируем о том, что данные были обновлены, нужно проверить очередь а возможно и обработать добавленную запись
            processingAutoResetEvent.Set();
        }

        /// <summary>
        /// Выполнение метода в результате которого в очереди останутся очередные заказы, которые должнф получить клиент.
        /// </summary>
        /// <param name="action">Метод.</param>
        public void SafeAction(Action action)
        {
            // Runs the caller's action under the lock, so the loop and every other locked member
            // wait until it returns. An action that waits for the loop thread would therefore
            // never finish.
            lock (locker)
            {
                action();
            }
        }

        #region private methods

        /// <summary>
        /// Обработать сообщения в очереди.
        /// </summary>
        private void Processing()
        {
            // Errors from individual messages are caught in UpdateOrder. Anything that escapes to
            // this catch ends the loop for good after being logged.
            try
            {
                int count = 0;
                // Holds later queued messages that were already applied in place of an earlier
                // message with the same Id. When one of them is dequeued, it is matched by Equals
                // and taken off this list instead of starting a new lookahead.
                var alreadyAppliedMessages = new List<KvsOrderDto>();

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Ждем появление событий с обновлением заказов
                    processingAutoResetEvent.WaitOne();

                    // After Dispose, a wake does nothing here; the while condition then sees the
                    // cancellation and the loop exits.
                    if (!isActive) continue;
                    // count starts at 0, so a counter that is nonzero at startup flags a send on
                    // the first pass. Example: Count 3 gives needToSendCount true, and count
                    // becomes 3.
                    needToSendCount = count != counter.Count;
                    count = counter.Count;

                    // Обрабатываем поступившие данные об обновлениях заказа
                    while (queue.Count > 0)
                    {
                        // The lock is taken per message, so readers and PullOrder can get in
                        // between two messages.
                        lock (locker)
                        {
                            KvsOrderDto message;
                            // A null message is dequeued and dropped without being applied.
                            if (queue.TryDequeue(out message) && message != null)
                            {
                                if (sender != null)
                                {
                                    if (alreadyAppliedMessages.Contains(message))
                                    {
                                        alreadyAppliedMessages.Remove(message);
                                        continue;
                                    }
                                    else
                                    {
                                        // Takes a snapshot of the messages still queued with the
                                        // same Id. Only done when there is a sender.
                                        var removedOrders = queue.ToList().Where(x => x.Id == message.Id).ToList();
                                        if (removedOrders.Any())
                                        {
                                            // ConcurrentQueue enumerates in FIFO order, so Last is
                                            // the most recently queued message for this Id; it is
                                            // applied instead of the dequeued one.
                                            message = removedOrders.Last();
                                            alreadyAppliedMessages.AddRange(removedOrders);
                                        }
                                    }
                                }

                                // Every dequeued non-null message not already applied reaches
                                // UpdateOrder, with the lock held.
                                UpdateOrder(message);
                            }

                        }
                    }

                    // Cleared after the drain, so no entries carry over into the next wake.
                    if (alreadyAppliedMessages.Any())
                        alreadyAppliedMessages.Clear();

                    // Отправляем количество заказов, если оно изменилось
                    if (sender == null || !needToSendCount) continue;
                    // needToSendCount may already be false at this point if a successful Send
                    // inside UpdateOrder cleared it; the count is then not sent separately.
                    lock (locker)
                    {
                        try
                        {
                            SendCount();
                        }
                        catch (Exception e)
                        {
                            logger?.Error($"{e.Message} {e.StackTrace}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The loop is not restarted after this, so later messages stay in the queue.
                if (logger != null) logger.Error($"{e.Message} {e.StackTrace}");
            }
        }

        /// <summary>
        /// Creates an order only for an unknown Id whose message carries routing actions. For a
        /// known Id it replaces the order or, when the updater returns null, removes it. Exceptions
        /// are logged and swallowed so one message cannot stop the loop.
        /// </summary>
        private void UpdateOrder(KvsOrderDto message)
        {
            bool sendOrders = false;

            try
            {
                // Попытка обработки заказа
                if (!orders.Contains(message.Id))
                {
                    // Заказ отсутствует в списке
                    if ((message.RoutingData != null) && (message.RoutingData.actions != null) &&
                        (message.RoutingData.actions.Count > 0))
                    {
                        // Только первое сообщение в жизни заказа может содержать действия
                        var order = Update(message);
                        // Returns before IsChanged is set and the event is raised, so a rejected
                        // new order leaves no trace.
                        if (order == null) return;
                        orders.Add(message.Id, order);
                        // Increment happens only after a successful add, and Decrement only after
                        // a removal, so the counter follows the number of orders added and removed
                        // here.
                        counter.Increment();
                        sendOrders = true;
                    }
                }
                else
                {
                    // Заказ присутствует в списке
                    var order = orders[message.Id] as KvsOrderDto;
                    var newOrder = Update(order, message);
                    if (newOrder == null)
                    {
                        // После обновления заказа он должен быть удален, удаляем его
                        orders.Remove(message.Id);
                        counter.Decrement();
                        sendOrders = true;
                    }
                    else
                    {
                        // Assigning through the indexer to an existing key keeps the order's
                        // position in the OrderedDictionary.
                        orders[message.Id] = newOrder;
                        sendOrders = true;
                    }
                }

                // A message for an unknown order without actions leaves sendOrders false, but
                // IsChanged is still set and the event is still raised.
                if (sendOrders)
                {
                    Send();
                }

                IsChanged = true;

                if (OrderUpdatedEventHandler != null)
                    OrderUpdatedEventHandler();
            }
            catch (Exception e)
            {
                logger?.Error($"{e.Message} {e.StackTrace}");
            }
        }

        /// <summary>
        /// Обновить заказ.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="updateData">Обновленный заказ.</param>
        private KvsOrderDto Update(KvsOrderDto order, KvsOrderDto updateData = null)
        {
            // With no updater this returns null, so new orders are never added and a held order is
            // removed on its next message.
            KvsOrderDto ret = null;
            if (updater != null)
            {
                // The updater gets the live orders collection while the lock is held.
                ret = updater.Update(order, orders, updateData);
            }
            return ret;
        }

        /// <summary>
        /// Отправить сообщение о всех обновления заказов.
        /// </summary>
        public void Send()
        {
            // если есть отправлятор
            if (sender != null)
            {
                // Отправляем готовые заказы
                // Если все отправленно успешно то считаем счетчик отправленным
                bool success;
                // Public callers reach the sender under the same lock as the loop. When Send is
                // called from UpdateOrder, the lock is simply taken again.
                lock (locker)
                {
                    success = sender.Send(orders);
                    // A successful send of the full collection counts as having sent the count
                    // too, so the loop skips SendCount.
                    if (success) needToSendCount = false;
                }
            }
        }

        /// <summary>
        /// Отправить количество заказов учитывается в очереди.
        /// </summary>
        private void SendCount()
        {
            // Called from Processing with the lock held.
            if (sender == null) return;
            sender.SendOrdersCount();
            needToSendCount = false;
        }

        /// <summary>
        /// Метод для изъятия всех дочерних заказов (разделенные на группы) из коллекции транзитных заказов и сообщений к ним.
        /// </summary>
        /// <param name="parentOrder">Заказ, по которому нужно получить дочерние заказы.</param>
        /// <param name="messagesForOrders">Сообщения об обновлении дочерних заказов.</param>
        /// <returns>Возвращает заказы.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        private List<KvsOrderDto> PullChildOrders(KvsOrderDto parentOrder, out List<KvsOrderDto> messagesForOrders)
        {
            // Called only from PullOrder, which already holds the lock.
            messagesForOrders = new List<KvsOrderDto>();
            var childrenList = new List<KvsOrderDto>();

            // Изымаем заказы, разделенные на группы
            if (orders.Count > 0)
            {
                // Children are collected first and removed afterwards, because removing entries
                // while enumerating orders.Values would throw InvalidOperationException.
                foreach (var order in orders.Values)
                        if (parentOrder.IsMulti((KvsOrderDto) order))
                            childrenList.Add((KvsOrderDto) order);
                foreach (var childOrder in childrenList)
                    orders.Remove(childOrder.Id);
            }

            // Изымаем сообщения, относящиеся к заказам, разделенным на группы
            if (queue.Count > 0 && queue.ToList().Any(o => parentOrder.IsMulti(o)))
            {
                KvsOrderDto message;
                var other = new Queue<KvsOrderDto>();
                while (queue.Count > 0)
                {
                    // A failed TryDequeue just re-checks Count.
                    if (!queue.TryDequeue(out message)) continue;
                    if (parentOrder.IsMulti(message))
                        messagesForOrders.Add(message);
                    else
                        other.Enqueue(message);
                }
                // Messages that were kept are put back in their original relative order.
                while (other.Count > 0)
                {
                    queue.Enqueue(other.Dequeue());
                }
            }
            return childrenList;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Очищение.
        /// </summary>
        public void Dispose()
        {
            // Must not be called from the loop thread, for example inside an
            // OrderUpdatedEventHandler handler, because waiting on processingTask would then wait
            // on itself.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Очищение.
        /// </summary>
        /// <param name="disposing">Сигнальник.</param>
        private void Dispose(bool disposing)
        {
            // Cleared before the isDisposed check, so even a repeated Dispose keeps the loop idle.
            isActive = false;
            if (isDisposed)
                return;
            if (disposing)
            {
                try
                {
                    counter.ChangedEventHandler -= CounterChangedEventHandler;

                    // Order matters here. Cancelling first means the Set wakes the loop into an
                    // exit instead of another WaitOne, and the task can only be waited on once it
                    // has been woken.
                    cancellationSource?.Cancel();
                    processingAutoResetEvent?.Set();
                    // An exception thrown by the wait is logged by the catch below.
                    processingTask?.Wait();
                }
                catch (Exception e)
                {
                    if (logger != null) logger.Error($"{e.Message} {e.StackTrace}");
                }
                finally
                {
                    // Runs even if cancelling or waiting failed, so the event and the token source
                    // are always released on the disposing path.
                    processingAutoResetEvent?.Dispose();
                    cancellationSource?.Dispose();
                }
            }
            // Set on both paths, so a later Dispose or the finalizer returns early.
            isDisposed = true;
        }

        #endregion
    }
}
