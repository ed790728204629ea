/*
 * Keeps a grid of order view models sized from the window zoom settings, feeds them incoming
 * orders, and turns key presses into actions sent through the agent. ManualUpdate copies sizes
 * from the window info and grows the cell array through the order factory. It then calls
 * UpdateParked, which fills cells from the end of the array with parked or done orders. After that
 * it walks the cells from the front and hands each one the next ordinary order. Cells already
 * showing pinned content are kept, so the two passes share Orders and must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services.Interfaces;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models;
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs.Factories;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using ReactiveUI;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace KVS.ViewModels.Kvs.Simple.Orders;

public class OrdersViewModel : ReactiveObject, IOrdersViewModel, Interfaces.KvsLego.Simple.Orders.IOrdersViewModel
{
    public OrdersViewModel(
        IAgentModel agent,
        IOrderFactory orderFactory)
    {
        this.orderFactory = orderFactory;
        this.agent = agent;
    }

    private readonly IAgentModel agent;
    private readonly IOrderFactory orderFactory;
    /// <summary>
    /// The timestamp changes only when the grid is resized or the cell array is rebuilt, raising a
    /// property change that bindings can react to.
    /// </summary>
    public DateTime Update { get => update; set => this.RaiseAndSetIfChanged(ref update, value); }
    public IOrderViewModel[]? Orders { get => orders; set => this.RaiseAndSetIfChanged(ref orders, value); }

    public int Rows { get => rows; set => this.RaiseAndSetIfChanged(ref rows, value); }
    public int Columns { get => columns; set => this.RaiseAndSetIfChanged(ref columns, value); }
    public int RowsCount { get => rowsCount; set => this.RaiseAndSetIfChanged(ref rowsCount, value); }
    public double FontSize { get => fontSize; set => this.RaiseAndSetIfChanged(ref fontSize, value); }
    public double FontSizeHeader { get => fontSizeHeader; set => this.RaiseAndSetIfChanged(ref fontSizeHeader, value); }
    public double FontSizeFooter { get => fontSizeFooter; set => this.RaiseAndSetIfChanged(ref fontSizeFooter, value); }
    public DateTime update = DateTime.Now;
    private IOrderViewModel[]? orders;
    private int rows;
    private int columns;
    private int rowsCount;
    private double fontSize;
    private double fontSizeHeader;
    private double fontSizeFooter;

    public virtual void ManualUpdate(
       IWindowInfoBase window)
    {
        // Window info of any other type is ignored, and the grid stays as it was.
        if (window is IWindowInfo w)
        {
            // Compared before the new zoom values are copied in, so this is true only when the
            // grid shape actually changed.
            var smallWindow = Columns != w.Zoom.Columns ||
                         Rows != w.Zoom.Rows;
            Columns = w.Zoom.Columns;
            Rows = w.Zoom.Rows;
            RowsCount = w.RowsCount;
            FontSize = w.FontSizePosition;
            FontSizeFooter = w.FontSizeFooter;
            FontSizeHeader = w.FontSizeHeader;

            // The array only ever grows. A full set of Columns*Rows new cells is appended after
            // the existing ones, so 4 old cells and a 3x2 grid give 10 cells.
            if (Orders == null ||
                Orders.Length < Columns * Rows)
            {
                var orders = new List<IOrderViewModel>();
                if (Orders != null)
                {
                    orders.AddRange(Orders);
                }

                for (var i = 0; i < Columns * Rows; i++)
                {
                    orders.Add(orderFactory.Create());
                }
                Orders = orders.ToArray();
                // A rebuilt array also needs the Update signal even when the grid shape is
                // unchanged.
                smallWindow = true;
            }

            // Must run before the loop below, which decides whether to keep a cell by the pinned
            // state that this call may have just set.
            UpdateParked(w);

            // index counts w.Orders entries given to or skipped for ordinary cells; it does not
            // advance when a pinned cell is kept, so the next cell receives the same order.
            var index = 0;
            foreach (var order in Orders)
            {
                // A cell counts as pinned when it has the pink modifiers background together with
                // a parking time, or when it is done.
                if (order != null &&
                    ((order.ModifiersBackground == Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.PinkColor &&
                     order.ParkingTime.HasValue) ||
                     order.IsDone))
                {
                    // A visible pinned cell keeps its content while the incoming orders include
                    // a parked or done order.
                    if (order.IsVisible &&
                        w.Orders != null &&
                        w.Orders.Any(o => o.IsParkingOrder ||
                        o.IsDone))
                    {
                        continue;
                    }
                }

                // Parked and done orders never go into ordinary cells; they are skipped here and
                // left to the pinned cells.
                while (w.Orders != null &&
                    w.Orders.Length > index &&
                    (w.Orders[index].IsParkingOrder || w.Orders[index].IsDone))
                {
                    index++;
                }
                // Once the incoming orders run out, or when there are none, the cell receives null
                // and is cleared. This covers every cell in the array, including any beyond
                // Columns*Rows.
                order?.ManualUpdate(w, index < w.Orders?.Length ? w.Orders?[index] : null);
                index++;
            }

            // Setting Update only here avoids a property change on every routine refresh.
            if (smallWindow)
            {
                Update = DateTime.Now;
            }
        }
    }

    private void UpdateParked(
       IWindowInfo w)
    {

        // Nothing is done until there are incoming orders and the cell array covers the whole
        // grid, because the indexes below assume Columns*Rows cells.
        if (w.Orders == null || Orders == null || Orders.Length < Columns * Rows)
        {
            return;
        }

        // Collects the cells filled with a parked or done order during this call; it is compared
        // against the pinned cells further down.
        var parkedRowsExsit = new List<IOrderViewModel>();
        if (w.Orders.Any(order => (order.IsParkingOrder || order.IsDone)))
        {
            var parkings = w.Orders.Where(order => (order.IsParkingOrder || order.IsDone))?.ToList();
            if (parkings != null)
            {
                List<IOrderInfo> orders = new();
                foreach (var order in parkings)
                {
                    if (!orders.Any(o => o.Id == order.Id))
                    {
                        // Orders sharing an Id, or for which IsMulti reports true, are kept
                        // together in reversed order. For example, parkings A1, B, A2, with A1 and
                        // A2 sharing an Id, become A2, A1, B.
                        var parkingsIn = parkings.Where(o => (o.Id == order.Id || o.IsMulti(order))).Reverse();
                        orders.AddRange(parkingsIn);
                    }
                }
                parkings = orders;
            }
            if (parkings != null &&
                parkings.Any())
            {
                // Parked orders fill the grid from its last cell backwards; on a 3x2 grid they go
                // to cells 5, 4, 3 and so on. Any parked orders beyond cell 0 are dropped.
                var rowId = Columns * Rows - 1;
                for (var indexParked = 0; indexParked < parkings.Count; indexParked++)
                {
                    if (rowId < 0)
                    {
                        break;
                    }

                    Orders[rowId]?.ManualUpdate(w, parkings[indexParked]);
                    parkedRowsExsit.Add(Orders[rowId]!);
                    rowId--;
                }
            }
        }

        // These are the visible cells that currently show pinned content, whether or not they were
        // filled during this call.
        var orderRecents = Orders.Where(order =>
            order != null &&
            ((order.ModifiersBackground == Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.PinkColor &&
            order.ParkingTime.HasValue) ||
             order.IsDone) &&
            order.IsVisible)?.ToList();
        if (orderRecents == null ||
            !orderRecents.Any())
        {
            return;
        }

        // When the counts match, the pinned cells are taken to be the ones just filled, and none
        // are cleared.
        if (parkedRowsExsit.Count == orderRecents.Count)
        {
            return;
        }
        // Не нашли ни одной паркивочной позиции, удаляем закладки
        foreach (var orderRecent in orderRecents)
        {
            // If no parked or done orders arrived, every visible pinned cell is cleared by passing
            // null.
            if (!parkedRowsExsit.Any())
            {
                orderRecent?.ManualUpdate(w, null);
                continue;
            }

            // Otherwise only the pinned cells that were not refilled in this call are cleared;
            // cells are matched by reference.
            if (parkedRowsExsit.All(recent => recent != orderRecent))
            {
                orderRecent?.ManualUpdate(w, null);
            }
        }
    }

    private void SendBumpInfoAction(
        IdOperations action,
        InputType type)
    {
        // The message class decides how the agent treats the action: BumpInfo here, InputInfo in
        // SendBaseAction and ParkInfo in SendParkingAction. Each one carries the same two fields.
        var actionInfo = new BumpInfo
        {
            Id = action,
            Type = type
        };

        agent.SendAction(actionInfo);
    }

    private void SendBaseAction(
        IdOperations action,
        InputType type)
    {
        var actionInfo = new InputInfo
        {
            Id = action,
            Type = type
        };

        agent.SendAction(actionInfo);
    }

    public void SendParkingAction(
       IdOperations action,
       InputType type)
    {
        var parkingInfo = new ParkInfo
        {
            Id = action,
            Type = type
        };

        agent.SendAction(parkingInfo);
    }

    public virtual void SendBumpAction(
        bool isBumpParking = false)
    {
        // F9 passes true so that the bump applies to parking, while Enter uses the plain bump.
        SendBumpInfoAction(
           isBumpParking ? IdOperations.UserActionBumpParking : IdOperations.UserActionBump,
           InputType.ClickQuickBump);
    }

    private void HeldScroll()
    {
        SendParkingAction(IdOperations.UserActionParkingBumpDrawer, InputType.HeldScrollKey);
    }

    public virtual void KeyClickAction(
        Key key)
    {
        // Each handled key sends exactly one action, and any key not listed here is ignored.
        switch (key)
        {
            case Key.Enter:
                SendBumpAction();
                break;
            case Key.Left:
                SendBaseAction(IdOperations.UserActionScrollFront, InputType.HeldScrollKey);
                break;
            case Key.Right:
                SendBaseAction(IdOperations.UserActionScrollBack, InputType.HeldScrollKey);
                break;
            case Key.F9:
                SendBumpAction(true);
                break;
            case Key.F10:
                HeldScroll();
                break;
            case Key.F11:
                SendParkingAction(IdOperations.UserActionDeleteKey, InputType.ClickDelete);
                break;
            case Key.F7:
                SendBaseAction(IdOperations.UserActionArrangementBack, InputType.HeldScrollKey);
                break;
            case Key.F8:
                SendBumpInfoAction(IdOperations.UserActionArrangementFront, InputType.HeldScrollKey);
                break;
        }
    }
}
