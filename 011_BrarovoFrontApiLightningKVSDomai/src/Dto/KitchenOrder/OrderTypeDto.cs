/*
 * Describes the type of an order with its display colors, and compares or copies it. KvsOrderDto
 * uses both when it compares and clones orders.
 */
using System;
using System.ComponentModel;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class OrderTypeDto : IComparable, ICloneable
    {
        [DefaultValue("")]
        public string OrderType { get; set; }
        public int Number { get; set; }
        public OrderServiceType OrderServiceType { get; set; }

        [DefaultValue("")]
        public string SpecialTextColor { get; set; }

        [DefaultValue("")]
        public string BackgroundColor { get; set; }

        [DefaultValue("")]
        public string OutOfTurnType { get; set; }

        /// <summary>
        /// Returns 0 when Number is equal and the text fields match ignoring case in the current
        /// culture, otherwise -1. OrderServiceType is not compared, so two types that differ only
        /// there count as equal, although Clone copies it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as OrderTypeDto;

            if (dto == null)
            {
                return -1;
            }

            if (!string.Equals(dto.OrderType, OrderType, StringComparison.CurrentCultureIgnoreCase) || dto.Number != Number ||
                !string.Equals(dto.SpecialTextColor, SpecialTextColor, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.BackgroundColor, BackgroundColor, StringComparison.CurrentCultureIgnoreCase) || !string.Equals(dto.OutOfTurnType, OutOfTurnType, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Copies all six properties. They are strings, an int and an enum, so the copy shares
        /// nothing that can be changed in place.
        /// </summary>
        public object Clone()
        {
            var item = new OrderTypeDto
            {
                OrderType = OrderType,
                Number = Number,
                OrderServiceType = OrderServiceType,
                SpecialTextColor = SpecialTextColor,
                BackgroundColor = BackgroundColor,
                OutOfTurnType = OutOfTurnType
            };

            return item;
        }
    }
}
