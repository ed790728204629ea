/*
 * Records a removed item: its id, the time it was removed and a snapshot of its modifiers.
 * CompareTo tests equality, returning 0 only when the ids match, RemoveTime is exactly equal
 * including milliseconds, and KvsExtensions.IsEquals accepts the two modifier lists. A null or
 * foreign argument, or any difference, gives -1.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class DeletedItemInfo : IComparable, IKvsObjectForEqualsOperation
    { 
        #region Properties

        public Guid Id { get; set; }

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public IList<ModifierInfo> ModifierInfos { get; set; } = new List<ModifierInfo>();

        /// <summary>
        /// Время Remove у айтема.
        /// </summary>
        /// <value>
        /// The remove time.
        /// </value>
        public DateTime RemoveTime { get; set; }

        #region IComparable [протоколирование] 

        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            DeletedItemInfo k = obj as DeletedItemInfo;
            if (k == null)
            {
                return -1;
            }

            if (this.Id != k.Id)
            {
                return -1;
            }

            if (this.RemoveTime != k.RemoveTime)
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
