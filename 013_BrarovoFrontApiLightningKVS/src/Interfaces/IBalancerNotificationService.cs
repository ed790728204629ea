/*
 * Disposable source of kitchen order change events that also looks up and removes KitchenOrderData
 * keyed by order Guid.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IBalancerNotificationService : IDisposable {
        event EventHandler<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged;

        KitchenOrderData GetKithenOrderData(Guid orderId);
        void RemoveKitchenOrderData(Guid orderId);
    }
}
