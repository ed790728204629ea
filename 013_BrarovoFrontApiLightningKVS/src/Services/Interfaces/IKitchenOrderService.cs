/*
 * Declares a disposable receiver of kitchen order changes; one Update overload has the
 * sender-plus-args shape of an event handler.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IKitchenOrderService : IDisposable
    {
        void Activated();
        void Update(EntityChangedEventArgs<IKitchenOrder> obj);
        void Update(object o, EntityChangedEventArgs<IKitchenOrder> e);
    }
}
