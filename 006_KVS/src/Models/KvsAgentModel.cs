/*
 * Sits between the agent and the screen, in both directions. Windows the agent raises go through
 * DataReceiver. A KVSParts window becomes a WindowInfo holding converted orders with modifiers,
 * block layout flags for split and multi orders, plugin status and a sound flag. A NewKvsInfo
 * window becomes restart info, and both reach subscribers through Event. In the other direction,
 * SendAction turns screen inputs into server Input commands and passes them to the agent.
 * recentOrdersCount keeps the active order count from one window to the next, so the sound
 * decision depends on the order in which windows arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrontLightning.Common.Communication.Interfaces;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Models.Interfaces;
using KVS.Models.BussinesLogic;
using KVS.Models.ControlInfos;
using KVS.Models.Interfaces;
using NLog;
using Brarovo.Front.Api.Lightning.Domain.Inputs;
using ServerWindow = Brarovo.Front.Api.Lightning.KVS.Domain.Window;

namespace KVS.Models
{
    public class KvsAgentModel : IAgentModel
    {
        /// <summary>
        /// Supplies timeouts, font sizes, row limits, the queue numbers for the arrows and the
        /// working modes that control sound.
        /// </summary>
        private IFrontLightnSettings frontSettings;
        private IAgent agent;
        /// <summary>
        /// Active order count from the previous KVSParts window; SetIsNeedPlaySound compares the
        /// new count with it, and 0 means the screen had no unfinished orders last time.
        /// </summary>
        private int recentOrdersCount = 0;
        private readonly ILogger logger = LogManager.GetLogger("AgentModel");
        public event IAgentModel.AgentModelEventHandler Event;

        public KvsAgentModel(IAgent agent, IFrontLightnSettings frontSettings)
        {
            this.frontSettings = frontSettings;
            this.agent = agent;
            // An empty starting handler lets DataReceiver raise Event without checking for
            // subscribers.
            Event = _ => { };
            // From here on every window the agent raises is handled by DataReceiver.
            this.agent.Event += DataReceiver;
        }

        /// <summary>
        /// Only KVSParts and NewKvsInfo windows are forwarded; the default branch drops every other
        /// window type.
        /// </summary>
        private void DataReceiver(Brarovo.Front.Api.Lightning.Domain.Window.WindowBase window)
        {
            switch (window)
            {
                case ServerWindow.KVSParts kvsParts:
                    {
                        // Row count and order font size are looked up by the number of blocks on
                        // screen, so a 3 by 2 zoom passes 6; the literal fallbacks of 9 and 30
                        // apply only when frontSettings is null. ShowingErrorWithTimer is on when
                        // either the empty-history or the old-orders error is shown. With no
                        // KvsBase a default KvsBaseInfo is sent, and then the touch screen and
                        // work status values are not copied even though they come from kvsParts
                        // itself.
                        var windowInfo = new WindowInfo
                        {
                            LoadingHistory = kvsParts.LoadingHistory,
                            EmptyHistoryMessageTimeout = frontSettings.EmptyHistoryMessageTimeout,
                            ShowingErrorWithTimer = kvsParts.ShowingHistoryIsEmpty || kvsParts.ShowingOldOrdersError,
                            HidingErrorWithTimer = kvsParts.HidingErrorWithTimer,
                            TryCountLimit = window.RetriesCount,
                            Zoom = new ZoomInfo { Columns = kvsParts.Zoom.Columns, Rows = kvsParts.Zoom.Rows },
                            RowsCount = frontSettings?.GetMaxRowsInBlock(kvsParts.Zoom.Columns * kvsParts.Zoom.Rows) ?? 9,
                            FontSizePosition = frontSettings?.FontSizeForOrder(kvsParts.Zoom.Columns * kvsParts.Zoom.Rows) ?? 30,
                            FontSizeFooter = frontSettings?.FontSizeFooter ?? 30,
                            FontSizeHeader = frontSettings?.FontSizeHeader ?? 30,
                            Orders = FillOrders(kvsParts.Orders, kvsParts.Zoom),
                            Window = "kvsParts",
                            ChangeStatus = kvsParts.ChangeStatus,
                            OrdersCountWait = kvsParts.OrdersCountWait,
                            IsFullScreen = kvsParts.IsFullScreen,
                            ExceptionMessage = kvsParts.ExceptionMessage,
                            TryCount = kvsParts.TryCount,
                            KvsBaseInfo = kvsParts.KvsBase == null
                            ? new KvsBaseInfo()
                            : new KvsBaseInfo
                            {
                                MonitorName = kvsParts.KvsBase.MonitorName,
                                TouchScreenEnabled = kvsParts.TouchScreenEnabled,
                                LineEnabled = kvsParts.KvsBase.Status,
                                WorkStatusEnabled = kvsParts.NeedShowWorkStatus
                            },
                            ComStatus = kvsParts.ComStatus,
                            ComError = kvsParts.ComError,
                            NotShownParkedWaiting = kvsParts.NotShownParkedCount,
                            Average = kvsParts.KvsBase?.Average ?? string.Empty,
                            MainTerminal = kvsParts.KvsBase?.MainTerminal ?? string.Empty,
                            MainTerminalColor = kvsParts.KvsBase?.MainTerminalColor ?? string.Empty,
                            PluginStatus = FillPluginStatus(kvsParts.PluginStatus),
                            ShowingOldOrdersError = kvsParts.ShowingOldOrdersError,
                            ShowingHistoryIsEmpty = kvsParts.ShowingHistoryIsEmpty,
                            OldOrdersMessageTimeout = frontSettings?.OldOrdersMessageTimeout ?? 30
                        };
                        // The sound flag is set before Event is raised so subscribers see its
                        // final value; this call also updates recentOrdersCount.
                        SetIsNeedPlaySound(windowInfo);
                        Event(windowInfo);
                        break;
                    }
                case ServerWindow.NewKvsInfo newKvsInfo:
                    {
                        // A new-KVS window carries only the name, which is wrapped for
                        // subscribers.
                        var windowRestartInfo = new WindowRestartInfo
                        {
                            KvsName = newKvsInfo.KvsName,
                        };
                        Event(windowRestartInfo);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when the server sent no plugin status; otherwise one ComponentStatusInfo
        /// per component, in server order, with each Messages array assigned by reference rather
        /// than copied.
        /// </summary>
        private IPluginStatusInfo FillPluginStatus(
            Brarovo.Front.Api.Lightning.Domain.Entities.PluginStatus kvsPartsPluginStatus)
        {
            IPluginStatusInfo pluginInfo = null;
            if (kvsPartsPluginStatus != null)
            {
                pluginInfo = new PluginStatusInfo();
                var componentStatusInfos = new List<IComponentStatusInfo>();
                foreach (var component in kvsPartsPluginStatus.ComponentStatuses)
                {
                    IComponentStatusInfo componentInfo = new ComponentStatusInfo
                    {
                        Title = component.Title,
                        Status = component.Status,
                        Color = component.Color,
                        Messages = component.Messages
                    };
                    componentStatusInfos.Add(componentInfo);
                }

                pluginInfo.ComponentStatuses = componentStatusInfos.ToArray();
            }

            return pluginInfo;
        }

        /// <summary>
        /// Works in three passes over the same list. The first converts each server order and its
        /// modifiers. The second sets first, last and center block flags for orders split into
        /// parts and aligns multi order groups. The third sets ContinueToRight at the end of each
        /// run of entries. The zoom gives the grid width and height used to find which row a split
        /// order sits in.
        /// </summary>
        private IOrderInfo[] FillOrders(List<Brarovo.Front.Api.Lightning.KVS.Domain.Entities.Order> orders, Brarovo.Front.Api.Lightning.KVS.Domain.Window.Zoom zoom)
        {
            var ordersInfo = new List<IOrderInfo>();
            foreach (var order in orders)
            {
                // Empty slots stay as placeholders with only IsEmpty set, which keeps the list
                // indices the row check below relies on.
                if (order.IsEmpty)
                {
                    ordersInfo.Add(new OrderInfo{IsEmpty = true});
                    continue;
                }

                IOrderInfo orderInfo = new OrderInfo
                {
                    Line = order.Line,
                    CashNumber = order.CashNumber,
                    IsDeleted = order.IsDeleted,
                    Id = order.Id,
                    Selected = order.Selected,
                    OrderType = order.OrderType,
                    OrderTypeColor = order.OrderTypeColor,
                    OrderTypeBackgroundColor = order.OrderTypeBackgroundColor,
                    Number = order.Number,
                    Status = order.Status,
                    DateShown = order.DateShown,
                    YellowOverdueTimer = order.YellowOverdueTimer,
                    RedOverdueTimer = order.RedOverdueTimer,
                    CurrentPart = order.CurrentPart,
                    NumberOfParts = order.NumberOfParts,
                    From = order.From,
                    FromBackgroundColor = order.FromBackgroundColor,
                    ShowOnlyPictureFrom = order.ShowOnlyPictureFrom,
                    ModifiersBackground = order.OrderBackgroundColor,
                    ParkingTime = order.ParkingTime,
                    MultiOrderToLeft = order.MultiOrderToLeft,
                    MultiOrderToRight = order.MultiOrderToRight,
                    GroupId = order.GroupId,
                    ImageType = order.ImageType,
                    FooterImageType = order.FooterImageType,
                    DateForTimer = order.DateForTimer,
                    IsDone = order.IsDone,
                    CloseDateTimePriority = order.CloseDateTimePriority
                };

                // Arrow flags depend only on the order's Line and the configured queue numbers.
                SetQueueArrow(orderInfo);

                var modificators = new List<IModificatorInfo>();
                foreach (var modificator in order.Modificators)
                {
                    IModificatorInfo modificatorInfo = new ModificatorInfo
                    {
                        Amount = modificator.Amount,
                        Title = modificator.Title,
                        GroupColor = modificator.GroupColor,
                        IsHeader = modificator.IsHeader,
                        IsDelete = modificator.IsDelete,
                        IsMainModificator = modificator.IsMainModificator,
                        IsStatusDown = modificator.IsStatusDown,
                        IsStatusUp = modificator.IsStatusUp,
                        IsVisibleRightRow = modificator.IsVisibleRightRow,
                        ImageMod = modificator.ImageMod,
                    };
                    modificators.Add(modificatorInfo);
                }

                orderInfo.ModifiersInfo = modificators.ToArray();
                ordersInfo.Add(orderInfo);
            }

            // Ids already handled are recorded so each split order and each multi order group is
            // processed once, at the first of its entries met in list order.
            var alreadyChangedParts = new List<Guid>();
            var alreadyAlignedMultiOrders = new List<Guid>();
            // Parked or done entries, kept as a separate list; for orders in this group the row
            // check uses their positions within this list instead of the full list.
            var parkingOrders = ordersInfo.Where(o => o.ParkingTime.HasValue || o.IsDone).ToList();
            foreach (var order in ordersInfo)
            {
                // A single-part order is its own first, last and center block; it goes on to multi
                // order alignment only when MultiOrderToRight is set.
                if (order.NumberOfParts == 1)
                {
                    order.IsFirstBlockInOrder = true;
                    order.IsLastBlockInOrder = true;
                    order.IsCenterBlockInOrder = true;
                    if (!order.MultiOrderToRight)
                        continue;
                }

                if (order.NumberOfParts != 1 && !alreadyChangedParts.Contains(order.Id))
                {
                    // parts is a lazy query that runs again on each use; first and last follow
                    // list order. A piece that does not start at part 1 is explicitly not marked
                    // first, while the last visible part is always marked last.
                    var parts = ordersInfo.Where(o => o.Id == order.Id);
                    var first = parts.First();
                    var last = parts.Last();
                    first.IsFirstBlockInOrder = first.CurrentPart == 1;
                    last.IsLastBlockInOrder = true;

                    // By default the center flag goes on the first part, and only when the order
                    // starts here.
                    var setCenter = first.CurrentPart == 1;

                    // The center moves to the middle part only when more than two parts are shown,
                    // the grid has more than two columns, and the parts run from part 1 to the
                    // final part; indices come from the parking list when the first part is parked
                    // or done.
                    if (parts.Count() > 2 && zoom.Columns > 2 && first.CurrentPart == 1
                        && last.CurrentPart == last.NumberOfParts)
                    {
                        var firstIndex = 0;
                        var lastIndex = 0;
                        if (first.ParkingTime.HasValue || first.IsDone)
                        {
                            firstIndex = parkingOrders.IndexOf(first);
                            lastIndex = parkingOrders.IndexOf(last);
                        }
                        else
                        {
                            firstIndex = ordersInfo.IndexOf(first);
                            lastIndex = ordersInfo.IndexOf(last);
                        }

                        // Row i covers indices i*Columns through i*Columns+Columns-1. For example,
                        // with 4 columns and parts at 4, 5 and 6, row 1 covers 4 to 7, so
                        // centerPartIndex is ceil(3/2)-1 = 1 and the middle part gets the flag.
                        // Parts spread over two rows match no row, and the center falls back to
                        // the first part.
                        for (int i = 0; i < zoom.Rows; i++)
                        {
                            var firstInRow = i * zoom.Columns;
                            var lastInRow = firstInRow + (zoom.Columns - 1);
                            if (firstIndex >= firstInRow && lastIndex <= lastInRow)
                            {
                                var centerPartIndex = (int)Math.Ceiling(parts.Count() / 2.0) - 1;
                                parts.ToArray()[centerPartIndex].IsCenterBlockInOrder = true;
                                setCenter = false;
                                break;
                            }
                        }
                    }

                    if (setCenter)
                        first.IsCenterBlockInOrder = true;

                    // The Id is added once per part; the duplicates do not change the Contains
                    // checks.
                    alreadyChangedParts.AddRange(parts.Select(e => e.Id));
                }

                // Every entry with this Id, or for which IsMulti(order) returns true, is aligned
                // as one group, and the Ids of the whole group are recorded.
                if (order.MultiOrderToRight && !alreadyAlignedMultiOrders.Contains(order.Id))
                {
                    var multiOrder = ordersInfo.Where(o => o.Id == order.Id || o.IsMulti(order));
                    UpdatePositionsForMultiOrder(multiOrder.ToList());
                    alreadyAlignedMultiOrders.AddRange(multiOrder.Select(e => e.Id));
                }
            }

            // ContinueToRight is set on the final entry and on the last entry before each change
            // in parking or done status. It is true when that entry has later parts (CurrentPart
            // below NumberOfParts) or a multi order to its right. For active, active, parked, the
            // second active entry and the parked one are set; entries inside a run are not touched
            // here.
            IOrderInfo lastorder = null;
            for (int i = 0; i < ordersInfo.Count; i++)
            {
                if (i == ordersInfo.Count - 1)
                {
                    ordersInfo[i].ContinueToRight =
                        ordersInfo[i].CurrentPart < ordersInfo[i].NumberOfParts || ordersInfo[i].MultiOrderToRight;
                }

                if (lastorder != null)
                {
                    if (lastorder.IsParkingOrder != ordersInfo[i].IsParkingOrder ||
                        lastorder.IsDone != ordersInfo[i].IsDone)
                    {
                        lastorder.ContinueToRight = lastorder.CurrentPart < lastorder.NumberOfParts || lastorder.MultiOrderToRight;
                    }
                }

                lastorder = ordersInfo[i];
            }

            return ordersInfo.ToArray();
        }


        /// <summary>
        /// A group of one is left alone. maxModifiers is the longest modifier list among entries
        /// that have one, or 0 if none do. isFull is true when any entry is split into parts; it is
        /// stored on every entry, and then no padding is done. Otherwise shorter entries get
        /// IsEmpty modificators appended up to the longest list, so lists of 3 and 5 give the first
        /// 2 blanks, and a null list gets maxModifiers blanks.
        /// </summary>
        private void UpdatePositionsForMultiOrder(List<IOrderInfo> multiOrder)
        {
            if (multiOrder.Count > 1)
            {
                var maxModifiers = multiOrder
                    .Where(e => e.ModifiersInfo != null).OrderBy(e => e.ModifiersInfo.Length)
                        .Select(e => e.ModifiersInfo.Length).LastOrDefault();

                var isFull = multiOrder.Any(e => e.NumberOfParts > 1);

                foreach (var part in multiOrder)
                {
                    part.IsFull = isFull;
                    if (!part.IsFull)
                    {
                        if (part.ModifiersInfo == null || part.ModifiersInfo.Length < maxModifiers)
                        {
                            var modifiersForPart = new List<IModificatorInfo>();
                            if (part.ModifiersInfo != null)
                            {
                                modifiersForPart.AddRange(part.ModifiersInfo);
                            }

                            var modifiersCountEmpty = maxModifiers - modifiersForPart.Count;

                            for (int i = 0; i < modifiersCountEmpty; i++)
                            {
                                IModificatorInfo newModificator = new ModificatorInfo
                                {
                                    IsEmpty = true
                                };
                                modifiersForPart.Add(newModificator);
                            }

                            part.ModifiersInfo = modifiersForPart.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a screen input to a server Input by its Type. A Type that needs a specific
        /// interface, such as IBumpInfo, IStatusInfo or IParkInfo, produces nothing when the object
        /// lacks it. A null action, a non-IInputInfo action or an unlisted Type also leaves inp
        /// null, so nothing is sent.
        /// </summary>
        public void SendAction(IInputInfoBase action)
        {
            logger.Info("Get action " + action?.GetType().Name);
            Input inp = null;
            switch (action)
            {
                case IInputInfo iInputInfo:
                    {
                        switch (iInputInfo.Type)
                        {
                            case FrontLightning.Common.Enums.InputType.KvsButton:
                                {
                                    inp = new Brarovo.Front.Api.Lightning.KVS.Domain.Inputs.KvsWindowInput
                                    {
                                        buttonId = iInputInfo.Id
                                    };
                                    break;
                                }
                            case FrontLightning.Common.Enums.InputType.KvsBump:
                                {
                                    // A bump input that is not an IBumpInfo leaves inp null.
                                    if (!(iInputInfo is IBumpInfo bumpInfo))
                                        break;

                                    logger.Info($"Get InputType.KvsBump input {iInputInfo.Id} {bumpInfo.OrderId}");

                                    var inputReq = new Brarovo.Front.Api.Lightning.KVS.Domain.Inputs.KvsBumpInput
                                    {
                                        buttonId = bumpInfo.Id,
                                        orderId = bumpInfo.OrderId,
                                    };

                                    inp = inputReq;
                                    break;
                                }
                            case FrontLightning.Common.Enums.InputType.KvsChangeLineStatus:
                                {
                                    if (!(iInputInfo is IStatusInfo statusInfo))
                                        break;

                                    inp = new Brarovo.Front.Api.Lightning.KVS.Domain.Inputs.KvsChangeLineStatusInput
                                    {
                                        buttonId = statusInfo.Id,
                                        lineEnabled = statusInfo.Status
                                    };
                                    break;
                                }
                            case FrontLightning.Common.Enums.InputType.KvsGraphicClosing:
                                {
                                    inp = new GraphicClosing();
                                    break;
                                }
                            case FrontLightning.Common.Enums.InputType.KvsPark:
                                {
                                    IParkInfo parkInfo = iInputInfo as IParkInfo;
                                    if (parkInfo != null)
                                    {
                                        inp = new Brarovo.Front.Api.Lightning.KVS.Domain.Inputs.KvsParkOrderInput
                                        {
                                            buttonId = parkInfo.Id
                                        };
                                    }
                                    break;
                                }
                        }

                        break;
                    }
                default:
                    break;
            }

            // The input is delivered only when the agent is a KVSBussinesLogic; with any other
            // agent the built input is dropped.
            if (inp != null)
            {
                if (agent is KVSBussinesLogic logic)
                {
                    logger.Info("Get inp " + inp.GetType().Name);
                    logic.Send(inp);
                }
            }
        }

        /// <summary>
        /// Decides whether the screen should play a sound for new orders. Active orders are those
        /// shown plus those waiting, minus done ones. In first mode the sound plays when orders
        /// appear on an empty screen; in all mode it plays whenever the active count grows.
        /// </summary>
        private void SetIsNeedPlaySound(IWindowInfo windowInfo)
        {
            if (windowInfo == null)
                return;

            // The flag is cleared first, so every early return leaves it false.
            windowInfo.IsNeedPlaySound = false;

            // Sound is off when working mode is switched off, or when neither first mode nor all
            // mode is set.
            if (frontSettings.WorkingModeIsActive == false)
                return;

            if (!frontSettings.WorkingModeIsFirst.GetValueOrDefault(false) &&
                !frontSettings.WorkingModeIsAll.GetValueOrDefault(false))
                return;

            // Counts orders already done; it stays null when Orders is null.
            var cookedOrdersCount = windowInfo.Orders
                ?.Where(order => order.IsDone)
                ?.Count();

            // With no unfinished orders on screen the counter resets to 0, since null Orders also
            // yields 0 through ??, so the next window with orders counts as the first after an
            // empty screen.
            if (windowInfo.Orders == null || windowInfo.Orders.Length - cookedOrdersCount <= 0)
            {
                recentOrdersCount = windowInfo.Orders?.Length - cookedOrdersCount ?? 0;
                return;
            }

            // First mode alone sounds only on the step from an empty screen (recentOrdersCount 0)
            // to having orders.
            if (frontSettings.WorkingModeIsFirst.GetValueOrDefault(false) &&
                !frontSettings.WorkingModeIsAll.GetValueOrDefault(false) && recentOrdersCount == 0)
                windowInfo.IsNeedPlaySound = true;

            // All mode sounds whenever the active count grows. For example, with a previous count
            // of 3 and now 4 shown, 1 waiting and 1 done, 4 exceeds 3 and the sound plays. When
            // both modes are set the first-mode rule is skipped and only this one applies.
            if (frontSettings.WorkingModeIsAll.GetValueOrDefault(false)
                    && recentOrdersCount < windowInfo.Orders.Length + windowInfo.OrdersCountWait - cookedOrdersCount)
                windowInfo.IsNeedPlaySound = true;

            // Stored for comparison with the next window.
            recentOrdersCount = windowInfo.Orders.Length + windowInfo.OrdersCountWait - cookedOrdersCount.GetValueOrDefault();
        }

        public void LetsGo(string argument) => agent.Start(argument);

        /// <summary>
        /// Clears an arrow whose queue number is not configured. Otherwise Line is parsed as an
        /// integer and compared with the configured numbers. With left 1 and right 2, Line "2"
        /// turns the right arrow on and the left one off. A blank or non-numeric Line gets only the
        /// clearing. The right check runs second, so when both settings hold the same number the
        /// right arrow wins.
        /// </summary>
        private void SetQueueArrow(IOrderInfo orderInfo)
        {
            if (orderInfo == null)
                return;

            if (!frontSettings.MFYforLeftArrow.HasValue)
                orderInfo.IsLeftArrowMFY = false;

            if (!frontSettings.MFYforRightArrow.HasValue)
                orderInfo.IsRightArrowMFY = false;

            if (string.IsNullOrWhiteSpace(orderInfo.Line))
                return;

            if (!int.TryParse(orderInfo.Line, out var queue))
                return;

            if (frontSettings.MFYforLeftArrow.HasValue)
            {
                if (queue == frontSettings.MFYforLeftArrow.Value)
                {
                    orderInfo.IsRightArrowMFY = false;
                    orderInfo.IsLeftArrowMFY = true;
                }
            }

            if (frontSettings.MFYforRightArrow.HasValue)
            {
                if (queue == frontSettings.MFYforRightArrow.Value)
                {
                    orderInfo.IsLeftArrowMFY = false;
                    orderInfo.IsRightArrowMFY = true;
                }
            }
        }
    }
}
