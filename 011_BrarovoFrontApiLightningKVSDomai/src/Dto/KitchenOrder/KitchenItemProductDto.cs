/*
 * Holds one dish line of a kitchen order, with its product, size and modifiers, and tests two such
 * lines for equality field by field. CompareTo passes the product, size and modifier checks to
 * ProductDto, ProductSizeDto and IsModifiersEquals. Clone builds a copy whose product and
 * modifiers are new objects. KvsOrderDto compares and copies its Items through these methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class KitchenItemProductDto : KitchenItemDto, IComparable, ICloneable, IKvsObjectForEqualsOperation
    {
        public Guid Id { get; set; }
        public int Amount { get; set; }
        public ProductDto Product { get; set; }
        public List<ModifierDto> Modifiers { get; set; }

        [DefaultValue("")]
        public string BackgroundColor { get; set; }

        [DefaultValue("")]
        public string FastCode { get; set; }

        [DefaultValue("")]
        public string ParentFastCode { get; set; }

        public ProductSizeDto Size { get; set; }

        public bool IsDown { get; set; }

        [DefaultValue("")]
        public string ComboTag { get; set; }

        /// <summary>
        /// Works as an equality test, not an ordering. It returns 0 only when every checked field
        /// matches, and -1 otherwise, including for null or an object of another type, so it never
        /// returns a positive value. Deleted and PrintTime come from the base KitchenItemDto;
        /// CookingPlace is not compared, although Clone copies it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as KitchenItemProductDto;

            if (dto == null)
            {
                return -1;
            }

            // Id, Amount and the flags must match exactly. ParentFastCode is compared here with
            // ordinal != before the case-insensitive check below, so "abc" against "ABC" already
            // returns -1 at this step.
            if (dto.Id != Id || dto.Amount != Amount || dto.ParentFastCode != ParentFastCode || dto.IsDown != IsDown || dto.Deleted != Deleted || dto.PrintTime != PrintTime)
            {
                return -1;
            }

            // These text fields are compared ignoring case in the current culture, so "#FFAA00"
            // equals "#ffaa00". A null value equals only another null.
            if (!string.Equals(ComboTag, dto.ComboTag, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(BackgroundColor, dto.BackgroundColor, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(FastCode, dto.FastCode, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(ParentFastCode, dto.ParentFastCode, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            // A product present on one side only makes the lines differ; two null products count
            // as equal and the checks go on.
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

            // Modifiers are matched without regard to their order in the list; see
            // IsModifiersEquals.
            if (!IsModifiersEquals(dto.Modifiers))
            {
                return -1;
            }

            // Size uses the same null handling as Product: null on both sides passes, null on one
            // side fails.
            if (dto.Size == null && Size != null)
            {
                return -1;
            }

            if (dto.Size != null && Size == null)
            {
                return -1;
            }

            if (dto.Size != null && Size != null && dto.Size.CompareTo(Size) != 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Returns true when both lists are null, or when they have the same count and each
        /// modifier here pairs with a distinct, equal modifier in the other list. Example: [A, B]
        /// against [B, A] is true. [A, A] against [A, B] is false, because the second A finds its
        /// only partner already used.
        /// </summary>
        public bool IsModifiersEquals(List<ModifierDto> itemModifiers)
        {
            if (Modifiers != null && itemModifiers == null)
            {
                return false;
            }

            if (Modifiers == null && itemModifiers != null)
            {
                return false;
            }

            if (Modifiers != null && itemModifiers != null)
            {
                if (Modifiers.Count != itemModifiers.Count)
                {
                    return false;
                }

                if (!Modifiers.Any() && !itemModifiers.Any())
                {
                    return true;
                }

                var result = false;
                // Works on a copy so that matched modifiers can be removed without changing the
                // caller's list.
                var remainingModifiers = new List<ModifierDto>(itemModifiers);

                // Each modifier is looked up by Product.Number among the not yet matched ones and
                // must compare equal; a matched counterpart is not used again.
                foreach (var modifier in Modifiers)
                {
                    // Modifiers with no product both have a null Number and can still be paired,
                    // because Equals(null, null) is true.
                    var secondModifier = remainingModifiers.FirstOrDefault(m => Equals(m.Product?.Number, modifier.Product?.Number) && modifier.CompareTo(m) == 0);
                    result = secondModifier != null && remainingModifiers.Remove(secondModifier);

                    if (!result)
                    {
                        return false;
                    }
                }

                // This is reached only after at least one successful match, so result is true
                // here.
                return result;
            }

            return true;
        }

        /// <summary>
        /// Like IsModifiersEquals, but ignores Deleted and IsRight. Each modifier is paired with
        /// the first modifier in the other list that has the same product Number, and the two are
        /// checked with ModifierDto.IsEqualsModifierWithoutDeleteAndArrowCheck.
        /// </summary>
        public bool IsEqualsModifiersWithoutDeleteAndArrowCheck(List<ModifierDto> itemModifiers)
        {
            if (Modifiers != null && itemModifiers == null)
            {
                return false;
            }

            if (Modifiers == null && itemModifiers != null)
            {
                return false;
            }

            if (Modifiers != null && itemModifiers != null)
            {
                if (Modifiers.Count != itemModifiers.Count)
                {
                    return false;
                }

                if (!Modifiers.Any() && !itemModifiers.Any())
                {
                    return true;
                }

                var result = false;

                foreach (var modifier in Modifiers)
                {
                    // Matched modifiers are not removed, so one counterpart can serve several
                    // modifiers: [A, A] against [A, B] passes when both A modifiers equal the
                    // first A. Only the first modifier with that Number is tried.
                    var itemModifier = itemModifiers.FirstOrDefault(m => Equals(m.Product?.Number, modifier.Product?.Number));

                    // When no match is found, the lists differ.
                    result = itemModifier != null && modifier.IsEqualsModifierWithoutDeleteAndArrowCheck(itemModifier);

                    if (!result)
                    {
                        return false;
                    }
                }

                return result;
            }

            return true;
        }

        /// <summary>
        /// Builds a copy with new ProductDto and ModifierDto objects. Size is shared with the
        /// source, since ProductSizeDto has no Clone. Modifiers is a non-null list in the copy even
        /// when the source's list is null.
        /// </summary>
        public object Clone()
        {
            var item = new KitchenItemProductDto
            {
                Amount = Amount ,
                BackgroundColor = BackgroundColor ,
                ComboTag = ComboTag ,
                CookingPlace = CookingPlace ,
                Deleted = Deleted ,
                FastCode = FastCode ,
                Id = Id ,
                IsDown = IsDown ,
                ParentFastCode = ParentFastCode ,
                PrintTime = PrintTime ,
                Size = Size,
                Modifiers = new List<ModifierDto>()
            };

            if (Product != null)
            {
                item.Product = Product.Clone() as ProductDto;
            }

            if (Modifiers == null)
            {
                return item;
            }

            foreach (var modifierDto in Modifiers)
            {
                // ModifierDto.Clone leaves Product unset, so the product is cloned and attached
                // here. A clone that fails the cast is skipped.
                var modifier = modifierDto.Clone() as ModifierDto;

                if (modifier != null)
                {
                    if (modifierDto.Product != null)
                    {
                        modifier.Product = modifierDto.Product.Clone() as ProductDto;
                    }

                    item.Modifiers.Add(modifier);
                }
            }

            return item;
        }
    }
}
