/*
 * Holds a table's number, name, active flag and section, and supports change checks through
 * CompareTo and copying through Clone.
 */
using System;
using System.ComponentModel;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    public class TableDto : IComparable, ICloneable
    {
        public int Number { get; set; }

        [DefaultValue("")]
        public string Name { get; set; }
        public bool IsActive { get; set; }


        [DefaultValue("")]
        public string RestaurantSection { get; set; }

        /// <summary>
        /// Acts as an equality test rather than an ordering: it returns 0 only when all four
        /// properties match, with names and sections ignoring case in the current culture. Null,
        /// another type or any difference gives -1, and it never returns 1.
        /// </summary>
        public int CompareTo(object obj) {
            if (obj == null) {
                return -1;
            }
            var oTable = obj as TableDto;
            if (oTable == null) {
                return -1;
            }
            if (string.Equals(oTable.Name, Name, StringComparison.CurrentCultureIgnoreCase) == false || string.Equals(oTable.RestaurantSection, RestaurantSection, StringComparison.CurrentCultureIgnoreCase) == false
                    || oTable.IsActive != IsActive || oTable.Number != Number ) {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Copies all four properties into a new object, so later setter calls on either object do
        /// not affect the other.
        /// </summary>
        public object Clone()
        {
            return new TableDto
            {
                IsActive = IsActive,
                Name = Name,
                Number = Number,
                RestaurantSection = RestaurantSection
            };
        }
    }
}
