/*
 * Describes one modifier attached to a dish line (its product, amounts, type and flags) and
 * compares or copies it. CompareTo is the strict check used by
 * KitchenItemProductDto.IsModifiersEquals. IsEqualsModifierWithoutDeleteAndArrowCheck is the
 * looser check that ignores Deleted and IsRight. Both skip the product when the two modifiers are
 * of type Message.
 */
using System;
using System.ComponentModel;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class ModifierDto : IComparable, ICloneable
    {
        public ProductDto Product { get; set; }
        public bool Deleted { get; set; }
        public int Amount { get; set; }
        public int DefaultAmount { get; set; }
        public ModifierType TypeModifier { get; set; }

        [DefaultValue("")]
        public string FastCode { get; set; }
        public bool IsRight { get; set; }

        /// <summary>
        /// The modifier's number, and the number of the dish it belongs to when it is shown apart.
        /// </summary>
        public string Number { get; set; }
        public string ParentModifierNumber { get; set; }

        /// <summary>
        /// Set on a packing-type modifier; such a modifier is not shown as a row.
        /// </summary>
        public string PackageTypeGroupPresentation { get; set; }

        /// <summary>
        /// Returns 0 for equal and -1 otherwise. Number, ParentModifierNumber and
        /// PackageTypeGroupPresentation are not compared.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as ModifierDto;

            if (dto == null)
            {
                return -1;
            }

            if (dto.IsRight != IsRight || dto.Deleted != Deleted || dto.Amount != Amount || dto.DefaultAmount != DefaultAmount || 
                dto.TypeModifier != TypeModifier || !string.Equals(dto.FastCode, FastCode, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            // When both are Message modifiers the product is not looked at, so two messages with
            // different products still compare equal.
            if (dto.TypeModifier == ModifierType.Message && TypeModifier == ModifierType.Message)
            {
                return 0;
            }

            if (dto.Product == null && Product != null)
            {
                return -1;
            }

            if (dto.Product != null && Product == null)
            {
                return -1;
            }

            if (dto.Product != null && Product != null && dto.Product.CompareTo(Product) != 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Runs the same checks as CompareTo except Deleted and IsRight. Throws
        /// NullReferenceException when mod is null.
        /// </summary>
        public bool IsEqualsModifierWithoutDeleteAndArrowCheck(ModifierDto mod)
        {
            if (mod.Amount != Amount || mod.DefaultAmount != DefaultAmount || mod.TypeModifier != TypeModifier || !string.Equals(mod.FastCode, FastCode, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (mod.TypeModifier == ModifierType.Message && TypeModifier == ModifierType.Message)
            {
                return true;
            }

            if (mod.Product == null && Product != null)
            {
                return false;
            }

            if (mod.Product != null && Product == null)
            {
                return false;
            }

            if (mod.Product != null && Product != null && mod.Product.CompareTo(Product) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies only the amounts, flags, type and FastCode. Product is left null, and
        /// KitchenItemProductDto.Clone clones it separately.
        /// </summary>
        public object Clone()
        {
            var item = new ModifierDto
            {
                Amount = Amount,
                DefaultAmount = DefaultAmount,
                Deleted = Deleted,
                FastCode = FastCode,
                IsRight = IsRight,
                TypeModifier = TypeModifier,
            };

            return item;
        }
    }
}
