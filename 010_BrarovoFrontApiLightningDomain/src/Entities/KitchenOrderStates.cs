using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	/// <summary>
	/// Stores history of order and history of order items for Order.
	/// </summary>
	public class KitchenOrderStates : KitchenOrderExternalDataInfoBase
    {
        /// <summary>
        /// Order statuses history
        /// </summary>
        public List<KitchenOrderState> states { get; set; }
        /// <summary>
        /// Order items statuses history
        /// </summary>
        public List<ItemStates> item_states { get; set; }
    }

    /// <summary>
    /// Per-item history; CompareTo returns 0 only when identity, name, quantity and history all
    /// match, and -1 otherwise.
    /// </summary>
    public class ItemStates : Item, IComparable, ICloneable, IObjectForEqualsOperation
	{
		/// <summary>
		/// Order item statuses history
		/// </summary>
		public List<KitchenOrderItemState> states { get; set; }
		public double productQty { get; set; }

		public int CompareTo(object obj)
		{
			var other = obj as ItemStates;
			if (other == null)
			{
				return -1;
			}

			if (other.productId != productId ||
				other.id != id ||
				!string.Equals(other.name, name, StringComparison.CurrentCultureIgnoreCase) ||
				other.productQty != productQty)
			{
				return -1;
			}

			if (!Extensions.IsEquals(states, other.states))
			{
				return -1;
			}

			return 0;
		}

		public object Clone()
		{
			var itemStates = new ItemStates {productQty = productQty, id = id, productId = productId, name = name, states = new List<KitchenOrderItemState>()};
			// Throws if states is null.
			foreach (var state in states)
			{
				// History entries without a terminal are dropped from the copy, so a clone can
				// compare unequal to its source.
				if (!string.IsNullOrWhiteSpace(state.terminal))
				{
					itemStates.states.Add(state.Clone() as KitchenOrderItemState);
				}
			}

			return itemStates;
		}
	}

	/// <summary>
	/// Base class for kitchen order.
	/// </summary>
	public abstract class KitchenOrderExternalDataInfoBase
	{
		protected KitchenOrderExternalDataInfoBase()
		{
		}
	}
}
