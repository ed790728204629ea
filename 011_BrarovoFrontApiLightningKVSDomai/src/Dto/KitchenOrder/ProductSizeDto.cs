/*
 * Describes a product size by name, menu index and kitchen name. It has an equality test but no
 * Clone, so KitchenItemProductDto.Clone shares the same instance.
 */
using System;
using System.ComponentModel;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class ProductSizeDto : IComparable
    {
        [DefaultValue("")]
        public string Name { get; set; }

        public int MenuIndex { get; set; }

        [DefaultValue("")]
        public string KitchenName { get; set; }

        /// <summary>
        /// Returns 0 when MenuIndex is equal and both names match ignoring case in the current
        /// culture, otherwise -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as ProductSizeDto;

            if (dto == null)
            {
                return -1;
            }

            if (!string.Equals(dto.Name, Name, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.KitchenName, KitchenName, StringComparison.CurrentCultureIgnoreCase) ||
                dto.MenuIndex != MenuIndex)
            {
                return -1;
            }

            return 0;
        }
    }
}
