/*
 * Describes an order for routing: id, number, change time, its items and its current
 * KitchenOrderState.
 */
using System;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    public class RoutingOrder
    {
		public DateTime changed { get; set; }
		public Item[] items { get; set; }
		public Guid orderId { get; set; }
		public int orderNumber { get; set; }
		public KitchenOrderState state { get; set; }
    }
}
