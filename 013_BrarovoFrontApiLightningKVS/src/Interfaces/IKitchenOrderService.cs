/*
 * Disposable contract that handles kitchen order changes. Update has a direct form and an
 * event-handler form that also takes a sender.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IKitchenOrderService : IDisposable {
        void Activated();
        void Update(EntityChangedEventArgs<IKitchenOrder> obj);
        void Update(object o, EntityChangedEventArgs<IKitchenOrder> e);
    }
}
