/*
 * Contracts for what the kitchen screen's models carry. The input infos are user actions: a bump,
 * a park or a status change, each named by its type and operation id. IWindowInfo is the full
 * screen state pushed to the view models, with orders, zoom, fonts, banners and connection errors.
 * IWindowRestartInfo is the restart notice. The remaining types describe orders, modificators,
 * images and plugin status, and ICanDisableComPort lets the bump bar's port be closed.
 */
using System;
using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.Models.Interfaces
{
    // The contracts of the screen's models, each the public surface of its class.

    public interface IInputInfo : IInputInfoBase
    {
        /// <summary>
        /// Type and Id together name the action. The more specific infos add one value each.
        /// </summary>
        InputType Type { get; set; }
        IdOperations Id { get; set; }
    }

    public interface IBumpInfo : IInputInfo
    {
        Guid OrderId { get; set; }
    }

    public interface IParkInfo : IInputInfo
    {
        /// <summary>
        /// The park number is a string.
        /// </summary>
        string Number { get; set; }
    }

    public interface IStatusInfo : IInputInfo
    {
        bool Status { get; set; }
    }

    public interface IWindowInfo : IWindowInfoBase
    {
        string Window { get; set; }
        IPluginStatusInfo PluginStatus { get; set; }
        string Message { get; set; }
        string Title { get; set; }
        string InputText { get; set; }
        bool IsReceiptLeft { get; set; }
        IZoomInfo Zoom { get; set; }
        IKvsBaseInfo KvsBaseInfo { get; set; }
        bool ChangeStatus { get; set; }
        int OrdersCountWait { get; set; }
        bool IsFullScreen { get; set; }
        string ExceptionMessage { get; set; }
        int TryCount { get; set; }
        bool IsNeedPlaySound { get; set; }
        /// <summary>
        /// Nullable, giving three states: unset, true and false. ComError is a separate plain flag.
        /// </summary>
        bool? ComStatus { get; set; }
        bool ComError { get; set; }
        /// <summary>
        /// The orders shown on the screen. Each element can be a block of a larger order, as the
        /// part and block flags show.
        /// </summary>
        IOrderInfo[] Orders { get; set; }
        int TryCountLimit { get; set; }
        int NotShownParkedWaiting { get; set; }
        string Average { get; set; }
        string MainTerminal { get; set; }
        string MainTerminalColor { get; set; }
        bool LoadingHistory { get; set; }
        bool ShowingErrorWithTimer { get; set; }
        bool ShowingHistoryIsEmpty { get; set; }
        int EmptyHistoryMessageTimeout { get; set; }
        bool HidingErrorWithTimer { get; set; }
        bool IsMiniOrbScreenVisible { get; set; }
        int RowsCount { get; set; }
        double FontSizePosition { get; set; }
        double FontSizeFooter { get; set; }
        double FontSizeHeader { get; set; }
        bool ShowingOldOrdersError { get; set; }
        int OldOrdersMessageTimeout { get; set; }
    }

    public interface IWindowRestartInfo : IWindowInfoBase
    {
        /// <summary>
        /// Carries only the station name.
        /// </summary>
        string KvsName { get; set; }
    }

    public interface IZoomInfo
    {
        /// <summary>
        /// The grid size in columns and rows.
        /// </summary>
        int Columns { get; set; }
        int Rows { get; set; }
    }

    public interface IKvsBaseInfo
    {
        bool TouchScreenEnabled { get; set; }
        string MonitorName { get; set; }
        string LineEnabled { get; set; }
        bool WorkStatusEnabled { get; set; }
    }

    public interface IPluginStatusInfo
    {
        IComponentStatusInfo[] ComponentStatuses { get; set; }
    }

    public interface IComponentStatusInfo
    {
        string Title { get; set; }
        string Status { get; set; }
        string Color { get; set; }
        string[] Messages { get; set; }
    }

    public interface IImageInfo
    {
        string TextColor { get; set; }
        string Color { get; set; }
        string Image { get; set; }
        bool IsActive { get; set; }
        string DisplayType { get; set; }
    }

    public interface IOrderInfo : IInfo
    {
        Guid Id { get; set; }
        /// <summary>
        /// Compares this order with another order.
        /// </summary>
        bool IsMulti(IOrderInfo order);
        string FooterImageType { get; set; }
        bool IsDeleted { get; set; }
        string Line { get; set; }
        bool Selected { get; set; }
        int YellowOverdueTimer { get; set; }
        int RedOverdueTimer { get; set; }
        string CashNumber { get; set; }
        string OrderType { get; set; }
        string OrderTypeColor { get; set; }
        string OrderTypeBackgroundColor { get; set; }
        /// <summary>
        /// Together with NumberOfParts, this gives the block's position within a split order.
        /// </summary>
        int CurrentPart { get; set; }
        int NumberOfParts { get; set; }
        string ImageType { get; set; }
        string Number { get; set; }
        string Status { get; set; }
        IModificatorInfo[] ModifiersInfo { get; set; }
        /// <summary>
        /// DateShown, ParkingTime and DateForTimer are nullable and may be unset.
        /// </summary>
        DateTime? DateShown { get; set; }
        bool ShowOnlyPictureFrom { get; set; }
        int ExpiredOrderTime { get; set; }
        string From { get; set; }
        string FromBackgroundColor { get; set; }
        string ModifiersBackground { get; set; }
        DateTime? ParkingTime { get; set; }
        /// <summary>
        /// Has no setter in the contract, so through this interface it can only be read.
        /// </summary>
        bool IsParkingOrder { get; }
        bool MultiOrderToLeft { get; set; }
        bool MultiOrderToRight { get; set; }
        bool IsFull { get; set; }
        bool IsDone { get; set; }
        /// <summary>
        /// Nullable, since not every order has a group.
        /// </summary>
        Guid? GroupId { get; set; }
        bool IsEmpty { get; set; }
        DateTime? DateForTimer { get; set; }
        bool CloseDateTimePriority { get; set; }
        bool ContinueToRight { get; set; }
        bool IsFirstBlockInOrder { get; set; }
        bool IsLastBlockInOrder { get; set; }
        bool IsCenterBlockInOrder { get; set; }
        bool IsLeftArrowMFY { get; set; }
        bool IsRightArrowMFY { get; set; }
    }

    public interface IModificatorInfo : IInfo
    {
        /// <summary>
        /// The quantity, which sits next to the modificator's flags for header, delete and status.
        /// </summary>
        int Amount { get; set; }
        string ImageMod { get; set; }
        string Title { get; set; }
        bool IsHeader { get; set; }
        bool IsDelete { get; set; }
        bool IsMainModificator { get; set; }
        string GroupColor { get; set; }
        double FontSize { get; set; }
        bool IsDefault { get; set; }
        bool IsEmpty { get; set; }
        bool IsStatusUp { get; set; }
        bool IsStatusDown { get; set; }
        bool IsVisibleRightRow { get; set; }
        bool IsVisibleModifierAmount { get; set; }
    }

    /// <summary>
    /// What can switch off the bump bar's serial port.
    /// </summary>
    public interface ICanDisableComPort
    {
        /// <summary>
        /// Implemented by KVSBussinesLogic: it closes the port and reports both status flags false
        /// to the view.
        /// </summary>
        void DisableComPort();
    }
}

namespace KVS.Models.Interfaces.Base
{
    /// <summary>
    /// Marks what a tile's view model is updated from: an order or a modificator.
    /// </summary>
    public interface IInfo
    {
    }
}
