/*
 * Disposable contract with Activated and an event-handler-shaped Update for kitchen order changes.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Interfaces {
    public interface IMiniOrbKitchenOrderService : IDisposable {
        void Activated();
        void Update(object o, EntityChangedEventArgs<IKitchenOrder> e);
    }
}
