/*
 * Records one status change of a kitchen order: time, status and the terminal that set it. It
 * supports equality-style comparison and copying.
 */
using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// История статусов для Order
    /// </summary>
    public class KitchenOrderState : IComparable, ICloneable, IObjectForEqualsOperation
    {
        /// <summary>
        /// Время изменения
        /// </summary>
        public DateTime changed { get; set; }
        /// <summary>
        /// Статус
        /// </summary>
        public KitchenOrderStatus state { get; set; }
        /// <summary>
        /// Терминал, который выставил данный статус
        /// </summary>
        public string terminal { get; set; }

        /// <summary>
        /// Works as an equality check rather than an ordering: 0 means all fields match, -1 means
        /// any difference or a foreign type. For example, changed at 10:00:00 on two different
        /// days, the same state, and terminals "A" and "a" gives 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as KitchenOrderState;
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

        /// <summary>
        /// Returns a new instance with the same three field values, so changing the copy's fields
        /// leaves this one unchanged.
        /// </summary>
        public object Clone()
        {
            var status = new KitchenOrderState
            {
                state = this.state,
                changed = this.changed,
                terminal = this.terminal
            };

            return status;
        }
    }
}
