using System;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public partial class ExternalDataService : IExternalDataService
    {
        /// <summary>
        /// The routing data the balancer last announced for the order, or null.
        /// </summary>
        private T GetKitchenOrderDataFromBalancerNotification<T>(Guid orderId) where T : KitchenOrderExternalDataInfoBase
        {
            return balancerNotificationService?.GetKithenOrderData(orderId) as T;
        }
    }
}
