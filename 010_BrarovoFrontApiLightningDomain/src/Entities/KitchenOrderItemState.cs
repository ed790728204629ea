/*
 * Records one status change of a kitchen order item: when it happened, which status, and which
 * terminal set it. It also provides an equality-style comparison and copying.
 */
using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	/// <summary>
	/// История для KitchenOrderItems
	/// </summary>
	public class KitchenOrderItemState : IComparable, ICloneable, IObjectForEqualsOperation
	{
		/// <summary>
		/// Время изменения
		/// </summary>
		public DateTime changed { get; set; }
		/// <summary>
		/// Статус
		/// </summary>
		public KitchenOrderItemStatus state { get; set; }
		/// <summary>
		/// Терминал, который выставил данный статус
		/// </summary>
		public string terminal { get; set; }
		/// <summary>
		/// Acts as an equality test. It returns 0 only when the time of day of changed (the date is
		/// not compared), state and terminal (case-insensitive, current culture) all match. Any
		/// difference, or an argument that is not a KitchenOrderItemState, gives -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			var other = obj as KitchenOrderItemState;
			if (other == null)
			{
				return -1;
			}

			if (Math.Abs(changed.TimeOfDay.TotalSeconds - other.changed.TimeOfDay.TotalSeconds) > 0 ||
				state != other.state ||
				!string.Equals(terminal, other.terminal, StringComparison.CurrentCultureIgnoreCase))
			{
				return -1;
			}

			return 0;
		}

		public object Clone()
		{
			var status = new KitchenOrderItemState
			{
				state = this.state,
				changed = this.changed,
				terminal = this.terminal
			};

			return status;
		}
	}
}
