/*
 * Represents one order on a kitchen display: identifiers, numbers, status, timestamps, colors,
 * grouping flags, its dish lines and its routing data. CompareTo decides whether two orders are
 * equal and stops at the first difference. It checks the flags, then the timestamps, then the text
 * fields, then Items, OrderType, Table and RoutingData. Clone makes a copy whose items, order
 * type, table and external data are new objects. IsMulti passes both orders' Ids and GroupIds to
 * MultiOrderHelper.IsMulti, and IsParkingOrder and ArrowTime are computed from stored timestamps
 * and not serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class KvsOrderDto : IComparable, ICloneable, IKvsObjectForEqualsOperation
    {
        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }

        [DefaultValue("")]
        public string OrderNumber { get; set; }

        [DefaultValue("")]
        public string OrderCashNumber { get; set; }

        [DefaultValue("")]
        public string OrderStatus { get; set; }

        /// <summary>
        /// May be null; Clone then gives the copy an empty list.
        /// </summary>
        public List<KitchenItemProductDto> Items { get; set; }
        public OrderTypeDto OrderType { get; set; }
        public int CookingPriority { get; set; }
        public TableDto Table { get; set; }

        [DefaultValue("")]
        public string OriginName { get; set; }

        [DefaultValue("")]
        public string OriginBackgroundColor { get; set; }
        public bool IsVisibleOriginName { get; set; }
        public bool ShowOnlyPictureOrigin { get; set; }
        public DateTime? DateShown { get; set; }
        public DateTime? DateForTimer { get; set; }
        public KitchenOrderDataDto RoutingData { get; set; }
        public DateTime? BillDate { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? PresenterDateShown { get; set; }

        [DefaultValue("")]
        public string WriteOffName { get; set; }

        [DefaultValue("")]
        public string ExternalNumber { get; set; }
        public bool IsDelivery { get; set; }

        [DefaultValue("")]
        public string OrderBackgroundColor { get; set; }

        [DefaultValue("")]
        public string OrderAdditionalBackgroundColor { get; set; }
        public bool CreatedOnPaymentTerminal { get; set; }
        public DateTime? SaveTime { get; set; }
        public DateTime? OpenForPaymentTime { get; set; }
        public DateTime? PaymentTime { get; set; }
        public DateTime? ParkingTime { get; set; }
        public Guid? GroupId { get; set; }
        public bool IsOwnerGroup { get; set; }
        public bool IsSkipCar { get; set; }
        public bool IsDone { get; set; }
        public bool DateForTimerPriority { get; set; }

        /// <summary>
        /// True as soon as ParkingTime has a value; clearing ParkingTime makes it false again.
        /// </summary>
        [JsonIgnore]
        public bool IsParkingOrder => ParkingTime != null;

        /// <summary>
        /// BillDate, but never earlier than CreateDate. With CreateDate 10:05, a BillDate of 10:00
        /// gives 10:05, a BillDate of 10:10 gives 10:10, and a null BillDate gives null.
        /// </summary>
        [JsonIgnore]
        public DateTime? ArrowTime
        {
            get
            {
                if (BillDate != null && BillDate < CreateDate)
                {
                    return CreateDate;
                }

                return BillDate;
            }
        }

        [DefaultValue("")]
        public string SpecialPrefix { get; set; }

        /// <summary>
        /// Left out of JSON and of CompareTo. Clone copies its entries into a new dictionary.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> AllExternalData { get; set; } = new Dictionary<string, string>();

        public bool IsMobile { get; set; }
        public bool? SkipForward { get; set; }
        public bool? IsOutOfTurn { get; set; }
        public DateTime? OutOfTurnIsTrueFirstChanged { get; set; }
        public DateTime? OutOfTurnIsFalseFirstChanged { get; set; }


        /// <summary>
        /// Returns 0 only when all compared fields match, and -1 otherwise, never a positive value.
        /// IsMobile and AllExternalData are not compared, so orders that differ only there count as
        /// equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            var dto = obj as KvsOrderDto;

            if (dto == null)
            {
                return -1;
            }

            // Nullable values use lifted equality: two nulls are equal, and null against a value
            // differs.
            if (dto.Id != Id || dto.BaseOrderId != BaseOrderId || dto.CookingPriority != CookingPriority || dto.IsVisibleOriginName != IsVisibleOriginName ||
                dto.ShowOnlyPictureOrigin != ShowOnlyPictureOrigin || dto.IsDelivery != IsDelivery || dto.CreatedOnPaymentTerminal != CreatedOnPaymentTerminal
                || dto.GroupId != GroupId || dto.IsOwnerGroup != IsOwnerGroup || dto.IsSkipCar != IsSkipCar || dto.IsDone != IsDone || dto.DateForTimerPriority != DateForTimerPriority
                || dto.SkipForward != SkipForward || dto.IsOutOfTurn != IsOutOfTurn || dto.OutOfTurnIsTrueFirstChanged != OutOfTurnIsTrueFirstChanged || dto.OutOfTurnIsFalseFirstChanged != OutOfTurnIsFalseFirstChanged)
            {
                return -1;
            }

            // Timestamps must match exactly. DateTime equality compares ticks, so a
            // one-millisecond difference fails.
            if (dto.DateShown != DateShown ||
                dto.DateForTimer != DateForTimer ||
                dto.BillDate != BillDate ||
                dto.CreateDate != CreateDate ||
                dto.SaveTime != SaveTime ||
                dto.OpenForPaymentTime != OpenForPaymentTime ||
                dto.PaymentTime != PaymentTime ||
                dto.ParkingTime != ParkingTime ||
                dto.PresenterDateShown != PresenterDateShown)
            {
                return -1;
            }

            // Text fields match ignoring case in the current culture; null equals only null.
            if (!string.Equals(dto.OrderNumber, OrderNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OrderCashNumber, OrderCashNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OrderStatus, OrderStatus, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OriginName, OriginName, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OriginBackgroundColor, OriginBackgroundColor, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OrderAdditionalBackgroundColor, OrderAdditionalBackgroundColor, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.WriteOffName, WriteOffName, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.ExternalNumber, ExternalNumber, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.OrderBackgroundColor, OrderBackgroundColor, StringComparison.CurrentCultureIgnoreCase) ||
                !string.Equals(dto.SpecialPrefix, SpecialPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            // Dish lines are compared with the IsEquals extension.
            if (!Items.IsEquals(dto.Items))
            {
                return -1;
            }

            // OrderType, Table and RoutingData follow the same pattern: both null passes, null on
            // one side fails, and when both are present their own CompareTo decides.
            if (OrderType != null && dto.OrderType == null)
            {
                return -1;
            }

            if (OrderType == null && dto.OrderType != null)
            {
                return -1;
            }

            if (OrderType != null && dto.OrderType != null && OrderType.CompareTo(dto.OrderType) != 0)
            {
                return -1;
            }

            if (Table != null && dto.Table == null)
            {
                return -1;
            }

            if (Table == null && dto.Table != null)
            {
                return -1;
            }

            if (Table != null && dto.Table != null && Table.CompareTo(dto.Table) != 0)
            {
                return -1;
            }

            if (RoutingData != null && dto.RoutingData == null)
            {
                return -1;
            }

            if (RoutingData == null && dto.RoutingData != null)
            {
                return -1;
            }

            if (RoutingData != null && dto.RoutingData != null && RoutingData.CompareTo(dto.RoutingData) != 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Copies every stored property. OrderType, Table, each item and AllExternalData become new
        /// objects, while RoutingData is shared with the source.
        /// </summary>
        public object Clone()
        {
            var item = new KvsOrderDto
            {
                GroupId = GroupId,
                BaseOrderId = BaseOrderId,
                BillDate = BillDate,
                DateForTimer = DateForTimer,
                DateForTimerPriority = DateForTimerPriority,
                CookingPriority = CookingPriority,
                CreateDate = CreateDate,
                CreatedOnPaymentTerminal = CreatedOnPaymentTerminal,
                DateShown = DateShown,
                PresenterDateShown = PresenterDateShown,
                ExternalNumber = ExternalNumber,
                Id = Id,
                PaymentTime = PaymentTime,
                IsDelivery = IsDelivery,
                IsDone = IsDone,
                IsMobile = IsMobile,
                IsOwnerGroup = IsOwnerGroup,
                IsSkipCar = IsSkipCar,
                IsVisibleOriginName = IsVisibleOriginName,
                OpenForPaymentTime = OpenForPaymentTime,
                OrderBackgroundColor = OrderBackgroundColor,
                OrderCashNumber = OrderCashNumber,
                OrderNumber = OrderNumber,
                OrderStatus = OrderStatus,
                OriginName = OriginName,
                OriginBackgroundColor = OriginBackgroundColor,
                OrderAdditionalBackgroundColor = OrderAdditionalBackgroundColor,
                ParkingTime = ParkingTime,
                SaveTime = SaveTime,
                ShowOnlyPictureOrigin = ShowOnlyPictureOrigin,
                SpecialPrefix = SpecialPrefix,
                WriteOffName = WriteOffName,
                RoutingData = RoutingData,
                Items = new List<KitchenItemProductDto>(),
                AllExternalData = new Dictionary<string, string>(AllExternalData),
                SkipForward = SkipForward,
                IsOutOfTurn = IsOutOfTurn,
                OutOfTurnIsTrueFirstChanged = OutOfTurnIsTrueFirstChanged,
                OutOfTurnIsFalseFirstChanged = OutOfTurnIsFalseFirstChanged,
            };

            if (OrderType != null)
            {
                item.OrderType = OrderType.Clone() as OrderTypeDto;
            }

            if (Table != null)
            {
                item.Table = Table.Clone() as TableDto;
            }

            // When the source has no Items, the copy keeps its empty list rather than null.
            if (Items == null)
            {
                return item;
            }

            foreach (var dtoProduct in Items)
            {
                // Each line is deep-copied through KitchenItemProductDto.Clone, which also clones
                // its product and modifiers. A clone that fails the cast is skipped.
                var kitchenProduct = dtoProduct.Clone() as KitchenItemProductDto;

                if (kitchenProduct != null)
                {
                    item.Items.Add(kitchenProduct);
                }
            }

            return item;
        }

        /// <summary>
        /// Throws NullReferenceException when order is null.
        /// </summary>
        public bool IsMulti(KvsOrderDto order)
        {
            return MultiOrderHelper.IsMulti(Id, order.Id, GroupId, order.GroupId);
        }
    }
}
