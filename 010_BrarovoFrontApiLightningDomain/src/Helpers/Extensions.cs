using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace Brarovo.Front.Api.Lightning.Domain.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Two lists are equal when both are null, or when they have the same count and each item
        /// of the first has an equal partner (CompareTo == 0) in the second: found by id for item
        /// states and item data, by terminal code for actions, and by position otherwise.
        /// </summary>
        public static bool IsEquals<T>(this IList<T> collectionOne, IList<T> collectionTwo)
            where T : class, IObjectForEqualsOperation
        {
            if (collectionOne == null || collectionTwo == null)
                return collectionOne == null && collectionTwo == null;
            if (collectionOne.Count != collectionTwo.Count)
                return false;

            for (var i = 0; i < collectionOne.Count; i++)
            {
                var key = KeyOf(collectionOne[i]);
                var partner = key == null ? collectionTwo[i] : collectionTwo.FirstOrDefault(o => Equals(KeyOf(o), key));
                if (!(collectionOne[i] is IComparable item) || partner == null || item.CompareTo(partner) != 0)
                    return false;
            }

            return true;
        }

        private static object KeyOf(object item) => item switch
        {
            ItemStates states => states.id,
            KitchenOrderItemDataDto data => data.id,
            KVSActionDto action => action.terminalCode,
            _ => null
        };

        /// <summary>
        /// The same keys with the same values.
        /// </summary>
        public static bool Compare(this Dictionary<string, string> one, Dictionary<string, string> two)
        {
            if (one == null || two == null)
                return one == two;
            return one.Count == two.Count && one.All(pair => two.TryGetValue(pair.Key, out var value) && value == pair.Value);
        }

        public static bool EqualsDateTimeWithoutMilliseconds(this DateTime one, DateTime two)
        {
            return one.Date == two.Date && one.Hour == two.Hour && one.Minute == two.Minute && one.Second == two.Second;
        }

        public static bool EqualsDateTimeWithoutMilliseconds(this DateTime? one, DateTime? two)
        {
            if (one == null || two == null)
                return one == null && two == null;
            return one.Value.EqualsDateTimeWithoutMilliseconds(two.Value);
        }

        /// <summary>
        /// The attribute of type T on an enum value, or null.
        /// </summary>
        public static T GetAttributeOfType<T>(this Enum enumValue) where T : Attribute
        {
            var member = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
            return member?.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault();
        }
    }
}
