// Stand-in for the point-of-sale host program (not available): keeps kitchen orders and their
// external data in memory, raises the host's notifications when they change, and passes external
// operations to the plug-ins that serve them (here the balancer and fiscal stand-ins).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.Hosting
{
    public class InMemoryHost : IOperationService, INotificationService
    {
        private readonly ConcurrentDictionary<Guid, KitchenOrder> orders = new ConcurrentDictionary<Guid, KitchenOrder>();
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, string>> externalData =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<string, string>>();
        private readonly ConcurrentDictionary<string, Subject<string>> externalNotifications = new ConcurrentDictionary<string, Subject<string>>();
        private readonly ConcurrentDictionary<(string Service, string Operation), Func<string, string>> externalOperations =
            new ConcurrentDictionary<(string, string), Func<string, string>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<bool> connectionToMainTerminal = new Subject<bool>();
        // Notifications reach the plug-in in the order they are raised, on a thread of their own.
        private readonly EventLoopScheduler notificationThread = new EventLoopScheduler();
        private readonly Terminal terminal = new Terminal { Name = Environment.MachineName };

        /// <summary>
        /// Makes this host the one plug-ins see through PluginContext.
        /// </summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
        }

        /// <summary>
        /// Adds or replaces an order and tells the plug-ins.
        /// </summary>
        public void AddOrUpdateOrder(KitchenOrder order)
        {
            order.Revision++;
            orders[order.Id] = order;
            // The host stamps each order with the time it was created.
            Data(order).TryAdd("CreateTime", DateTime.Now.ToString("O"));
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Updated));
        }

        public void RemoveOrder(Guid id)
        {
            if (orders.TryRemove(id, out var order))
            {
                externalData.TryRemove(id, out _);
                kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Removed));
            }
        }

        /// <summary>
        /// Raises an external notification, as another plug-in does.
        /// </summary>
        public void Publish(string notificationName, string message) => Notification(notificationName).OnNext(message);

        /// <summary>
        /// Lets another plug-in serve an external operation.
        /// </summary>
        public void Serve(string serviceName, string operationName, Func<string, string> handler) =>
            externalOperations[(serviceName, operationName)] = handler;

        public IKitchenOrder TryGetKitchenOrderById(Guid id) => orders.TryGetValue(id, out var order) ? order : null;

        public IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false) => orders.Values.ToList();

        public string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key) =>
            Data(order).TryGetValue(key, out var value) ? value : null;

        public IEnumerable<KeyValuePair<string, string>> GetKitchenOrderAllExternalData(IKitchenOrder order, bool includeItems) =>
            Data(order).Where(pair => includeItems || !pair.Key.Contains('/')).ToList();

        public IEnumerable<KeyValuePair<string, string>> GetKitchenOrderItemAllExternalData(IKitchenOrder order, Guid baseOrderItemId, bool includeDeleted)
        {
            var prefix = baseOrderItemId + "/";
            return Data(order).Where(pair => pair.Key.StartsWith(prefix))
                .Select(pair => new KeyValuePair<string, string>(pair.Key.Substring(prefix.Length), pair.Value)).ToList();
        }

        public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder order, string key, ExternalDataItem item)
        {
            if (Set(Data(order), key, item.Value))
            {
                Changed(order);
            }
        }

        public void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder order, IDictionary<string, ExternalDataItem> orderData,
            IDictionary<Guid, IDictionary<string, ExternalDataItem>> itemsData)
        {
            var data = Data(order);
            var changed = false;
            foreach (var pair in orderData ?? new Dictionary<string, ExternalDataItem>())
            {
                changed |= Set(data, pair.Key, pair.Value.Value);
            }
            foreach (var item in itemsData ?? new Dictionary<Guid, IDictionary<string, ExternalDataItem>>())
            {
                foreach (var pair in item.Value)
                {
                    changed |= Set(data, item.Key + "/" + pair.Key, pair.Value.Value);
                }
            }
            if (changed)
            {
                Changed(order);
            }
        }

        public void DeleteKitchenOrderExternalData(IKitchenOrder order, string key)
        {
            if (Data(order).TryRemove(key, out _))
            {
                Changed(order);
            }
        }

        public IObservable<string> GetExternalNotificationSubscription(string notificationName) =>
            Notification(notificationName).ObserveOn(notificationThread);

        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request,
            ITerminal target, SerializationBinder binder, ISurrogateSelector surrogateSelector)
        {
            if (!externalOperations.TryGetValue((serviceName, operationName), out var handler))
            {
                throw new InvalidOperationException($"No plug-in serves {serviceName}.{operationName} (module {moduleId})");
            }
            return (TResponse)(object)handler(request as string);
        }

        public ITerminal GetHostTerminal() => terminal;

        public HostTerminalSettings GetHostTerminalSettings() => new HostTerminalSettings { IsMainTerminal = true };

        public TerminalsGroup GetHostTerminalsGroup() => new TerminalsGroup { MainTerminal = terminal };

        public bool IsConnectedToMainTerminal() => true;

        public IProductGroup TryGetParentByProduct(IProduct product) => null;

        /// <summary>
        /// One modifier group per dish: the modifiers the host's orders give that dish.
        /// </summary>
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product)
        {
            var modifiers = orders.Values.SelectMany(order => order.Items).Where(item => item.Product?.Number == product?.Number)
                .SelectMany(item => item.Modifiers).Select(modifier => modifier.Product)
                .GroupBy(modifierProduct => (modifierProduct.Number, modifierProduct.Name)).Select(group => group.First()).ToList();
            if (!modifiers.Any())
            {
                return Array.Empty<IGroupModifier>();
            }
            return new IGroupModifier[]
            {
                new GroupModifier
                {
                    ProductGroup = new ProductGroup { Name = product.Name, Number = product.Number },
                    Items = modifiers.Select(modifier => new ChildModifier { Product = modifier }).ToList()
                }
            };
        }

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged.ObserveOn(notificationThread);

        public IObservable<IProduct> ProductChanged => Observable.Never<IProduct>();

        public IObservable<EntityChangedEventArgs<IProductGroup>> ProductGroupChanged => Observable.Never<EntityChangedEventArgs<IProductGroup>>();

        public IObservable<bool> ConnectionToMainTerminalChanged => connectionToMainTerminal.ObserveOn(notificationThread);

        private ConcurrentDictionary<string, string> Data(IKitchenOrder order)
        {
            if (order == null || !orders.ContainsKey(order.Id))
            {
                throw new EntityNotFoundException($"Kitchen order {order?.Id} not found");
            }
            return externalData.GetOrAdd(order.Id, id => new ConcurrentDictionary<string, string>());
        }

        /// <summary>
        /// Stores the value; true when the key is new or held another value.
        /// </summary>
        private static bool Set(ConcurrentDictionary<string, string> data, string key, string value)
        {
            if (data.TryGetValue(key, out var held) && held == value)
            {
                return false;
            }
            data[key] = value;
            return true;
        }

        /// <summary>
        /// An order's external data is part of the order: a change to it is a change to the order.
        /// </summary>
        private void Changed(IKitchenOrder order)
        {
            if (orders.TryGetValue(order.Id, out var held))
            {
                kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(held, EntityEventType.Updated));
            }
        }

        private Subject<string> Notification(string name) => externalNotifications.GetOrAdd(name, n => new Subject<string>());
    }
}
