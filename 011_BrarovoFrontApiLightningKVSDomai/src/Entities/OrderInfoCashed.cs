/*
 * Stores a snapshot of one order as an ISqliteEntity row: its current positions, deleted
 * positions, out-of-turn entries, status and background colour. CompareTo works as an equality
 * test. It checks id and exact TimeCreated first, then status and colour ignoring case, then hands
 * each of the three lists to KvsExtensions.IsEquals. It returns -1 at the first difference and 0
 * only when all agree.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class OrderInfoCashed : IComparable, ISqliteEntity
    {
        public Guid Id { get; set; }

        public DateTime TimeCreated { get; set; }

        /// <summary>
        /// No initializer, so these lists stay null until assigned.
        /// </summary>
        public List<CurrentPositionInfo> CurrentPositions { get; set; }

        public List<DeletedItemInfo> DeletedPositions { get; set; }

        public string Status { get; set; }

        public string BackgroundColor { get; set; }

        public List<OutOfTurnInfo> OutOfTurnInfo { get; set; }

        #region IComparable [протоколирование] 

        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            OrderInfoCashed k = obj as OrderInfoCashed;
            if (k == null)
            {
                return -1;
            }

            if (k.Id != this.Id || k.TimeCreated != this.TimeCreated || !string.Equals(k.Status, this.Status, StringComparison.CurrentCultureIgnoreCase) || !string.Equals(k.BackgroundColor, this.BackgroundColor, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            if (!KvsExtensions.IsEquals(this.CurrentPositions, k.CurrentPositions))
            {
                return -1;
            }

            if (!KvsExtensions.IsEquals(this.DeletedPositions, k.DeletedPositions))
            {
                return -1;
            }

            if (!KvsExtensions.IsEquals(this.OutOfTurnInfo, k.OutOfTurnInfo))
            {
                return -1;
            }

            return 0;
        }

        #endregion
    }
}
