/*
 * Maps terminal inputs to outgoing action strings of the form "<operation>" or "<operation>
 * <payload>", and returns an empty string when nothing should be sent. GetUserAction takes an
 * Input object from the window, buttons or serial handling. It pulls out the operation id, an
 * optional order id and an optional line status, then hands them to ProcessKvsInputs.
 * ProcessKvsInputs queries or changes the KVSView and builds the message. ProcessExternalInputs
 * parses a raw serial command, wraps it in an external Input and routes it through GetUserAction.
 * When parking is enabled, a background loop shares lastInputTime with ProcessKvsInputs to reset
 * park mode after a period without input.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FrontLightning.Common.Configs;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Inputs;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Inputs;

namespace KVS.Models.BussinesLogic.Logics
{
    public class KVSUserActions : IDisposable
    {
        /// <summary>
        /// Set once Dispose has run, so later Dispose calls return at once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Created only when parking is enabled; otherwise it and task stay null, and Dispose skips
        /// them through the null-conditional calls.
        /// </summary>
        private readonly CancellationTokenSource cancelSource;
        private Task task;
        private ILog log;
        private KVSView view;
        private string kvsName;
        /// <summary>
        /// The 30 here is overwritten in the constructor by the settings value.
        /// </summary>
        private int parkModeResetTimeoutInSeconds = 30;
        /// <summary>
        /// Starts at MinValue, so the timeout counts as expired until the first processed input.
        /// Until then the background loop calls ParkModeReset on every tick.
        /// </summary>
        private DateTime lastInputTime = DateTime.MinValue;
        private readonly IFrontLightnSettings frontSettings;

        public KVSUserActions(KVSView view, string kvsName, IFrontLightnSettings frontSettings, ILog log)
        {
            this.log = log;
            this.kvsName = kvsName;
            this.view = view;
            this.frontSettings = frontSettings;
            parkModeResetTimeoutInSeconds = frontSettings.ParkModeResetTimeoutInSeconds;
            // The park-reset loop only starts when ParkingEnable is true; a null or false setting
            // leaves no background task.
            if (frontSettings.ParkingEnable == true)
            {
                cancelSource = new CancellationTokenSource();

                // Checks once per second whether the time since the last input is past the
                // timeout. Example: with a 30-second timeout and the last input at 12:00:00, every
                // tick from just after 12:00:30 calls ParkModeReset, and this repeats each second
                // until a new input moves lastInputTime.
                task = Task.Run(() =>
                {
                    while (!cancelSource.IsCancellationRequested)
                    {
                        // Dispose waits for this loop, so shutdown can take up to about one sleep
                        // interval.
                        Thread.Sleep(1000);
                        if (lastInputTime.AddSeconds(parkModeResetTimeoutInSeconds) < DateTime.Now)
                            view.ParkModeReset();
                    }
                });
            }
        }

        /// <summary>
        /// Returns the message to send, or an empty string. The input types are tested in a fixed
        /// order, and the first match supplies the fields. An input type not listed leaves
        /// kvsAction as None.
        /// </summary>
        public string GetUserAction(Input input)
        {
            // These defaults stand when the input carries no order id or status: Guid.Empty for
            // the order and an empty status.
            var kvsAction = IdOperations.None;
            var orderIdAction = Guid.Empty;
            var status = string.Empty;

            try
            {
                // On Initialized with a non-empty settings JSON, the reply is "<kvsName> <json>"
                // and no action processing happens. With empty JSON the input falls through the
                // type checks below.
                if (input is Initialized)
                {
                    var documentSize = frontSettings.GetJsonStringSettings();

                    if (!String.IsNullOrEmpty(documentSize))
                        return kvsName + " " + documentSize;
                }

                if (input is KvsWindowInput kvsInput)
                {
                    kvsAction = kvsInput.buttonId;
                }
                else
                {
                    if (input is KvsBumpInput kvsInputBump)
                    {
                        kvsAction = kvsInputBump.buttonId;
                        orderIdAction = kvsInputBump.orderId;
                        log.Info("orderIdAction " + kvsInputBump.orderId);
                    }
                    else
                    {
                        if (input is KvsChangeLineStatusInput kvsInputChangeStatus)
                        {
                            kvsAction = kvsInputChangeStatus.buttonId;
                            // The bool is converted with ToString, so the payload is "True" or
                            // "False", for example "ChangeLineStatus True".
                            status = kvsInputChangeStatus.lineEnabled.ToString();
                            log.Info("status: '" + status + "'");
                        }
                        else
                        {
                            // Park-order inputs carry only the button id; the order to park is
                            // chosen later by the view.
                            if (input is KvsParkOrderInput kvsInputParkOrder)
                            {
                                kvsAction = kvsInputParkOrder.buttonId;
                            }
                            else
                            {
                                if (input is ExternalInput externalInput)
                                {
                                    kvsAction = externalInput.buttonId;
                                }
                                else
                                {
                                    if (input is ExternalBumpInput externalInputBump)
                                    {
                                        kvsAction = externalInputBump.buttonId;
                                        orderIdAction = externalInputBump.orderId;
                                        log.Info("orderIdAction " + externalInputBump.orderId);
                                    }
                                    else
                                    {
                                        if (input is ExternalParkOrderInput externalInputParkOrder)
                                        {
                                            kvsAction = externalInputParkOrder.buttonId;
                                        }
                                        else
                                        {
                                            if (input is ExternalChangeLineStatusInput externalInputChangeStatus)
                                            {
                                                kvsAction = externalInputChangeStatus.buttonId;
                                                status = externalInputChangeStatus.lineEnabled.ToString();
                                                log.Info("status: '" + status + "'");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                log.Info("kvsAction " + kvsAction);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            // Guid.Empty stands for "no order given", so that case is logged without an order.
            if (orderIdAction != Guid.Empty)
                log?.StructureLoggingInfo("{Action} for {Order} for terminal {Terminal}", Convert.ToString(kvsAction), Convert.ToString(orderIdAction), kvsName);
            else
                log?.StructureLoggingInfo("{Action} for terminal {Terminal}", Convert.ToString(kvsAction), kvsName);
            // The Guid is passed as a nullable and is never null here, so GetOrderToBump receives
            // Guid.Empty when no order was given.
            return ProcessKvsInputs(kvsAction, status, orderIdAction);
        }

        /// <summary>
        /// Each matching branch below sets resultAction, and a later match would overwrite an
        /// earlier one. Early returns skip the lastInputTime update, so ignored inputs do not delay
        /// the park reset.
        /// </summary>
        private string ProcessKvsInputs(IdOperations input, string status = "", Guid? orderIdAction = null)
        {
            // The screen's keys and buttons are named after the control that sends them; these
            // are the operations they stand for.
            input = input switch
            {
                IdOperations.UserActionBump => IdOperations.Bump,
                IdOperations.UserActionBumpParking => IdOperations.ParkOrder,
                IdOperations.UserActionScrollFront or IdOperations.LEFT => IdOperations.ScrollToUp,
                IdOperations.UserActionScrollBack or IdOperations.RIGHT => IdOperations.ScrollToAdvanceOrders,
                IdOperations.UserActionParkingBumpDrawer => IdOperations.ScrollToDown,
                IdOperations.UserActionDeleteKey => IdOperations.SendParkStateEvent,
                IdOperations.UserActionArrangementFront => IdOperations.GetOrderForSkipingInfos,
                IdOperations.UserActionArrangementBack => IdOperations.ScrollFirstCell,
                IdOperations.REPEAT => IdOperations.GetHistory,
                IdOperations.ZOOM => IdOperations.ChangeZoom,
                IdOperations.CloseOldOrdersDialog => IdOperations.GetOldOrders,
                IdOperations.LockOrUnlockFrontApp => IdOperations.ChangeLineStatus,
                _ => input
            };

            // Every input is dropped while history is loading.
            if (view.LoadingHistory)
            {
                return string.Empty;
            }

            // When error hiding is on, a history or old-orders press first tries to dismiss the
            // shown message. If that succeeds, the press is consumed and nothing is sent.
            if (view.EnabledHidingErrorWithTimer)
            {
                if (input == IdOperations.GetHistory)
                {
                    var result = view.HideEmptyHistoryMesssage();
                    if (result)
                        return string.Empty;
                }
                else if (input == IdOperations.GetOldOrders)
                {
                    var result = view.HideOldOrdersError();
                    if (result)
                        return string.Empty;
                }
            }

            var resultAction = string.Empty;

            lastInputTime = DateTime.Now;

            log.Info($"ProcessKvsInputs: Get input \"{input}\"");

            // Serving is refused while held scroll is active. If the view finds no order to serve,
            // nothing is sent.
            if (input == IdOperations.Bump)
            {
                if (view.IsHeldScroll)
                {
                    log.Info("Can't serve current, held scroll is active");

                    return string.Empty;
                }

                var orderId = view.GetOrderToBump(orderIdAction);

                if (orderId != null)
                {
                    resultAction = $"{IdOperations.ServeCurrent} {orderId}";
                }
            }

            // Sends the list of order ids as serialized JSON, and only when the list is non-empty.
            if (input == IdOperations.GetOrderForSkipingInfos)
            {
                var orders = view.GetOrderForSkipingInfos();

                if (orders.Any())
                {
                    var orderForSkipingInfo = new OrdersForSkipingInfo
                    { OrderIds = orders };

                    resultAction =
                        $"{IdOperations.SkipForwardOrders} " +
                        $"{SerializeHelper.Serialize(orderForSkipingInfo)}";
                    log?.StructureLoggingInfo("Send {Action} for order {OrderId} for terminal {Terminal}", Convert.ToString(input), string.Join(",", orders.Select(o => Convert.ToString(o)).ToArray()), kvsName);
                }
            }

            if (input == IdOperations.ChangeLineStatus)
            {
                resultAction = $"{IdOperations.ChangeStatus} {status}";
            }

            // RunningRenderByArrow is given a direction, 1 forward and -1 back. The operation is
            // sent out only when that call returns false.
            if (input == IdOperations.ScrollToUp || input == IdOperations.ScrollToAdvanceOrders)
            {
                if (input == IdOperations.ScrollToAdvanceOrders)
                {
                    if (!view.RunningRenderByArrow(1))
                        resultAction = $"{IdOperations.NextHistoryOrders}";
                }
                else if (input == IdOperations.ScrollToUp)
                {
                    if (!view.RunningRenderByArrow(-1))
                        resultAction = $"{IdOperations.PreviousHistoryOrders}";
                }
            }


            // Both operations send the view's parking infos in the same format: parking asks the
            // plug-in to park them, the other to toggle them. An empty list sends nothing.
            if (input == IdOperations.SendParkStateEvent || input == IdOperations.GetParkingOrders)
            {
                var orders = view.GetOrderParkingInfos();

                if (orders.Any())
                {
                    var orderForParkingInfo = new OrdersForParkingInfo
                    { OrderParkingInfo = orders };

                    resultAction =
                        $"{(input == IdOperations.SendParkStateEvent ? IdOperations.ParkOrder : IdOperations.UnParkOrder)} " +
                        $"{SerializeHelper.Serialize(orderForParkingInfo)}";
                    log?.StructureLoggingInfo("Send {Action} for order {OrderId} for terminal {Terminal}", Convert.ToString(input), string.Join(",", orders.Select(o => Convert.ToString(o.Id)).ToArray()), kvsName);
                }
            }

            if (input == IdOperations.GetHistoryCount)
            {
                resultAction = $"{IdOperations.GetHistoryCount}";
            }
            
            // Starts the view's history loading before sending the request. Until loading ends,
            // the check at the top of this method drops all further input.
            if (input == IdOperations.GetHistory)
            {
                resultAction = string.Empty;
                if (!view.LoadingHistory)
                {
                    view.LoadingForHistory();
                    resultAction = $"{IdOperations.GetHistoryOrders}";
                }
            }

            // Only changes view state and returns nothing to send.
            if (input == IdOperations.ScrollToDown)
            {
                view.ActiveHeldScroll();
            }

            // The view picks the order to park. If it returns null, nothing is sent.
            if (input == IdOperations.ParkOrder)
            {
                var orderParkId = view.GetParkingToBump();

                if (orderParkId != null)
                {
                    resultAction = $"{IdOperations.ServeHeld} {orderParkId}";
                }
            }

            // One branch serves both operations: the bool passed to the view is true only for
            // EnableTouchScreen.
            if (input == IdOperations.EnableTouchScreen || input == IdOperations.DisableTouchScreen)
            {
                view.ChangeActiveTouchScreen(input == IdOperations.EnableTouchScreen);
            }

            if (input == IdOperations.ChangeZoom)
            {
                resultAction = $"{input}";
            }

            if (input == IdOperations.ScrollFirstCell)
            {
                view.ReturnFirstCell();
            }

            // Replies with the view's terminal status serialized as JSON, under the name of the
            // plug-in's loading-status request.
            if (input == IdOperations.RequestTerminalStatus)
            {
                resultAction = $"{IdOperations.LoadingStatus} {SerializeHelper.Serialize(view.GetTerminalStatus())}";
            }

            return resultAction;
        }

        /// <summary>
        /// Takes a serial command named after an IdOperations member and turns it into an external
        /// Input for GetUserAction. Unparsable text, and parsed values with no case below, give an
        /// empty string.
        /// </summary>
        public string ProcessExternalInputs(string input)
        {
            log.Info("Get external input \"" + input + "\"");

            string result = string.Empty;
            Guid? orderIdAction = null;

            // Enum.TryParse with no ignoreCase argument matches names case-sensitively. It also
            // accepts numeric strings, which then fall through the switch if they match no case.
            if (!Enum.TryParse(input, out IdOperations actionId))
            {
                return result;
            }

            Input inputFromCom = null;

            switch (actionId)
            {
                // Com0 to Com7 pass their digit to the view, which returns an order id or null.
                // For example, "Com3" asks for the id for number 3. A non-null result becomes a
                // Bump for that order below, and a null result sends nothing.
                case IdOperations.Com0:
                    orderIdAction = view.OrderIdByNumberFromCom(0);
                    break;
                case IdOperations.Com1:
                    orderIdAction = view.OrderIdByNumberFromCom(1);
                    break;
                case IdOperations.Com2:
                    orderIdAction = view.OrderIdByNumberFromCom(2);
                    break;
                case IdOperations.Com3:
                    orderIdAction = view.OrderIdByNumberFromCom(3);
                    break;
                case IdOperations.Com4:
                    orderIdAction = view.OrderIdByNumberFromCom(4);
                    break;
                case IdOperations.Com5:
                    orderIdAction = view.OrderIdByNumberFromCom(5);
                    break;
                case IdOperations.Com6:
                    orderIdAction = view.OrderIdByNumberFromCom(6);
                    break;
                case IdOperations.Com7:
                    orderIdAction = view.OrderIdByNumberFromCom(7);
                    break;
                // A serial Bump carries no order id, so its orderId stays Guid.Empty and the view
                // chooses the order.
                // The plug-in forwards the remote control's operations under its own names.
                case IdOperations.ServeCurrentCell:
                case IdOperations.Bump:
                    inputFromCom = new ExternalBumpInput() { buttonId = IdOperations.Bump };
                    break;
                case IdOperations.MoveCellLeft:
                case IdOperations.PreviousHistoryOrders:
                case IdOperations.ScrollToUp:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ScrollToUp };
                    break;
                case IdOperations.MoveCellRight:
                case IdOperations.NextHistoryOrders:
                case IdOperations.ScrollToAdvanceOrders:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ScrollToAdvanceOrders };
                    break;
                // Both commands become a single ChangeLineStatus input. lineEnabled is true only
                // for ActivateLine.
                case IdOperations.DeactivateLine:
                case IdOperations.ActivateLine:
                    inputFromCom = new ExternalChangeLineStatusInput()
                    { buttonId = IdOperations.ChangeLineStatus, lineEnabled = actionId == IdOperations.ActivateLine };
                    break;
                case IdOperations.LastFromHistory:
                case IdOperations.GetHistory:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.GetHistory };
                    break;
                case IdOperations.ScrollParked:
                case IdOperations.ScrollToDown:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ScrollToDown };
                    break;
                case IdOperations.ServeParked:
                case IdOperations.ParkOrder:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ParkOrder };
                    break;
                case IdOperations.SendParkStateEvent:
                    inputFromCom = new ExternalParkOrderInput() { buttonId = IdOperations.SendParkStateEvent };
                    break;
                case IdOperations.GetOrderForSkipingInfos:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.GetOrderForSkipingInfos };
                    break;
                case IdOperations.GetParkingOrders:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.GetParkingOrders };
                    break;
                case IdOperations.GetHistoryCount:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.GetHistoryCount };
                    break;
                case IdOperations.LoadingStatus:
                case IdOperations.RequestTerminalStatus:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.RequestTerminalStatus };
                    break;
                case IdOperations.TouchscreenOn:
                case IdOperations.EnableTouchScreen:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.EnableTouchScreen };
                    break;
                case IdOperations.TouchscreenOff:
                case IdOperations.DisableTouchScreen:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.DisableTouchScreen };
                    break;
                case IdOperations.ReturnFirstCell:
                case IdOperations.ScrollFirstCell:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ScrollFirstCell };
                    break;
                case IdOperations.Zoom:
                    inputFromCom = new ExternalInput() { buttonId = IdOperations.ChangeZoom };
                    break;
            }

            // Only the Com cases set orderIdAction, so this replaces a null input with a Bump of
            // the chosen order.
            if (orderIdAction != null)
            {
                inputFromCom = new ExternalBumpInput()
                {
                    buttonId = IdOperations.Bump,
                    orderId = orderIdAction.Value
                };
            }

            if (inputFromCom != null)
            {
                result = GetUserAction(inputFromCom);
            }

            return result;
        }
        /// <summary>
        /// The finalizer releases nothing itself and only marks the object disposed. The
        /// cancellation source and task are handled only on an explicit Dispose.
        /// </summary>
        ~KVSUserActions()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposed) { return; }

            // Cancels the loop first, then waits for it to see the request and exit, and only then
            // disposes the token source it reads.
            if (disposing)
            {
                cancelSource?.Cancel();
                task?.Wait();
                cancelSource?.Dispose();
            }

            disposed = true;
        }
    }
}
