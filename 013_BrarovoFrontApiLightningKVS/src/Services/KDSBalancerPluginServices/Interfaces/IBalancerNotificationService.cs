/*
 * Declares a disposable source of kitchen order change events that also exposes KitchenOrderData
 * per order id, readable and removable by that id.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces
{
    public interface IBalancerNotificationService : IDisposable
    {
        event EventHandler<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged;
        KitchenOrderData GetKithenOrderData(Guid orderId);
        void RemoveKitchenOrderData(Guid orderId);
    }
}
