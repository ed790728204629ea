/*
 * Declares the contracts of an order tile, its modifier rows and an autotest snapshot of a tile. A
 * tile holds its rows in the Modifiers array. Tile and row each carry their own Update stamp and
 * ManualUpdate method: the tile's method takes the window info as well as the IInfo, and the row's
 * takes only the IInfo. The autotest contract extends the tile with what the screen shows of it.
 * The grid contract in IOrdersViewModel and the KvsLego contracts build on these types.
 */
using System;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;

namespace KVS.ViewModels.Interfaces.Kvs.Simple.Order
{
    // The contracts of an order tile and its rows, each the public surface of its class.

    public interface IOrderViewModel : IActionViewModel
    {
        Guid Id { get; set; }
        bool Selected { get; set; }
        string OrderType { get; set; }
        string ImageType { get; set; }
        string FooterImageType { get; set; }
        string Number { get; set; }
        string Status { get; set; }
        int Timer { get; set; }
        int YellowOverdueTimer { get; set; }
        int RedOverdueTimer { get; set; }
        int CurrentPart { get; set; }
        int NumberOfParts { get; set; }
        /// <summary>
        /// The tile's rows. How many of them a tile control shows is set apart from this array:
        /// Orders4x2Control passes the grid's RowsCount to each tile.
        /// </summary>
        IModificatorViewModel[] Modifiers { get; set; }
        bool IsVisible { get; set; }
        bool IsDeleted { get; set; }
        string Line { get; set; }
        string From { get; set; }
        string CashNumber { get; set; }
        string FromBackgroundColor { get; set; }
        bool ShowOnlyPictureFrom { get; set; }
        DateTime Update { get; set; }
        string OrderTypeColor { get; set; }
        string OrderTypeBackgroundColor { get; set; }
        int ExpiredOrderTime { get; set; }
        string ModifiersBackground { get; set; }
        /// <summary>
        /// Nullable, so a tile can carry no parking time at all.
        /// </summary>
        DateTime? ParkingTime { get; set; }
        bool MultiOrderToRight { get; set; }
        bool MultiOrderToLeft { get; set; }
        bool IsFull { get; set; }
        bool IsDone { get; set; }
        bool TimerShown { get; set; }
        bool IsLeftArrowMFY { get; set; }
        bool IsRightArrowMFY { get; set; }
        bool ContinueToRight { get; set; }
        bool IsFirstBlockInOrder { get; set; }
        bool IsLastBlockInOrder { get; set; }
        bool IsCenterBlockInOrder { get; set; }
        /// <summary>
        /// Takes the window as well as the info, unlike the row's ManualUpdate, which gets only the
        /// info.
        /// </summary>
        void ManualUpdate(IWindowInfo window, IInfo info);
    }

    public interface IModificatorViewModel
    {
        int Amount { get; set; }
        string ImageFirst { get; set; }
        string ImageMod { get; set; }
        string Title { get; set; }
        string GroupColor { get; set; }
        bool IsHeader { get; set; }
        bool IsVisible { get; set; }
        DateTime Update { get; set; }
        bool IsDelete { get; set; }
        bool IsStatusUp { get; set; }
        bool IsStatusDown { get; set; }
        bool IsVisibleRightRow { get; set; }
        bool IsMainModificator { get; set; }
        bool IsEmpty { get; set; }
        void ManualUpdate(IInfo info);
    }

    /// <summary>
    /// A snapshot of a tile with what the screen shows of it, for the diagnostics' autotest dump.
    /// </summary>
    public interface IOrderViewModelAutoTests : IOrderViewModel
    {
        bool CanceledImageShown { get; set; }
        bool IsFromShown { get; set; }
        bool IsLineShown { get; set; }
        bool IsOrderTypeShown { get; set; }
        bool IsPictureFromShown { get; set; }
        bool IsStatusShown { get; set; }
        bool IsTimerShown { get; set; }
        int CurrentPosition { get; set; }
        string FooterBackgroundColor { get; set; }
        string HeaderBackgroundColor { get; set; }
        string NumberOrderValue { get; set; }
    }
}
