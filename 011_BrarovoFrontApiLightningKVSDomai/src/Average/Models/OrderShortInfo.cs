/*
 * Snapshots of an order and its items, used to detect changes between two reads.
 * OrderShortInfo.CompareTo checks the order id and then calls CompareItems, which looks up each
 * item by key and calls ShortItemBumpInfo.CompareTo on it. Both CompareTo methods return 0 for
 * equal and -1 for anything else, and never return 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models
{
    public class ShortItemBumpInfo : IComparable
    {
        public Guid ItemId { get; set; }
        public decimal Amount { get; set; }
        public int? BumpToStatusCode { get; set; }
        public bool Deleted { get; set; }
        public DateTime CloseDate { get; set; }
        public double TotalSecondsCurrentItem { get; set; }
        public DateTime TimeBumped { get; set; }
        public DateTime StatusChangedTime { get; set; }

        /// <summary>
        /// Compares all eight properties exactly, including the double TotalSecondsCurrentItem, so
        /// even a tiny change in it counts as a difference; null or another type gives -1.
        /// </summary>
        public int CompareTo(object obj) {
            var compareShortItemBummInfo = obj as ShortItemBumpInfo;
            if(obj == null || compareShortItemBummInfo == null) {
                return -1;
            }
            if (compareShortItemBummInfo.Deleted != Deleted || 
                compareShortItemBummInfo.ItemId != ItemId ||
                compareShortItemBummInfo.Amount != Amount || 
                compareShortItemBummInfo.TotalSecondsCurrentItem != TotalSecondsCurrentItem || 
                compareShortItemBummInfo.BumpToStatusCode != BumpToStatusCode || 
                compareShortItemBummInfo.CloseDate != CloseDate || 
                compareShortItemBummInfo.TimeBumped != TimeBumped || 
                compareShortItemBummInfo.StatusChangedTime != StatusChangedTime)
            {
                return -1;
            }
            return 0;
        }
    }


    public class OrderShortInfo : IComparable
    {
        public Guid OrderId { get; set; }
        public Dictionary<Guid, ShortItemBumpInfo> Items { get; set; } = new Dictionary<Guid, ShortItemBumpInfo>();
        /// <summary>
        /// CreateTime is not part of CompareTo, so two snapshots that differ only here still give
        /// 0.
        /// </summary>
        public DateTime CreateTime { get; set; }

        public int CompareTo(object obj) {
            if (obj == null) {
                return -1;
            }
            var orderShortInfo = obj as OrderShortInfo;
            if (orderShortInfo == null) {
                return -1;
            }

            if(orderShortInfo.OrderId != OrderId) {
                return -1;
            }

            if(CompareItems(orderShortInfo.Items) == false) {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Returns true only when both dictionaries hold the same keys and each pair of items
        /// compares as 0. Two empty dictionaries pass the count checks and compare as equal.
        /// </summary>
        public bool CompareItems(Dictionary<Guid, ShortItemBumpInfo> other) {
            //если в сравниваемом заказе нет значений, а в текущем есть -> не равны
            if(other.Any() == false && Items.Any()) {
                return false;
            }
            if(other.Any() && Items.Any() == false) {
                return false;
            }
            if(other.Count != Items.Count) {
                return false;
            }
            var itemsEqual = true;
            foreach (var item in other)
            {
                // Items are matched by dictionary key, not by ItemId, and the other side's item
                // calls CompareTo with this object's item.
                if(Items.ContainsKey(item.Key) && item.Value.CompareTo(Items[item.Key]) == 0)
                {
                    itemsEqual = true;
                }
                else
                {
                    itemsEqual = false;
                    break;
                }
            }
            return itemsEqual;
        }
    }
}
