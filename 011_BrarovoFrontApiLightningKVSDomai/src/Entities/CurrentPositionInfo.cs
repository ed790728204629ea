/*
 * Caches the state of one dish position on a kitchen order so that a later update can be checked
 * against it. CreateCurrentPositionInfo builds a snapshot from a KitchenItemProductDto, copying
 * its modifiers into ModifierInfo entries and setting IsUp when the amount grew since the previous
 * snapshot. IsModifiersEquals and the GetModifierInfo overloads match an item's incoming modifiers
 * against that cached list, and IsEqualByNumberAndSizeAndTags matches a position by dish.
 * CompareTo acts as an equality test, returning 0 only when every compared field and the modifier
 * list agree, and -1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class CurrentPositionInfo : IComparable, IKvsObjectForEqualsOperation
    {
        #region Properties
        /// <summary>
        /// Гуид блюда-продукта
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Меню индекс блюда-продукта
        /// </summary>
        public int MenuIndex { get; set; }

        /// <summary>
        /// Номер блюда-продукта
        /// </summary>
        public string Number { get; set; } = string.Empty;

        /// <summary>
        /// Блюдо переместили вниз.
        /// </summary>
        public bool IsDown { get; set; }

        /// <summary>
        /// Блюдо переместили вверх.
        /// </summary>
        public bool IsUp { get; set; }

        /// <summary>
        /// Количество одинаковых блюд из заказа, требуемых для готовки
        /// </summary>
        public decimal Count { get; set; }

        /// <summary>
        /// Время печати
        /// </summary>
        public DateTime PrintTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Compared ignoring case both in IsEqualByNumberAndSizeAndTags and in CompareTo; null
        /// against null counts as equal.
        /// </summary>
        public string ComboTag { get; set; }

        /// <summary>
        /// Starts empty; CreateCurrentPositionInfo appends one entry per item modifier, so a
        /// position without modifiers keeps an empty list rather than null.
        /// </summary>
        public IList<ModifierInfo> ModifierInfos { get; set; } = new List<ModifierInfo>();

        /// <summary>
        /// A position passed over when positions are matched by number.
        /// </summary>
        public bool IsSkipPositionInfo { get; set; }

        /// <summary>
        /// A position already matched to an item, so later items look elsewhere.
        /// </summary>
        public bool IsFinalized { get; set; }

        /// <summary>
        /// The same dish: product number, combo tag (ignoring case) and, when the item has a size,
        /// its menu index.
        /// </summary>
        public bool IsEqualByNumberAndSizeAndTags(KitchenItemProductDto item)
        {
            // A null item gives false; with a null Product the number is compared against null,
            // which fails for the default empty Number. Example: an item whose size has MenuIndex
            // 2 matches only a position with MenuIndex 2, while a sizeless item ignores MenuIndex.
            return item != null && Number == item.Product?.Number
                   && string.Equals(ComboTag, item.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                   && (item.Size == null || MenuIndex == item.Size.MenuIndex);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Проверяет, совпадает ли список модификаторов из кэша с переданным списком продуктов
        /// </summary>
        /// <param name="productModifierInfos">Список модификаторов одного айтема</param>
        public bool IsModifiersEquals(IList<ModifierDto> productModifierInfos)
        {
            // Null and empty are not the same here: a null cache against an empty incoming list
            // returns false at the checks below.
            if (ModifierInfos == null && productModifierInfos == null)
            {
                return true;
            }

            if (ModifierInfos == null && productModifierInfos != null)
            {
                return false;
            }

            if (ModifierInfos != null && productModifierInfos == null)
            {
                return false;
            }

            // Counts must match before any lookup, so an extra or missing modifier fails at once.
            if ((ModifierInfos != null && productModifierInfos != null) && (ModifierInfos.Count != productModifierInfos.Count))
            {
                return false;
            }

            if (ModifierInfos == null || productModifierInfos == null)
            {
                return false;
            }

            if (ModifierInfos.Count == 0 && productModifierInfos.Count == 0)
            {
                return true;
            }

            bool areEquals = false;
            // Each incoming modifier is looked up in the cache on its own, so two incoming entries
            // may find the same cached one, and the first mismatch returns false. Example: cache
            // [A amount 1, B amount 2] against incoming [A 1, B 3] finds B, but its amount
            // differs, giving false.
            foreach (ModifierDto mod in productModifierInfos)
            {
                ModifierInfo modifierInfo = GetModifierInfo(mod, ModifierInfos);
                if (modifierInfo == null)
                {
                    return false;
                }
                else
                {
                    // A without-amount modifier only needs a cached entry of the same type, which
                    // the lookup above has already found.
                    if (mod.TypeModifier == ModifierType.MODIFIROWWITHOUTAMOUNT)
                    {
                        areEquals = modifierInfo != null;
                    }
                    else if (mod.TypeModifier == ModifierType.MODIFIERFOLDER)
                    {
                        // Compares the cached TrayName with the product name using case-sensitive
                        // string.Equals, so a lookup match that differs only in case still fails
                        // here.
                        areEquals = string.Equals(modifierInfo.TrayName, mod.Product?.Name);
                    }
                    else
                    {
                        // All other types must carry the same amount; the cached Amount was cast
                        // to decimal from the DTO amount in CreateCurrentPositionInfo.
                        areEquals = modifierInfo.Amount == mod?.Amount;
                    }

                    if (!areEquals)
                    {
                        return false;
                    }
                }
            }

            // Reached only with a non-empty list in which every modifier matched, so this is true.
            return areEquals;
        }


        /// <summary>
        /// Builds a fresh snapshot from item, using oldInfo only for IsUp. Example: oldInfo.Count 1
        /// and item.Amount 2 give IsUp true, while no oldInfo or an equal or lower amount gives
        /// false. A missing Size gives MenuIndex 0.
        /// </summary>
        public static CurrentPositionInfo CreateCurrentPositionInfo(KitchenItemProductDto item, CurrentPositionInfo oldInfo)
        {
            CurrentPositionInfo info = new CurrentPositionInfo()
            {
                Id = item.Id,
                MenuIndex = item.Size?.MenuIndex ?? 0,
                Number = item.Product.Number,
                Count = (decimal)item.Amount,
                IsDown = item.IsDown,
                IsUp = oldInfo != null && oldInfo.Count < (decimal)item.Amount,
                PrintTime = item.PrintTime,
                ComboTag = item.ComboTag,
            };

            // With no modifiers, returns with the empty list from the property initializer.
            if (item.Modifiers == null || !item.Modifiers.Any())
            {
                return info;
            }

            if (info.ModifierInfos == null)
            {
                info.ModifierInfos = new List<ModifierInfo>();
            }

            foreach (ModifierDto mod in item.Modifiers)
            {
                // A modifier without a product gets Number "0". Only folder modifiers keep a
                // TrayName, taken from the product name, and others get an empty string, which the
                // folder lookup and comparison rely on.
                info.ModifierInfos.Add(new ModifierInfo()
                {
                    Amount = (decimal) mod.Amount,
                    Number = mod.Product?.Number ?? "0",
                    TypeModifier = mod.TypeModifier,
                    IsRight = mod.IsRight,
                    TrayName = mod.TypeModifier == ModifierType.MODIFIERFOLDER ? mod.Product?.Name : string.Empty
                });
            }

            return info;
        }

        /// <summary>
        /// Returns null when there is no earlier snapshot, so a new position is treated as having
        /// no cached modifier.
        /// </summary>
        public static ModifierInfo GetModifierInfo(ModifierDto modifier, CurrentPositionInfo recentInfo)
        {
            if (recentInfo == null)
                return null;

            return GetModifierInfo(modifier, recentInfo.ModifierInfos);
        }

        /// <summary>
        /// Returns the first cached entry by a type-specific rule: without-amount modifiers match
        /// on type alone, folder modifiers on type plus TrayName against the product name ignoring
        /// case, and all others on product number plus type. The cache list must not be null.
        /// </summary>
        private static ModifierInfo GetModifierInfo(ModifierDto modifier, IList<ModifierInfo> modifiersRecent)
        {
            ModifierInfo modifierInfo = null;
            if (modifier.TypeModifier == ModifierType.MODIFIROWWITHOUTAMOUNT)
            {
                modifierInfo = modifiersRecent
                    .FirstOrDefault(mod => mod.TypeModifier == ModifierType.MODIFIROWWITHOUTAMOUNT);
            }
            else if (modifier.TypeModifier == ModifierType.MODIFIERFOLDER)
            {
                modifierInfo = modifiersRecent.FirstOrDefault(mod =>
                    mod.TypeModifier == ModifierType.MODIFIERFOLDER &&
                    string.Equals(mod.TrayName, modifier?.Product?.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            else
            {
                modifierInfo = modifiersRecent.FirstOrDefault(mod => mod?.Number == modifier?.Product?.Number && mod?.TypeModifier == modifier?.TypeModifier);
            }

            return modifierInfo;
        }

        #region IComparable [протоколирование] 

        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            CurrentPositionInfo k = obj as CurrentPositionInfo;
            if (k == null)
            {
                return -1;
            }

            // Flags, count, id, menu index, number and the full PrintTime must match exactly, and
            // only ComboTag ignores case; IsSkipPositionInfo and IsFinalized are not compared.
            if (k.IsDown != this.IsDown 
                || k.IsUp != this.IsUp 
                || k.Count != this.Count 
                || k.Id != this.Id 
                || k.MenuIndex != this.MenuIndex 
                || k.Number != this.Number 
                || k.PrintTime != this.PrintTime
                || !string.Equals(k.ComboTag, ComboTag, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }
            
            if (!KvsExtensions.IsEquals(this.ModifierInfos, k.ModifierInfos))
            {
                return -1;
            }

            return 0;
        }

        #endregion
        #endregion
    }
}
