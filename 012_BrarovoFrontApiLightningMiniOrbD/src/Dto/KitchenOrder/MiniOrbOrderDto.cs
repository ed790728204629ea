/*
 * Represents one order as shown on the mini-orb, with its numbers, display and bump times,
 * delivery and mobile flags, and routing data. CompareTo serves as the per-order equality check
 * that the IsEquals extension calls when comparing order lists. Clone produces a copy whose
 * external-data map can be changed without touching the original's.
 */
using System;
using System.Collections.Generic;

using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder.Interfaces;
using System.ComponentModel;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder
{
    public class MiniOrbOrderDto : IComparable, ICloneable, IMiniOrbObjectForEqualsOperation
    {
        #region Публичные свойства

        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }
        [DefaultValue("")]
        public string OrderNumber { get; set; }
        [DefaultValue("")]
        public string OrderCashNumber { get; set; }
        public DateTime? DateShown { get; set; }
        public DateTime? MiniOrbDateShown { get; set; }
        public KitchenOrderDataDto RoutingData { get; set; }
        public DateTime? BillDate { get; set; }
        public DateTime CreateDate { get; set; }
        public string ExternalNumber { get; set; }
        public bool IsDelivery { get; set; }
        public DateTime? MiniOrbBumpTime { get; set; }
        /// <summary>
        /// Excluded from JSON and from CompareTo, so differences here never make two orders
        /// unequal.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> AllExternalData { get; set; } = new Dictionary<string, string>();
        [DefaultValue("")]
        public string SpecialPrefix { get; set; }
        public bool IsMobile { get; set; }

        #endregion

        #region Публичные методы

        /// <summary>
        /// Returns 0 only when every field except AllExternalData matches, and -1 otherwise,
        /// including for null or a different type. It never returns a positive value.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return -1;

            MiniOrbOrderDto miniOrbOrderDtoObj = obj as MiniOrbOrderDto;
            if (miniOrbOrderDtoObj == null)
                return -1;

            if (miniOrbOrderDtoObj.Id != this.Id ||
                miniOrbOrderDtoObj.BaseOrderId != this.BaseOrderId ||
                miniOrbOrderDtoObj.IsDelivery != this.IsDelivery ||
                miniOrbOrderDtoObj.IsMobile != this.IsMobile)
                return -1;

            // Nullable dates compare equal when both are null, while a null against a value counts
            // as different.
            if (miniOrbOrderDtoObj.DateShown != this.DateShown ||
                miniOrbOrderDtoObj.MiniOrbDateShown != this.MiniOrbDateShown ||
                miniOrbOrderDtoObj.BillDate != this.BillDate ||
                miniOrbOrderDtoObj.CreateDate != this.CreateDate ||
                miniOrbOrderDtoObj.MiniOrbBumpTime != this.MiniOrbBumpTime
                )
                return -1;

            // Order numbers and the prefix compare case-insensitively under the current culture,
            // and two nulls are equal.
            if (!String.Equals(miniOrbOrderDtoObj.OrderNumber, this.OrderNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !String.Equals(miniOrbOrderDtoObj.OrderCashNumber, this.OrderCashNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !String.Equals(miniOrbOrderDtoObj.ExternalNumber, this.ExternalNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !String.Equals(miniOrbOrderDtoObj.SpecialPrefix, this.SpecialPrefix, StringComparison.CurrentCultureIgnoreCase))
                return -1;

            // RoutingData must be null on both sides or set on both. When both are set,
            // KitchenOrderDataDto.CompareTo decides, and any result other than 0 counts as
            // different.
            if (this.RoutingData != null && miniOrbOrderDtoObj.RoutingData == null)
                return -1;
            if (this.RoutingData == null && miniOrbOrderDtoObj.RoutingData != null)
                return -1;
            if (this.RoutingData != null && miniOrbOrderDtoObj.RoutingData != null && this.RoutingData.CompareTo(miniOrbOrderDtoObj.RoutingData) != 0)
                return -1;

            return 0;
        }

        /// <summary>
        /// AllExternalData must not be null, since it is passed to the Dictionary copy constructor.
        /// The clone gets a new dictionary with the same entries, so adding or removing keys on it
        /// leaves the original's map unchanged. RoutingData is assigned directly rather than
        /// cloned.
        /// </summary>
        public object Clone()
        {
            return new MiniOrbOrderDto()
            {
                BaseOrderId = this.BaseOrderId,
                BillDate = this.BillDate,
                CreateDate = this.CreateDate,
                DateShown = this.DateShown,
                ExternalNumber = this.ExternalNumber,
                Id = this.Id,
                IsDelivery = this.IsDelivery,
                IsMobile = this.IsMobile,
                MiniOrbBumpTime = this.MiniOrbBumpTime,
                MiniOrbDateShown = this.MiniOrbDateShown,
                OrderCashNumber = this.OrderCashNumber,
                OrderNumber = this.OrderNumber,
                SpecialPrefix = this.SpecialPrefix,
                RoutingData = this.RoutingData,
                AllExternalData = new Dictionary<string, string>(this.AllExternalData)
            };
        }

        #endregion
    }
}
