/*
 * Holds one department's display snapshot, meaning its serialized order list plus display flags,
 * and decides whether two snapshots differ. CompareTo first runs CompareWithoutOrders. Only if the
 * scalar fields and order-source filters match does it run CompareOrders, which defers to the
 * IsEquals extension that pairs orders by Id. OrderDtos is a separate concurrent store keyed by
 * order Id, left out of JSON and out of every comparison. Within this class, only PagesCount reads
 * it, together with Limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder
{
    public class MiniOrbDataDto : IComparable
    {
        [DefaultValue("")]
        public string Id { get; set; } = string.Empty;

        #region Public Properties

        /// <summary>
        /// Код отдела.
        /// </summary>
        [DefaultValue("")]
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Наименование отдела
        /// </summary>
        [DefaultValue("")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Активен ли отдел
        /// </summary>
        public bool IsActive { get; set; }

        public int OrdersCount { get; set; }
        public string ExceptionMessage { get; set; }
        public int TryCount { get; set; }
        /// <summary>
        /// This is the collection CompareOrders checks, not OrderDtos.
        /// </summary>
        public List<MiniOrbOrderDto> OrderList { get; set; } = new List<MiniOrbOrderDto>();

        [JsonIgnore]
        public ConcurrentDictionary<Guid, MiniOrbOrderDto> OrderDtos { get; set; } =
            new ConcurrentDictionary<Guid, MiniOrbOrderDto>();

        public int NotShownParkedOrders { get; set; }

        /// <summary>
        /// Orders per page, used by PagesCount. It must be nonzero because PagesCount divides by
        /// it.
        /// </summary>
        [JsonIgnore]
        public int Limit { get; set; } = 8;

        [JsonIgnore]
        public int PagesCount
        {
            get
            {
                // This yields the zero-based index of the last page, not a count. With Limit 8, 17
                // orders give 17/8 = 2 with remainder 1, so 2. 16 orders give 2 with no remainder,
                // so 1. 0 orders give -1.
                var result = OrderDtos.Count / Limit;
                if (OrderDtos.Count - result * Limit > 0)
                {
                    return result;
                }
                return result - 1;
            }
        }

        public bool ShowOrderSource { get; set; }
        public bool ShowOrderType { get; set; }
        public bool ShowOrderSection { get; set; }
        public bool ShowOrderItemPackingType { get; set; }
        public bool ShowQueueCode { get; set; }
        public bool ShowNonRevenuePayments { get; set; }
        public bool ShowCancelledOrders { get; set; }
        public string[] OrderSourceToShow { get; set; }
        public bool HasOldOrdersError { get; set; }
        public int ActivePage { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Acts as an equality test only: it returns 0 when obj is a MiniOrbDataDto equal in both
        /// scalar fields and orders, and -1 otherwise, including for null or another type. It never
        /// returns a positive value, so it gives no ordering.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null)
            {
                var other = obj as MiniOrbDataDto;
                if (other != null)
                {
                    if (!FullCompare(other))
                        return -1;
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Strings compare case-insensitively under the current culture, and two nulls count as
        /// equal. ActivePage, Limit, OrderList and OrderDtos are not compared here. A null other
        /// returns false.
        /// </summary>
        public bool CompareWithoutOrders(MiniOrbDataDto other)
        {
            if (other == null)
            {
                return false;
            }
            if (!string.Equals(Id, other.Id, StringComparison.CurrentCultureIgnoreCase) ||
               !string.Equals(Code, other.Code, StringComparison.CurrentCultureIgnoreCase) ||
               !string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase) ||
               !string.Equals(ExceptionMessage, other.ExceptionMessage, StringComparison.CurrentCultureIgnoreCase) ||
               (IsActive != other.IsActive) ||
               (TryCount != other.TryCount) ||
               (OrdersCount != other.OrdersCount) ||
               (NotShownParkedOrders != other.NotShownParkedOrders) ||
               (ShowOrderSource != other.ShowOrderSource) ||
               (ShowOrderSection != other.ShowOrderSection) ||
               (ShowQueueCode != other.ShowQueueCode) ||
               (ShowOrderItemPackingType != other.ShowOrderItemPackingType) ||
               (ShowNonRevenuePayments != other.ShowNonRevenuePayments) ||
               (ShowCancelledOrders != other.ShowCancelledOrders) ||
               (ShowOrderType != other.ShowOrderType) ||
               (HasOldOrdersError != other.HasOldOrdersError))
            {
                return false;
            }
            // The order-source filter is checked only after every scalar field has matched.
            if (!CompareOrderSources(other.OrderSourceToShow))
            {
                return false;
            }
            return true;
        }

        public bool CompareOrders(MiniOrbDataDto other)
        {
            if (other == null)
            {
                return false;
            }
            // Orders are matched by Id, so list order does not matter: [A, B] equals [B, A] when
            // each pair of same-Id orders compares equal.
            return this.OrderList.IsEquals(other.OrderList);
        }

        #endregion

        #region Private methods

        private bool FullCompare(MiniOrbDataDto other)
        {
            if (!CompareWithoutOrders(other))
            {
                return false;
            }
            return CompareOrders(other);
        }

        /// <summary>
        /// Two nulls are equal, a single null differs, and arrays of different lengths differ. Two
        /// empty arrays are equal. Otherwise each entry of this array must appear somewhere in
        /// other, case-insensitively. Duplicates are not counted, so ["a","a"] matches ["a","b"].
        /// </summary>
        private bool CompareOrderSources(string[] other)
        {
            if (this.OrderSourceToShow == null && other == null)
            {
                return true;
            }
            if (this.OrderSourceToShow == null && other != null)
            {
                return false;
            }
            if (this.OrderSourceToShow != null && other == null)
            {
                return false;
            }
            if (this.OrderSourceToShow != null && other != null && other.Length != this.OrderSourceToShow.Length)
            {
                return false;
            }
            if (this.OrderSourceToShow != null && other != null && !this.OrderSourceToShow.Any() && !other.Any())
            {
                return true;
            }

            if (this.OrderSourceToShow != null && other != null && (this.OrderSourceToShow.Length != other.Length))
            {
                return false;
            }
            // The empty case was settled above, so the loop always runs at least once and sets
            // result.
            var result = false;
            foreach (var source in this.OrderSourceToShow)
            {
                result = other.Any(s => string.Equals(s, source, StringComparison.CurrentCultureIgnoreCase));
                if (!result)
                {
                    break;
                }
            }
            return result;
        }

        #endregion
    }
}
