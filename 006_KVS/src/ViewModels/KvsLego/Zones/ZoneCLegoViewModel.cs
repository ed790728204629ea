/*
 * Drives the status panel of zone C: a clock string refreshed by a shared timer service, machine
 * and line labels, work, touch screen and remote control states with their colours, and counters
 * of waiting and hidden parked orders. The constructor subscribes to the timer through a weak
 * reference and sets the initial texts. ManualUpdate then takes each IWindowInfo snapshot and
 * copies or derives the displayed values. It calls UpdateRemoteController after storing comStatus
 * and comError, so the remote status reflects both. SendAction goes the other way, wrapping an
 * operation id and flag in a StatusInfo for the agent.
 */
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using ReactiveUI;
using System;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using KVS.Models;

namespace KVS.ViewModels.KvsLego.Zones
{
    /// <summary>
    /// Вью модель для зоны C Lego
    /// </summary>
    public class ZoneCLegoViewModel : ReactiveObject, IZoneCLegoViewModel
    {
        #region public propfull

        public string Timer
        {
            get => timer;
            set => this.RaiseAndSetIfChanged(ref timer, value);
        }

        public string MonitorName
        {
            get => monitorName;
            set => this.RaiseAndSetIfChanged(ref monitorName, value);
        }

        public string LineNumber
        {
            get => lineNumber;
            set => this.RaiseAndSetIfChanged(ref lineNumber, value);
        }

        public string WorkStatus
        {
            get => workStatus;
            set => this.RaiseAndSetIfChanged(ref workStatus, value);
        }

        public string TextWorkingForeground
        {
            get => textWorkingForeground;
            set => this.RaiseAndSetIfChanged(ref textWorkingForeground, value);
        }
        
        public string CurrentAverage
        {
            get => currentAverage;
            set => this.RaiseAndSetIfChanged(ref currentAverage, value);
        }

        public string OrderWaiting
        {
            get => orderWaiting;
            set => this.RaiseAndSetIfChanged(ref orderWaiting, value);
        }

        public string TextOrderWaitingBackground
        {
            get => textOrderWaitingBackground;
            set => this.RaiseAndSetIfChanged(ref textOrderWaitingBackground, value);
        }

        public bool TouchScreenEnabled
        {
            get => touchScreenEnabled;
            set => this.RaiseAndSetIfChanged(ref touchScreenEnabled, value);
        }

        public string TouchScreenStatus
        {
            get => touchScreenStatus;
            set => this.RaiseAndSetIfChanged(ref touchScreenStatus, value);
        }

        public string TouchScreenStatusForeground
        {
            get => touchScreenStatusForeground;
            set => this.RaiseAndSetIfChanged(ref touchScreenStatusForeground, value);
        }

        public bool IsVisibleOrderWaiting
        {
            get => isVisibleOrderWaiting;
            set => this.RaiseAndSetIfChanged(ref isVisibleOrderWaiting, value);
        }

        public string RemoteControllerStatus
        {
            get => remoteControllerStatus;
            set => this.RaiseAndSetIfChanged(ref remoteControllerStatus, value);
        }

        public string RemoteControllerForeground
        {
            get => remoteControllerForeground;
            set => this.RaiseAndSetIfChanged(ref remoteControllerForeground, value);
        }

        public string NotShownParkedOrders
        {
            get => notShownParkedOrders;
            set => this.RaiseAndSetIfChanged(ref notShownParkedOrders, value);
        }

        public string NotShownParkedOrdersBackground
        {
            get => notShownParkedOrdersBackground;
            set => this.RaiseAndSetIfChanged(ref notShownParkedOrdersBackground, value);
        }

        public bool IsVisibleNotShownParked
        {
            get => isVisibleNotShownParked;
            set => this.RaiseAndSetIfChanged(ref isVisibleNotShownParked, value);
        }

        public int ColumnNotShown
        {
            get => columnNotShown;
            set => this.RaiseAndSetIfChanged(ref columnNotShown, value);
        }

        public string MainTerminal 
        { 
            get => mainTerminal; 
            set => this.RaiseAndSetIfChanged(ref mainTerminal, value); 
        }

        public string MainTerminalColor 
        { 
            get => mainTerminalColor; 
            set => this.RaiseAndSetIfChanged(ref mainTerminalColor, value); 
        }

        public bool WorkStatusVisible
        {
            get => workStatusVisible;
            set => this.RaiseAndSetIfChanged(ref workStatusVisible, value);
        }

        #endregion

        #region protected props

        /// <summary>
        /// Set once in the constructor and read by StartTimers and the finalizer; a null service
        /// leaves the clock text empty.
        /// </summary>
        protected ITimerService TimerService { get; private set; }

        #endregion

        #region fields

        /// <summary>
        /// Backs Timer; writing this field directly skips the notification, so the view will not
        /// show the new time.
        /// </summary>
        public string timer = string.Empty;
        private string monitorName;
        private string lineNumber;
        /// <summary>
        /// Starts as "ВКЛ" until an update supplies a parsed LineEnabled value.
        /// </summary>
        private string workStatus = "ВКЛ";
        private string textWorkingForeground;
        //средний чек
        private string currentAverage;
        //заказы в ожидании
        private string orderWaiting;
        private string textOrderWaitingBackground;
        //TouchScreen
        private bool touchScreenEnabled;
        private string touchScreenStatus = "ВКЛ";
        private string touchScreenStatusForeground;

        private bool isVisibleOrderWaiting;

        //удаленное управление
        private string remoteControllerStatus;
        private string remoteControllerForeground;

        //заказы не отображаемые на приборной панели
        private string notShownParkedOrders;
        private string notShownParkedOrdersBackground;

        private bool isVisibleNotShownParked;

        private int columnNotShown;

        private string mainTerminal;
        private string mainTerminalColor;

        private bool workStatusVisible;

        #endregion

        #region private fields

        /// <summary>
        /// Null until a window reports a remote control state; UpdateRemoteController shows an
        /// empty status for null.
        /// </summary>
        private bool? comStatus;
        /// <summary>
        /// Only read when comStatus is false, where it switches the label between "ОШИБКА" and
        /// "ВЫКЛ".
        /// </summary>
        private bool comError;
        private readonly IAgentModel currentAgent;
        /// <summary>
        /// Keeps the subscribed delegate so the finalizer can remove exactly that handler from the
        /// timer service.
        /// </summary>
        private EventHandler weakTickHandler;

        #endregion

        #region constructor

        /// <summary>
        /// TimerService must be assigned before StartTimers, which returns early when the service
        /// is null. LineNumber is fixed to "S1" here and ManualUpdate does not change it.
        /// </summary>
        public ZoneCLegoViewModel(IAgentModel agent, ITimerService timerService) 
        {
            TimerService = timerService;
            StartTimers();
            currentAgent = agent;
            MonitorName = Environment.MachineName;
            LineNumber = "S1";
            CurrentAverage = "0/0";
            OrderWaiting = "в ожидании >>";
            TextOrderWaitingBackground = "White";
            NotShownParkedOrders = "<< в ожидании";
            IsVisibleOrderWaiting = false;
            NotShownParkedOrdersBackground = BackgroundColors.PinkColor;
            IsVisibleNotShownParked = false;
        }

        #endregion

        #region destructor
        /// <summary>
        /// Runs when the object is collected and unsubscribes the tick handler; if StartTimers
        /// returned early, weakTickHandler is null and nothing is removed.
        /// </summary>
        ~ZoneCLegoViewModel()
        {
            if (TimerService == null || weakTickHandler == null) return;
            TimerService.TickHandler -= weakTickHandler;
        }

        #endregion

        #region timer method

        /// <summary>
        /// Formats the local time on a 24-hour clock, for example 14:05:09.
        /// </summary>
        private void TickHandler(object sender, EventArgs e) => Timer = DateTime.Now.ToString("HH:mm:ss");

        #endregion

        #region private method

        /// <summary>
        /// Compares case-insensitively with the current culture, so "ВКЛ" maps to Green, "ВЫКЛ" to
        /// Red, and anything else, including null or empty, to White.
        /// </summary>
        private string ForegroundSetter(string status)
        {
            if (string.Equals(status, "Выкл", StringComparison.CurrentCultureIgnoreCase))
                return "Red";
            if (string.Equals(status, "Вкл", StringComparison.CurrentCultureIgnoreCase))
                return "Green";

            return "White";
        }

        #endregion

        #region service method

        /// <summary>
        /// The timer service holds only this lambda, which captures a weak reference to the view
        /// model and a local copy of the service, so the service does not keep the view model
        /// alive. Once the view model is collected, the next tick finds no target and the lambda
        /// removes itself.
        /// </summary>
        private void StartTimers()
        {
            if (TimerService == null) return;
            var weakSelf = new WeakReference<ZoneCLegoViewModel>(this);
            var timerService = TimerService;
            // Declared as null first so the lambda body can refer to its own delegate when
            // unsubscribing.
            EventHandler handler = null;
            handler = (sender, e) =>
            {
                if (weakSelf.TryGetTarget(out var self))
                    self.TickHandler(sender, e);
                else
                    timerService.TickHandler -= handler;
            };
            weakTickHandler = handler;
            TimerService.TickHandler += handler;
        }

        #endregion

        #region public method

        /// <summary>
        /// Refreshes the panel from one window snapshot; blank incoming texts mostly keep the
        /// current values rather than overwrite them.
        /// </summary>
        public void ManualUpdate(IWindowInfoBase window)
        {
            // Any window that is not an IWindowInfo, including null, is ignored and no property
            // changes.
            if (window is not IWindowInfo kvsWindow)
                return;

            // A blank or null average keeps the previous value, which starts as "0/0".
            if (!string.IsNullOrWhiteSpace(kvsWindow.Average))
            {
                CurrentAverage = kvsWindow.Average;
            }

            if (!string.IsNullOrWhiteSpace(kvsWindow.MainTerminal))
            {
                // Only values that differ beyond letter case are written, so going from "T1" to
                // "t1" keeps the current text.
                if (!string.Equals(MainTerminal, kvsWindow.MainTerminal, StringComparison.CurrentCultureIgnoreCase))
                {
                    MainTerminal = kvsWindow.MainTerminal;
                }

                if (!string.Equals(MainTerminalColor, kvsWindow.MainTerminalColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    MainTerminalColor = kvsWindow.MainTerminalColor;
                }
            }
            else
            {
                // Without a main terminal, both the name and the colour are cleared to empty
                // strings.
                if (!string.IsNullOrWhiteSpace(MainTerminal))
                {
                    MainTerminal = string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(MainTerminalColor))
                {
                    MainTerminalColor = string.Empty;
                }
            }

            // A status-change snapshot refreshes only the work status and its colour; the other
            // branch also takes the monitor name and touch screen state.
            if (kvsWindow.ChangeStatus)
            {
                // A blank or unparseable LineEnabled leaves WorkStatus as it was; "true" gives
                // "ВКЛ" and "false" gives "ВЫКЛ", and bool.TryParse ignores letter case.
                if (!string.IsNullOrWhiteSpace(kvsWindow.KvsBaseInfo.LineEnabled) && bool.TryParse(kvsWindow.KvsBaseInfo.LineEnabled, out var status))
                {
                    WorkStatus = status ? "ВКЛ" : "ВЫКЛ";               
                }
                TextWorkingForeground = ForegroundSetter(WorkStatus);
            }
            else
            {
                // Overwrites the machine name set in the constructor with the one from the window
                // info, even when that is null or empty.
                MonitorName = kvsWindow.KvsBaseInfo.MonitorName;
                if (!string.IsNullOrWhiteSpace(kvsWindow.KvsBaseInfo.LineEnabled) && bool.TryParse(kvsWindow.KvsBaseInfo.LineEnabled, out var status))
                {
                    WorkStatus = status ? "ВКЛ" : "ВЫКЛ";             
                }

                TouchScreenEnabled = kvsWindow.KvsBaseInfo.TouchScreenEnabled;
                TouchScreenStatus = TouchScreenEnabled ? "ВКЛ" : "ВЫКЛ";
                // TouchScreenStatus is always "ВКЛ" or "ВЫКЛ" here, so the colour is Green when
                // enabled and Red otherwise.
                TouchScreenStatusForeground = string.Equals(TouchScreenStatus, "Вкл", StringComparison.CurrentCultureIgnoreCase) ? "Green" : "Red";

                TextWorkingForeground = ForegroundSetter(WorkStatus);
            }

            if (comError != kvsWindow.ComError)
                comError = kvsWindow.ComError;

            // After this check comStatus equals kvsWindow.ComStatus in every case, since equal
            // values need no assignment.
            if (comStatus != kvsWindow.ComStatus || string.IsNullOrWhiteSpace(RemoteControllerStatus))
                comStatus = kvsWindow.ComStatus;

            // Runs after both comError and comStatus are stored, because it derives the status
            // text from them.
            UpdateRemoteController();

            // The count is turned into text and must parse as an int. For 5 the label becomes "5 в
            // ожидании >>" and is shown; for 0 the label is updated but hidden. On failure only
            // visibility is turned off and the old label stays.
            var ordersCount = Convert.ToString(kvsWindow.OrdersCountWait);
            if (!string.IsNullOrEmpty(ordersCount) && int.TryParse(ordersCount, out var orders))
            {
                OrderWaiting = ordersCount + " в ожидании >>";
                IsVisibleOrderWaiting = orders > 0;
            }
            else
            {
                IsVisibleOrderWaiting = false;
            }

            var notShownParked = Convert.ToString(kvsWindow.NotShownParkedWaiting);
            if (!string.IsNullOrEmpty(notShownParked) && int.TryParse(notShownParked, out var notShow))
            {
                NotShownParkedOrders = $"<< {notShow} в ожидании";
                IsVisibleNotShownParked = notShow > 0;
                // Must come after the waiting-orders block because it reads IsVisibleOrderWaiting:
                // column 3 when that label is shown, otherwise 4. On a parse failure
                // ColumnNotShown keeps its last value.
                ColumnNotShown = IsVisibleOrderWaiting ? 3 : 4;
            }
            else
            {
                IsVisibleNotShownParked = false;
            }

            // Taken on every update, whichever ChangeStatus branch ran.
            WorkStatusVisible = kvsWindow.KvsBaseInfo.WorkStatusEnabled;
        }

        /// <summary>
        /// Maps the three-state comStatus to a label. Null gives an empty string and true gives
        /// "ВКЛ". False gives "ОШИБКА" when comError is set and "ВЫКЛ" otherwise. Only "ВКЛ" is
        /// coloured Green; the others, including the empty status, are Red.
        /// </summary>
        private void UpdateRemoteController()
        {
            if (!comStatus.HasValue)
            {
                RemoteControllerStatus = string.Empty;
            }
            else
            {
                RemoteControllerStatus = comStatus.Value ? "ВКЛ" : comError ? "ОШИБКА" : "ВЫКЛ";
            }
            RemoteControllerForeground = string.Equals(RemoteControllerStatus, "ВКЛ", StringComparison.CurrentCultureIgnoreCase) ? "Green" : "Red";
        }

        /// <summary>
        /// Wraps the operation id and flag in a StatusInfo of type ActionStatusWithId and hands it
        /// to the agent given to the constructor.
        /// </summary>
        public void SendAction(IdOperations action, bool status)
        {
            var info = new StatusInfo()
            {
                Id = action,
                Type = FrontLightning.Common.Enums.InputType.ActionStatusWithId,
                Status = status
            };
            currentAgent.SendAction(info);
        }

        #endregion
    }
}
