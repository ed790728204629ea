// Stand-in for the host program's plug-in API (Brarovo.Front.Api): the operations and
// notifications a plug-in calls. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api
{
    public interface IOperationService
    {
        /// <summary>
        /// Null when the host holds no such order.
        /// </summary>
        IKitchenOrder TryGetKitchenOrderById(Guid id);

        IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false);

        string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key);

        IEnumerable<KeyValuePair<string, string>> GetKitchenOrderAllExternalData(IKitchenOrder order, bool includeItems);

        IEnumerable<KeyValuePair<string, string>> GetKitchenOrderItemAllExternalData(IKitchenOrder order, Guid baseOrderItemId, bool includeDeleted);

        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder order, string key, ExternalDataItem item);

        void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder order, IDictionary<string, ExternalDataItem> orderData,
            IDictionary<Guid, IDictionary<string, ExternalDataItem>> itemsData);

        void DeleteKitchenOrderExternalData(IKitchenOrder order, string key);

        IObservable<string> GetExternalNotificationSubscription(string notificationName);

        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request,
            ITerminal target, SerializationBinder binder, ISurrogateSelector surrogateSelector);

        ITerminal GetHostTerminal();

        HostTerminalSettings GetHostTerminalSettings();

        TerminalsGroup GetHostTerminalsGroup();

        bool IsConnectedToMainTerminal();

        IProductGroup TryGetParentByProduct(IProduct product);

        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }

        IObservable<IProduct> ProductChanged { get; }

        IObservable<EntityChangedEventArgs<IProductGroup>> ProductGroupChanged { get; }

        IObservable<bool> ConnectionToMainTerminalChanged { get; }
    }

    public class HostTerminalSettings
    {
        public bool IsMainTerminal { get; set; }
    }

    public class TerminalsGroup
    {
        public ITerminal MainTerminal { get; set; }
    }
}
