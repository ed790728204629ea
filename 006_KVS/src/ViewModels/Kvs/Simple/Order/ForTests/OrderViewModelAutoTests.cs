/*
 * Keeps a plain snapshot of an order block's display values for tests. The static Clone reads the
 * properties of a live IOrderViewModel into a new instance and returns it through the Simple test
 * interface. Every property is an auto-property that raises no change notifications, so the
 * snapshot does not follow later changes to its source. ManualUpdate and Action do nothing here,
 * so calling them through either interface leaves the snapshot as it was.
 */
using System;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;

namespace KVS.ViewModels.Kvs.Simple.Order.ForTests;

/// <summary>
/// Implements both test interfaces with one set of auto-properties, so one instance can be handed
/// to code that expects either interface.
/// </summary>
public class OrderViewModelAutoTests : IOrderViewModelAutoTests, Interfaces.KvsLego.Simple.Order.IOrderViewModelAutoTests
{
    public bool IsVisible { get; set; }
    public Brarovo.Front.Api.Lightning.Domain.Constants.IdOperations Command { get; set; }
    public FrontLightning.Common.Enums.InputType ActionType { get; set; }
    public string Line { get; set; }
    public int YellowOverdueTimer { get; set; }
    public int RedOverdueTimer { get; set; }
    public string From { get; set; }
    public string FromBackgroundColor { get; set; }
    public string CashNumber { get; set; }
    public bool IsDeleted { get; set; }
    public Guid Id { get; set; }
    public DateTime Update { get; set; }
    public bool Selected { get; set; }
    public string OrderType { get; set; }
    public string ImageType { get; set; }
    public string FooterImageType { get; set; }
    public string Number { get; set; }
    public string Status { get; set; }
    public int Timer { get; set; }
    public int CurrentPart { get; set; }
    public int NumberOfParts { get; set; }
    /// <summary>
    /// Clone assigns the source's own array reference, so the snapshot and the live view model
    /// share the same array and modifier objects.
    /// </summary>
    public IModificatorViewModel[] Modifiers { get; set; }
    public bool ShowOnlyPictureFrom { get; set; }
    public string OrderTypeColor { get; set; }
    public string OrderTypeBackgroundColor { get; set; }
    public int ExpiredOrderTime { get; set; }
    public string ModifiersBackground { get; set; }
    public DateTime? ParkingTime { get; set; }
    public bool MultiOrderToRight { get; set; }
    public bool MultiOrderToLeft{ get; set; }
    public bool IsFull { get; set; }
    public bool IsDone { get; set; }
    public bool TimerShown { get; set; }
    public string HeaderBackgroundColor { get; set; }
    public string FooterBackgroundColor { get; set; }
    public bool CanceledImageShown { get; set; }
    public bool IsTimerShown { get; set; }
    public bool IsStatusShown { get; set; }
    public string NumberOrderValue { get; set; }
    public bool IsOrderTypeShown { get; set; }
    public bool IsLineShown { get; set; }
    public bool IsFromShown { get; set; }
    public bool IsPictureFromShown { get; set; }
    
    public bool ContinueToRight { get; set; }
    public bool IsFirstBlockInOrder { get; set; }
    public bool IsLastBlockInOrder { get; set; }
    public bool IsCenterBlockInOrder { get; set; }
    public bool IsLeftArrowMFY { get; set; }
    public bool IsRightArrowMFY { get; set; }
    public int CurrentPosition { get; set; }

    /// <summary>
    /// Copies the listed properties one by one from the source order. Properties the initializer
    /// does not name keep their defaults in the snapshot: null, false or 0. These are
    /// OrderTypeBackgroundColor, HeaderBackgroundColor, FooterBackgroundColor, CanceledImageShown,
    /// IsTimerShown, IsStatusShown, NumberOrderValue, the IsOrderTypeShown to IsPictureFromShown
    /// flags and CurrentPosition. A null order throws on the first property read.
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
            IsRightArrowMFY = order.IsRightArrowMFY, 
            ContinueToRight = order.ContinueToRight,

        };
    }
    
    /// <summary>
    /// Has an empty body, so a snapshot ignores window and order info and keeps the values Clone
    /// gave it.
    /// </summary>
    public void ManualUpdate(IWindowInfo w, IInfo info)
    {
    }

    /// <summary>
    /// Has an empty body, so a snapshot sends no command to anything.
    /// </summary>
    public void Action()
    {
    }
}
