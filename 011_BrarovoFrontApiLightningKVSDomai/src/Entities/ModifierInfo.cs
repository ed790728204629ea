/*
 * The cached form of one item modifier, filled by CurrentPositionInfo.CreateCurrentPositionInfo
 * and looked up by its GetModifierInfo methods. CompareTo returns 0 only when IsRight, Amount,
 * TypeModifier and Number are equal and TrayName matches ignoring case; anything else, including
 * null or another type, gives -1.
 */
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class ModifierInfo : IComparable, IKvsObjectForEqualsOperation
    {
        #region Properties

        public decimal Amount { get; set; }

        /// <summary>
        /// Defaults to empty; CreateCurrentPositionInfo sets it to "0" when the source modifier has
        /// no product.
        /// </summary>
        public string Number { get; set; } = string.Empty;

        public ModifierType TypeModifier { get; set; }

        public bool IsRight { get; set; }

        /// <summary>
        /// Имя группы модификаторов в свойстве папки модификаторов
        /// </summary>
        public string TrayName { get; set; } = string.Empty;

        #endregion

        #region IComparable [протоколирование] 

        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            ModifierInfo k = obj as ModifierInfo;
            if (k == null)
            {
                return -1;
            }

            if (k.IsRight != this.IsRight || k.Amount != this.Amount || k.TypeModifier != this.TypeModifier || !string.Equals(k.TrayName, this.TrayName, StringComparison.CurrentCultureIgnoreCase) || k.Number != this.Number)
            {
                return -1;
            }

            return 0;
        }

        #endregion
    }
}
