/*
 * Carries the state of one kitchen display and decides whether two such states are equal. The
 * state covers identity, status counters, the active, parked and history order lists, and display
 * settings. CompareTo splits the check into CompareWithoutOrders, for the scalar and settings
 * fields, and CompareOrders, for the three lists; both can also be called on their own. The two
 * dictionaries are left out of JSON and of every comparison.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class KvsDataDto : IComparable
    {
        [DefaultValue("")]
        public string Id { get; set; } = string.Empty;

        [DefaultValue("")]
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int OrdersCount { get; set; }

        public List<KvsOrderDto> OrderList { get; set; } = new List<KvsOrderDto>();
        public List<KvsOrderDto> ParkedOrderList { get; set; } = new List<KvsOrderDto>();
        public List<KvsOrderDto> HistoryList { get; set; } = new List<KvsOrderDto>();

        /// <summary>
        /// Left out of JSON by Newtonsoft.Json. Nothing in this type reads or fills these
        /// dictionaries.
        /// </summary>
        [JsonIgnore]
        public ConcurrentDictionary<Guid, KvsOrderDto> OrderDtos { get; set; } = new ConcurrentDictionary<Guid, KvsOrderDto>();

        [JsonIgnore]
        public ConcurrentDictionary<int, KvsOrderDto> HistoryDtos { get; set; } = new ConcurrentDictionary<int, KvsOrderDto>();

        public bool ShowingHistoryIsEmpty { get; set; }

        [DefaultValue("")]
        public string ExceptionMessage { get; set; }

        public int TryCount { get; set; }
        public TerminalSettings TerminalSettings { get; set; }
        public Zoom Zoom { get; set; }
        public bool HistoryPackage { get; set; }
        public bool HasOldOrdersError { get; set; }

        /// <summary>
        /// Returns 0 when FullCompare finds both states equal, and -1 otherwise, including for null
        /// or an argument that is not a KvsDataDto. It gives no ordering.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null)
            {
                if (obj is KvsDataDto dtoObj)
                {
                    if (!FullCompare(dtoObj))
                    {
                        return -1;
                    }

                    return 0;
                }
            }

            return -1;
        }

        /// <summary>
        /// Compares everything except the order lists; ShowingHistoryIsEmpty and HistoryPackage are
        /// not compared either. Text fields are compared ignoring case in the current culture.
        /// </summary>
        public bool CompareWithoutOrders(KvsDataDto other)
        {
            if (other == null)
            {
                return false;
            }

            if (!string.Equals(Id, other.Id, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(ExceptionMessage, other.ExceptionMessage, StringComparison.CurrentCultureIgnoreCase) ||
                IsActive != other.IsActive || TryCount != other.TryCount || OrdersCount != other.OrdersCount || HasOldOrdersError != other.HasOldOrdersError)
            {
                return false;
            }

            // Settings present only on the other side make the states differ. When both are null
            // the check passes. When only this side has settings, TerminalSettings.CompareTo
            // decides with a null argument.
            if (other.TerminalSettings != null && TerminalSettings == null)
            {
                return false;
            }

            if (TerminalSettings != null && TerminalSettings.CompareTo(other.TerminalSettings) != 0)
            {
                return false;
            }

            if (Zoom == null && other.Zoom != null)
            {
                return false;
            }

            if (Zoom != null && other.Zoom == null)
            {
                return false;
            }

            // Zoom is compared by Columns and Rows alone.
            if (Zoom != null && other.Zoom != null)
            {
                if (Zoom.Columns != other.Zoom.Columns)
                {
                    return false;
                }

                if (Zoom.Rows != other.Zoom.Rows)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each of the three lists is compared with the IsEquals extension; a difference in any one
        /// of them fails.
        /// </summary>
        public bool CompareOrders(KvsDataDto other)
        {
            if (other == null)
            {
                return false;
            }

            return OrderList.IsEquals(other.OrderList) && HistoryList.IsEquals(other.HistoryList) &&
                   ParkedOrderList.IsEquals(other.ParkedOrderList);
        }

        /// <summary>
        /// Checks the scalar fields first, so the lists are walked only when those match.
        /// </summary>
        private bool FullCompare(KvsDataDto other)
        {
            if (!CompareWithoutOrders(other))
            {
                return false;
            }

            return CompareOrders(other);
        }
    }
}
