/*
 * Identifies a product by Id, names and Number, with a field-by-field equality test and a copy.
 */
using System;
using System.ComponentModel;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class ProductDto : IComparable, ICloneable
    {
        public Guid Id { get; set; }

        [DefaultValue("")]
        public string Name { get; set; }

        [DefaultValue("")]
        public string FullName { get; set; }
        
        [DefaultValue("")]
        public string KitchenName { get; set; }
        
        [DefaultValue("")]
        public string Number { get; set; }
        
        /// <summary>
        /// Returns 0 only when Id matches exactly and the three names and Number match ignoring
        /// case in the current culture, so "Burger" equals "BURGER". Otherwise it returns -1, also
        /// for null or an object of another type.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as ProductDto;

            if (dto == null)
            {
                return -1;
            }

            if (dto.Id != Id || !string.Equals(dto.Name, Name, StringComparison.CurrentCultureIgnoreCase) || 
                !string.Equals(dto.FullName, FullName, StringComparison.CurrentCultureIgnoreCase) || !string.Equals(dto.KitchenName, KitchenName,StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.Number, Number, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Copies all five properties. Each is a string or a Guid, so the copy shares nothing that
        /// can be changed in place.
        /// </summary>
        public object Clone()
        {
            var item = new ProductDto
            {
                FullName = FullName,
                Id = Id,
                Number = Number,
                KitchenName = KitchenName,
                Name = Name,
            };

            return item;
        }
    }
}
