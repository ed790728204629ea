/*
 * Decides from two order ids and their optional group ids whether the orders belong together as a
 * group.
 */
using Brarovo.Front.Api.Lightning.Domain.Entities;
using System;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Helpers
{
    public class MultiOrderHelper
    {
        /// <summary>
        /// Является заказ групповым
        /// </summary>
        public static bool IsMulti(Guid orderId1, Guid orderId2, Guid? orderGroupId1, Guid? orderGroupId2)
        {
            if ((orderId1 == orderGroupId2) || (orderId2 == orderGroupId1))
                return true;

            // Without this check two orders with no group would match, since null equals null.
            if (orderGroupId1 == null)
                return false;

            return orderGroupId1 == orderGroupId2;
        }
    }
}
