/*
 * Compares two order lists as unordered collections keyed by order Id, checking each pair through
 * IsEqualsPos and the item's own CompareTo.
 */
using System.Collections.Generic;
using System.Linq;

using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder.Interfaces;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Helpers
{
    public static class MiniOrbExtensions
    {
        /// <summary>
        /// Null and count checks come first, and two empty lists are equal. Items are paired by Id
        /// only when T is MiniOrbOrderDto. For any other T, non-empty lists return false because
        /// result is never set.
        /// </summary>
        public static bool IsEquals<T>(this IList<T> collectionOne, IList<T> collectionTwo) where T: class, IMiniOrbObjectForEqualsOperation
        {
            if ((collectionOne != null) && (collectionTwo == null))
            {
                return false;
            }
            if ((collectionOne == null) && (collectionTwo != null))
            {
                return false;
            }
            if ((collectionOne == null) && (collectionTwo == null))
            {
                return true;
            }
            if (collectionOne.Count != collectionTwo.Count)
            {
                return false;
            }
            if (!collectionOne.Any() && !collectionTwo.Any())
            {
                return true;
            }
            var result = false;
            if (typeof (T) == typeof (MiniOrbOrderDto))
            {
                // ToDictionary throws if collectionTwo holds two orders with the same Id.
                var dictionaryToCompareTo = collectionTwo.OfType<MiniOrbOrderDto>().ToDictionary(o => o.Id, o => o);
                foreach (var item in collectionOne.OfType<MiniOrbOrderDto>().ToList())
                {
                    if (!dictionaryToCompareTo.ContainsKey(item.Id))
                    {
                        return false;
                    }
                    result = IsEqualsPos(item, dictionaryToCompareTo[item.Id]);
                    if (!result)
                    {
                        return false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A null second item counts as unequal; otherwise the items are equal only when CompareTo
        /// returns 0.
        /// </summary>
        private static bool IsEqualsPos<T>(T firstPos, T secondPos) where T : class, System.IComparable
        {
            if (secondPos == null)
            {
                return false;
            }
            return firstPos.CompareTo(secondPos) == 0;
        }
    }
}
