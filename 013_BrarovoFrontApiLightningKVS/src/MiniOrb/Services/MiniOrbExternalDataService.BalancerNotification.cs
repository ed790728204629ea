using System;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services
{
    public partial class MiniOrbExternalDataService : IMiniOrbExternalDataService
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
