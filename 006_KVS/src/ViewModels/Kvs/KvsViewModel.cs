/*
 * Drives the main order-screen view from window updates raised by the agent. The constructor
 * subscribes Update to the agent's Event; the finalizer removes that subscription. Each update
 * goes to the style, orders, zone C and zone D child models, then sets error, sound, preloading
 * and timed-message state here, and ends with the plugin-status model. The timed messages share
 * one Timer and a Guid token, so a callback that has been superseded does nothing. Keys and close
 * or operation requests go back through the agent as input actions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Avalonia.Input;
using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using KVS.Models;
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using ReactiveUI;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using IImageInfo = KVS.Models.Interfaces.IImageInfo;

namespace KVS.ViewModels.Kvs
{
    public class KvsViewModel : ReactiveObject, IKvsViewModel
    {
        /// <summary>
        /// Source of window updates and target of every input action sent from here.
        /// </summary>
        private readonly IAgentModel currentAgent;
        private IOrdersViewModel zoneOrders;

        private DateTime updated;

        public DateTime Updated
        {
            get => updated;
            set => this.RaiseAndSetIfChanged(ref updated, value);
        }

        private bool isPreLoading = true;

        public bool IsPreLoading
        {
            get => isPreLoading;
            set => this.RaiseAndSetIfChanged(ref isPreLoading, value);
        }

        private IKvsPluginStatusViewModel pluginStatus;

        public IKvsPluginStatusViewModel PluginStatus
        {
            get => pluginStatus;
            set => this.RaiseAndSetIfChanged(ref pluginStatus, value);
        }


        public IOrdersViewModel ZoneOrders
        {
            get => zoneOrders;
            set => this.RaiseAndSetIfChanged(ref zoneOrders, value);
        }

        private IZoneCViewModel zoneC;

        public IZoneCViewModel ZoneC
        {
            get => zoneC;
            set => this.RaiseAndSetIfChanged(ref zoneC, value);
        }

        private IZoneDViewModel zoneD;

        public IZoneDViewModel ZoneD
        {
            get => zoneD;
            set => this.RaiseAndSetIfChanged(ref zoneD, value);
        }

        private bool isVisibleZoneD;

        public bool IsVisibleZoneD
        {
            get => isVisibleZoneD;
            set => this.RaiseAndSetIfChanged(ref isVisibleZoneD, value);
        }

        private IKvsStyleViewModel kvsStyleViewModel;

        public IKvsStyleViewModel KvsStyleViewModel
        {
            get => kvsStyleViewModel;
            set => this.RaiseAndSetIfChanged(ref kvsStyleViewModel, value);
        }

        private string programTitle;

        public string ProgramTitle
        {
            get => programTitle;
            set => this.RaiseAndSetIfChanged(ref programTitle, value);
        }

        private string exceptionMessage;

        public string ExceptionMessage
        {
            get => exceptionMessage;
            set => this.RaiseAndSetIfChanged(ref exceptionMessage, value);
        }

        private bool hasError;

        public bool HasError
        {
            get => hasError;
            set => this.RaiseAndSetIfChanged(ref hasError, value);
        }

        private IImageInfo exceptionIcon;

        public IImageInfo ExceptionIcon
        {
            get => exceptionIcon;
            set => this.RaiseAndSetIfChanged(ref exceptionIcon, value);
        }

        private string tryCountMessage;

        public string TryCountMessage
        {
            get => tryCountMessage;
            set => this.RaiseAndSetIfChanged(ref tryCountMessage, value);
        }

        private int tryCount;

        public int TryCount
        {
            get => tryCount;
            set => this.RaiseAndSetIfChanged(ref tryCount, value);
        }

        private bool tryCountMessageVisible;

        public bool TryCountMessageVisible
        {
            get => tryCountMessageVisible;
            set => this.RaiseAndSetIfChanged(ref tryCountMessageVisible, value);
        }

        private bool isNeedPlaySound;

        public bool IsNeedPlaySound
        {
            get => isNeedPlaySound;
            set => this.RaiseAndSetIfChanged(ref isNeedPlaySound, value);
        }

        /// <summary>
        /// Static and set by each constructor, so the most recently built instance's parser and
        /// logger serve all instances. Every use is null-conditional.
        /// </summary>
        protected static IErrorParser ErrorParser { get; private set; }
        protected static ILog Logger { get; private set; }

        /// <summary>
        /// Grid size from the previous full update, starting at 0, used to notice a zoom change.
        /// </summary>
        private int oldColumns;

        private int oldRows;

        private bool showingErrorWithTimer;

        public bool ShowingErrorWithTimer
        {
            get => showingErrorWithTimer;
            set => this.RaiseAndSetIfChanged(ref showingErrorWithTimer, value);
        }

        private string exceptionMessageWithTimer;

        public string ExceptionMessageWithTimer
        {
            get => exceptionMessageWithTimer;
            set => this.RaiseAndSetIfChanged(ref exceptionMessageWithTimer, value);
        }

        private bool showingOldOrdersError;

        public bool ShowingOldOrdersError
        {
            get => showingOldOrdersError;
            set => this.RaiseAndSetIfChanged(ref showingOldOrdersError, value);
        }

        /// <summary>
        /// GetTitle runs last because it logs through Logger, which is assigned first.
        /// </summary>
        public KvsViewModel(IAgentModel agent, IOrdersViewModel zoneOrders, IZoneCViewModel zoneC, IZoneDViewModel zoneD,
            IKvsStyleViewModel kvsStyleViewModel, IKvsPluginStatusViewModel pluginStatus, ILog logger, IErrorParser errorParser)
        {
            ErrorParser = errorParser;
            Logger = logger;

            currentAgent = agent;
            ZoneOrders = zoneOrders;
            ZoneC = zoneC;
            ZoneD = zoneD;
            PluginStatus = pluginStatus;
            IsVisibleZoneD = false;
            KvsStyleViewModel = kvsStyleViewModel;
            // This subscription keeps the agent holding this view model until the finalizer
            // removes it.
            currentAgent.Event += Update;
            GetTitle();
        }

        ~KvsViewModel()
        {
            currentAgent.Event -= Update;
            errorTimer?.Dispose();
        }

        /// <summary>
        /// Restart notices are dropped here. Any other kind that is not IWindowInfo becomes null
        /// and only clears the plugin status.
        /// </summary>
        public void Update(IWindowInfoBase window)
        {
            if (window is IWindowRestartInfo)
            {
                return;
            }

            Update(window as IWindowInfo);
        }

        private void Update(IWindowInfo window)
        {
            if (window != null)
            {
                // A status-only change refreshes zone C alone and skips layout, orders and zone D.
                if (window.ChangeStatus)
                {
                    ZoneC.ManualUpdate(window);
                }
                else
                {
                    // A change in columns or rows starts preloading again when it is not already
                    // set; the sizes are stored for the next comparison.
                    if (IsPreLoading == false && (oldColumns != window.Zoom.Columns || oldRows != window.Zoom.Rows))
                    {
                        IsPreLoading = true;
                    }

                    oldColumns = window.Zoom.Columns;
                    oldRows = window.Zoom.Rows;

                    KvsStyleViewModel.ManualUpdate(window);
                    ZoneOrders.ManualUpdate(window);
                    ZoneC.ManualUpdate(window);
                    ZoneD.ManualUpdate(window);

                    // Updated is stamped only when zone D visibility flips, not on every update.
                    var newIsVisibleZoneD = window.KvsBaseInfo.TouchScreenEnabled;
                    var changed = IsVisibleZoneD != newIsVisibleZoneD;
                    IsVisibleZoneD = newIsVisibleZoneD;
                    if (changed)
                        Updated = DateTime.Now;
                }

                // A blank or whitespace message clears HasError but keeps the last message, retry
                // text and count.
                if (!string.IsNullOrWhiteSpace(window.ExceptionMessage))
                {
                    ExceptionMessage = window.ExceptionMessage;
                    HasError = true;
                    TryCountMessage = ErrorParser?.GetRetryText(window.TryCount, window.TryCountLimit, false) ?? string.Empty;

                    // The retry line shows only between the first and last attempt: TryCount 2
                    // with limit 5 shows it, while 0 or 5 hides it.
                    TryCountMessageVisible = window.TryCount != 0 && window.TryCount != window.TryCountLimit;
                    TryCount = window.TryCount;

                    if (IsPreLoading)
                        IsPreLoading = false;
                }
                else
                {
                    HasError = false;
                }

                IsNeedPlaySound = window.IsNeedPlaySound;

                // This check runs last, so the preloading value left by the call depends on
                // LoadingHistory alone.
                if (window.LoadingHistory)
                {
                    IsPreLoading = true;
                }
                else if (IsPreLoading)
                {
                    IsPreLoading = false;
                }

                // The !ShowingErrorWithTimer guard lets only one timed message open at a time. The
                // old-orders check below, run in the same call, is skipped once this one opens.
                if (window.ShowingHistoryIsEmpty && window.ShowingErrorWithTimer && !ShowingErrorWithTimer)
                {
                    Logger?.Info("Open error history message");

                    ShowingErrorWithTimer = true;
                    // A fresh token marks this timer as the current one. Any earlier callback then
                    // sees a different id and does nothing.
                    timerId = Guid.NewGuid();
                    // The fixed text is used when there is no parser or it returns null.
                    ExceptionMessageWithTimer = ErrorParser?.GetInternalErrorText("HistoryIsEmptyError") ?? "Нет ни одного заказа в истории. Для закрытия окна манипулятором повторно нажмите кнопку \"ПОКАЗАТЬ ОБСЛУЖЕН. ЗАКАЗЫ\"";

                    // Fires once, since the period is 0, after the timeout in seconds times 1000
                    // ms; a 5 s timeout gives 5000 ms. It then asks zone D to act as if the
                    // history button were pressed again.
                    errorTimer = new Timer((object id) =>
                    {
                        if (timerId == (id as Guid?))
                        {
                            zoneD.LastHistoryButtonClick();
                        }
                    }, timerId, window.EmptyHistoryMessageTimeout * 1000, 0);
                }

                if (window.ShowingOldOrdersError && window.ShowingErrorWithTimer && !ShowingErrorWithTimer)
                {
                    Logger?.Info("Open error old orders message");

                    ShowingErrorWithTimer = true;
                    ShowingOldOrdersError = true;
                    timerId = Guid.NewGuid();
                    ExceptionMessageWithTimer = ErrorParser?.GetInternalErrorText("ParsingOldOrdersError") ?? "Имеются неполученные заказы!";

                    errorTimer = new Timer((object id) =>
                    {
                        if (timerId == (id as Guid?))
                        {
                            CloseOldOrdersError();
                        }
                    }, timerId, window.OldOrdersMessageTimeout * 1000, 0);
                }

                // This is the only place the old-orders flag is cleared, once a window no longer
                // reports it.
                if (!window.ShowingOldOrdersError && ShowingOldOrdersError)
                {
                    ShowingOldOrdersError = false;
                }

                // Replacing the token stops a callback that is already running from acting, and
                // disposing the timer cancels one that has not fired.
                if (window.HidingErrorWithTimer && ShowingErrorWithTimer)
                {
                    Logger?.Info("Close error with timer message");

                    timerId = Guid.NewGuid();
                    ShowingErrorWithTimer = false;
                    errorTimer?.Dispose();
                }
            }

            // Runs even when window is null, so the plugin panel is cleared for non-window
            // updates.
            PluginStatus.ManualUpdate(window);
        }

        public void SendKeyAction(KeyEventArgs e)
        {
            Action(e);
        }

        /// <summary>
        /// Tells the agent the view closed by sending an input of type Close.
        /// </summary>
        public void OnClosed()
        {
            IInputInfo inputInfo = new InputInfo();
            inputInfo.Type = InputType.Close;
            currentAgent.SendAction(inputInfo);
        }

        public void LetsGo(String argument)
        {
            currentAgent.LetsGo(argument);
        }

        private void GetTitle()
        {
            string exeName = "LightningKVS";
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            // Blocking DNS lookup of the local host. If several IPv4 addresses exist, the last one
            // listed wins, and if there are none the address stays empty.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string address = string.Empty;
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    address = ip.ToString();
            }

            string workstationName = Environment.MachineName;
            // A null assembly version leaves nothing after the "v".
            ProgramTitle = $"{exeName} v{version} (ip={address}) (ws={workstationName})";

            Logger?.Info($"ProgramTitle = {ProgramTitle}");
        }

        /// <summary>
        /// Only Enter, Left, Right and F7 to F11 are forwarded to the orders zone; all other keys
        /// are ignored.
        /// </summary>
        private void Action(KeyEventArgs keyEvent)
        {
            switch (keyEvent.Key)
            {
                case Key.Enter:
                case Key.Left:
                case Key.Right:
                case Key.F7:
                case Key.F8:
                case Key.F9:
                case Key.F10:
                case Key.F11:
                    zoneOrders.KeyClickAction(keyEvent.Key);
                    break;
            }
        }

        /// <summary>
        /// Holds only the latest timed-message timer. Opening a new message replaces the reference
        /// without disposing the old timer, whose callback is then stopped by the token check.
        /// </summary>
        private Timer errorTimer;

        private Guid? timerId;

        /// <summary>
        /// Called from the old-orders timer or from outside. It only asks the agent to close the
        /// dialog and leaves the flag set until a later update clears it.
        /// </summary>
        public void CloseOldOrdersError()
        {
            if (!ShowingOldOrdersError)
                return;
            IInputInfo inputInfo = new InputInfo();
            inputInfo.Id = IdOperations.CloseOldOrdersDialog;
            inputInfo.Type = InputType.OperationClick;
            currentAgent.SendAction(inputInfo);
        }
    }
}
