/*
 * Holds a plain snapshot of an order view model for automated tests. Every member is an
 * auto-property with no change notification, so it keeps whatever values were written into it. The
 * static Clone builds a snapshot by reading properties from an IOrderViewModel once, and later
 * changes on the source are not copied over. ManualUpdate and Action have empty bodies, so calls
 * through the interface leave the snapshot as it is.
 */
using FrontLightning.Common.Enums;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Order;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using System;

namespace KVS.ViewModels.KvsLego.Simple.Order
{
    /// <summary>
    /// Carries data only: setting a property raises no event, so anything bound to an instance will
    /// not see later writes.
    /// </summary>
    public class OrderViewModelAutoTests : IOrderViewModelAutoTests
    {
        #region public prop

        public string CashNumber
        {
            get; set;
        }

        public IdOperations Command
        {
            get; set;
        }

        public bool IsDeleted
        {
            get; set;
        }

        public bool IsVisible
        {
            get; set;
        }
        public Guid Id
        {
            get; set;
        }
        public DateTime Update
        {
            get; set;
        }

        public InputType ActionType
        {
            get; set;
        }

        public string Line
        {
            get; set;
        }

        public int YellowOverdueTimer
        {
            get; set;
        }

        public int RedOverdueTimer
        {
            get; set;
        }

        public bool Selected
        {
            get; set;
        }

        public string From
        {
            get; set;
        }

        public string FromBackgroundColor
        {
            get; set;
        }

        public string OrderType
        {
            get; set;
        }

        public string ImageType
        {
            get; set;
        }

        public string FooterImageType
        {
            get; set;
        }

        public string Number
        {
            get; set;
        }

        public string Status
        {
            get; set;
        }


        public int Timer
        {
            get; set;
        }

        public int CurrentPart
        {
            get; set;
        }

        public int NumberOfParts
        {
            get; set;
        }

        /// <summary>
        /// Clone stores the array the source returns here as is, without copying it or its
        /// elements, so the modifier view models inside are the same objects that array held and
        /// can keep changing.
        /// </summary>
        public IModificatorViewModel[] Modifiers
        {
            get; set;
        }

        public bool ShowOnlyPictureFrom
        {
            get;
            set;
        }

        public string OrderTypeColor
        {
            get;
            set;
        }

        public string OrderTypeBackgroundColor
        {
            get;
            set;
        }

        public int ExpiredOrderTime
        {
            get;
            set;
        }

        public string ModifiersBackground
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a snapshot can carry the absence of a parking time; Clone copies null
        /// through unchanged.
        /// </summary>
        public DateTime? ParkingTime
        {
            get;
            set;
        }

        public bool MultiOrderToRight
        {
            get;
            set;
        }

        public bool MultiOrderToLeft
        {
            get;
            set;
        }

        public bool IsFull
        {
            get;
            set;
        }

        public bool IsDone
        {
            get;
            set;
        }


        public bool TimerShown
        {
            get;
            set;
        }

        public string HeaderBackgroundColor
        {
            get;
            set;
        }

        public string FooterBackgroundColor 
        { 
            get; 
            set; 
        }

        public bool CanceledImageShown
        {
            get; set;
        }

        public bool IsTimerShown 
        { 
            get; 
            set; 
        }

        public bool IsStatusShown
        {
            get; set;
        }

        public string NumberOrderValue
        {
            get;
            set;
        }

        public bool IsOrderTypeShown
        {
            get; set;
        }

        public bool IsLineShown
        {
            get; set;
        }

        public bool IsFromShown
        {
            get; set;
        }

        public bool IsPictureFromShown
        {
            get; set;
        }

        public bool ContinueToRight
        {
            get; set;
        }

        public bool IsFirstBlockInOrder
        {
            get; set;
        }

        public bool IsLastBlockInOrder
        {
            get; set;
        }

        public bool IsCenterBlockInOrder
        {
            get; set;
        }

        public bool IsLeftArrowMFY
        {
            get; set;
        }

        public bool IsRightArrowMFY
        {
            get; set;
        }

        public int CurrentPosition
        {
            get; set;
        }

        #endregion

        /// <summary>
        /// Reads each value once at call time. OrderTypeBackgroundColor, HeaderBackgroundColor,
        /// FooterBackgroundColor, CanceledImageShown, IsTimerShown, IsStatusShown,
        /// NumberOrderValue, IsOrderTypeShown, IsLineShown, IsFromShown, IsPictureFromShown,
        /// ContinueToRight and CurrentPosition are not assigned. They keep their defaults: null for
        /// the strings, false for the flags and 0 for CurrentPosition.
        /// </summary>
        public static IOrderViewModelAutoTests Clone(IOrderViewModel order)
        {
            return new OrderViewModelAutoTests()
            {
                Id = order.Id,
                Update = order.Update,
                Number = order.Number,
                ParkingTime = order.ParkingTime,
                MultiOrderToRight = order.MultiOrderToRight,
                MultiOrderToLeft = order.MultiOrderToLeft,
                IsFull = order.IsFull,
                IsDone = order.IsDone,
                ActionType = order.ActionType,
                CashNumber = order.CashNumber,
                Command = order.Command,
                CurrentPart = order.CurrentPart,    
                ExpiredOrderTime = order.ExpiredOrderTime,
                FooterImageType = order.FooterImageType,
                From = order.From,
                FromBackgroundColor = order.FromBackgroundColor,
                ImageType = order.ImageType,
                IsDeleted = order.IsDeleted,
                IsVisible = order.IsVisible,
                Line = order.Line,
                ModifiersBackground = order.ModifiersBackground,
                NumberOfParts = order.NumberOfParts,
                OrderType = order.OrderType,
                OrderTypeColor = order.OrderTypeColor,
                TimerShown = order.TimerShown,
                Status = order.Status,
                RedOverdueTimer = order.RedOverdueTimer,
                Selected = order.Selected,
                ShowOnlyPictureFrom = order.ShowOnlyPictureFrom,
                Timer = order.Timer,
                YellowOverdueTimer = order.YellowOverdueTimer,
                Modifiers = order.Modifiers,
                IsLastBlockInOrder = order.IsLastBlockInOrder,
                IsFirstBlockInOrder = order.IsFirstBlockInOrder,
                IsCenterBlockInOrder = order.IsCenterBlockInOrder,
                IsLeftArrowMFY = order.IsLeftArrowMFY,
                IsRightArrowMFY = order.IsRightArrowMFY
            };
        }

        /// <summary>
        /// Neither window nor info is read, so calling this leaves every property unchanged.
        /// </summary>
        public void ManualUpdate(IWindowInfo w, IInfo info)
        {

        }

        /// <summary>
        /// Has an empty body; calling it sends nothing and changes no state.
        /// </summary>
        public void Action()
        {
        }
    }

}
