/*
 * Holds OrderParkingInfo entries in a list that starts empty instead of null.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class OrdersForParkingInfo 
    {
        public List<OrderParkingInfo> OrderParkingInfo { get; set; } = new List<OrderParkingInfo>();
    }
}
