/*
 * Holds one bump record's state (flags, order number, dates, write-off text and the action, item
 * and view-mode lists) and decides whether two such records match through CompareTo, which checks
 * each compared field in turn and delegates list comparison to IsEquals in KvsExtensions.
 */
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class BumpInfoData : IComparable, IBumpActionInfo, ISqliteEntity
    {
        public Guid Id { get; set; }
        public DateTime TimeCreated { get; set; }        
        public DateTime? StartAverageDate { get; set; }
        public DateTime? DateShown { get; set; }
        public string WriteOffData { get; set; }
        public List<KVSActionDto> Actions { get; set; } = new List<KVSActionDto>();
        public bool IsSkipCar { get; set; }
        public bool IsDelivery { get; set; }
        public bool IsMobile { get; set; }
        public List<BumpItemData> Items { get; set; } = new List<BumpItemData>();
        public List<BumpViewModeData> ViewModes { get; set; } = new List<BumpViewModeData>();
        public string OrderNumber { get; set; }
        public bool Deleted { get; set; }
        public bool Clear { get; set; }
        /// <summary>
        /// Указывается клиентская дата
        /// </summary>
        public DateTime BumpTime { get; set; }

        /// <summary>
        /// Returns 0 only when every checked field matches and -1 on the first difference, so it
        /// answers equality rather than ordering; a null or non-BumpInfoData argument also gives
        /// -1, and TimeCreated is not among the fields checked.
        /// </summary>
        public int CompareTo(object other)
        {
            if (other == null)
                return -1;

            BumpInfoData temp = other as BumpInfoData;
            if (temp == null)
                return -1;

            if (Id != temp.Id)
                return -1;

            if (!Actions.IsEquals(temp.Actions))
                return -1;

            // IsEquals matches BumpItemData elements by their id key rather than by position, so
            // the same items in another order still count as equal.
            if (!Items.IsEquals(temp.Items))
                return -1;

            if (!ViewModes.IsEquals(temp.ViewModes))
                return -1;

            if (!Lightning.Domain.Helpers.Extensions.EqualsDateTimeWithoutMilliseconds(DateShown, temp.DateShown))
                return -1;

            if (!Lightning.Domain.Helpers.Extensions.EqualsDateTimeWithoutMilliseconds(StartAverageDate, temp.StartAverageDate))
                return -1;

            if (!Lightning.Domain.Helpers.Extensions.EqualsDateTimeWithoutMilliseconds(BumpTime, temp.BumpTime))
                return -1;

            // Both strings are compared with the current culture ignoring case, so "a12" and "A12"
            // match; two nulls match, while null against any string does not.
            if (!string.Equals(WriteOffData, temp.WriteOffData, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(OrderNumber, temp.OrderNumber, StringComparison.CurrentCultureIgnoreCase))
                return -1;

            if (IsSkipCar != temp.IsSkipCar ||
                IsDelivery != temp.IsDelivery ||
                IsMobile != temp.IsMobile ||
                Deleted != temp.Deleted ||
                Clear != temp.Clear)
                return -1;

            return 0;
        }
    }
}
