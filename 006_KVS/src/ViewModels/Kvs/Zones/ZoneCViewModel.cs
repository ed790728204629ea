/*
 * Backs a status area showing the clock, monitor name, line work status, touch screen and remote
 * controller states with their colours, the main terminal, and counters of waiting and hidden
 * parked orders. The constructor seeds defaults and subscribes a weak forwarder to the timer
 * service, so each tick rewrites Timer without the service keeping the view model alive.
 * ManualUpdate copies an IWindowInfo snapshot into the bound properties, turning flags into the
 * texts "ВКЛ", "ВЫКЛ" or "ОШИБКА" and choosing colours from them. SendAction goes the other way,
 * passing a zone status change to the agent.
 */
using System;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using ReactiveUI;

namespace KVS.ViewModels.Kvs.Zones
{
    /// <summary>
    /// Модель представления списка заказов с информацией
    /// </summary>
    public class ZoneCViewModel : ReactiveObject, IZoneCViewModel, Interfaces.KvsLego.IZoneCLegoViewModel
    {
        /// <inheritdoc/>
        public string Timer
        {
            get => timer;
            set => this.RaiseAndSetIfChanged(ref timer, value);
        }

        /// <inheritdoc/>
        public string MonitorName
        {
            get => monitorName;
            set => this.RaiseAndSetIfChanged(ref monitorName, value);
        }

        /// <inheritdoc/>
        public string LineNumber
        {
            get => lineNumber;
            set => this.RaiseAndSetIfChanged(ref lineNumber, value);
        }

        /// <inheritdoc/>
        public string WorkStatus
        {
            get => workStatus;
            set => this.RaiseAndSetIfChanged(ref workStatus, value);
        }

        /// <inheritdoc/>
        public string TextWorkingForeground
        {
            get => textWorkingForeground;
            set => this.RaiseAndSetIfChanged(ref textWorkingForeground, value);
        }

        /// <inheritdoc/>
        public string CurrentAverage
        {
            get => currentAverage;
            set => this.RaiseAndSetIfChanged(ref currentAverage, value);
        }

        /// <inheritdoc/>
        public string OrderWaiting
        {
            get => orderWaiting;
            set => this.RaiseAndSetIfChanged(ref orderWaiting, value);
        }

        /// <inheritdoc/>
        public string TextOrderWaitingBackground
        {
            get => textOrderWaitingBackground;
            set => this.RaiseAndSetIfChanged(ref textOrderWaitingBackground, value);
        }

        /// <inheritdoc/>
        public bool TouchScreenEnabled
        {
            get => touchScreenEnabled;
            set => this.RaiseAndSetIfChanged(ref touchScreenEnabled, value);
        }

        /// <inheritdoc/>
        public string TouchScreenStatus
        {
            get => touchScreenStatus;
            set => this.RaiseAndSetIfChanged(ref touchScreenStatus, value);
        }

        /// <inheritdoc/>
        public string TouchScreenStatusForeground
        {
            get => touchScreenStatusForeground;
            set => this.RaiseAndSetIfChanged(ref touchScreenStatusForeground, value);
        }

        /// <inheritdoc/>
        public bool IsVisibleOrderWaiting
        {
            get => isVisibleOrderWaiting;
            set => this.RaiseAndSetIfChanged(ref isVisibleOrderWaiting, value);
        }

        /// <inheritdoc/>
        public string RemoteControllerStatus
        {
            get => remoteControllerStatus;
            set => this.RaiseAndSetIfChanged(ref remoteControllerStatus, value);
        }

        /// <inheritdoc/>
        public string RemoteControllerForeground
        {
            get => remoteControllerForeground;
            set => this.RaiseAndSetIfChanged(ref remoteControllerForeground, value);
        }

        /// <inheritdoc/>
        public string NotShownParkedOrders
        {
            get => notShownParkedOrders;
            set => this.RaiseAndSetIfChanged(ref notShownParkedOrders, value);
        }

        /// <inheritdoc/>
        public string NotShownParkedOrdersBackground
        {
            get => notShownParkedOrdersBackground;
            set => this.RaiseAndSetIfChanged(ref notShownParkedOrdersBackground, value);
        }

        /// <inheritdoc/>
        public bool IsVisibleNotShownParked
        {
            get => isVisibleNotShownParked;
            set => this.RaiseAndSetIfChanged(ref isVisibleNotShownParked, value);
        }

        /// <inheritdoc/>
        public int ColumnNotShown
        {
            get => columnNotShown;
            set => this.RaiseAndSetIfChanged(ref columnNotShown, value);
        }

        /// <inheritdoc/>
        public string MainTerminal
        {
            get => mainTerminal;
            set => this.RaiseAndSetIfChanged(ref mainTerminal, value);
        }

        /// <inheritdoc/>
        public string MainTerminalColor
        {
            get => mainTerminalColor;
            set => this.RaiseAndSetIfChanged(ref mainTerminalColor, value);
        }

        /// <inheritdoc/>
        public bool WorkStatusVisible
        {
            get => workStatusVisible;
            set => this.RaiseAndSetIfChanged(ref workStatusVisible, value);
        }

        /// <summary>
        /// Сервис таймера
        /// </summary>
        protected ITimerService TimerService { get; private set; }

        /// <summary>
        /// Время
        /// </summary>
        public string timer = string.Empty;

        /// <summary>
        /// Текст работы линии
        /// </summary>
        private string monitorName;

        /// <summary>
        /// Номер линии
        /// </summary>
        private string lineNumber;

        /// <summary>
        /// Статус работы
        /// </summary>
        private string workStatus = "ВКЛ";

        /// <summary>
        /// Цвет информации о работе
        /// </summary>
        private string textWorkingForeground;

        /// <summary>
        /// Средня скорость приготовления
        /// </summary>
        private string currentAverage;

        /// <summary>
        /// В ожидании
        /// </summary>
        private string orderWaiting;

        /// <summary>
        /// Цвет текста в ожидании
        /// </summary>
        private string textOrderWaitingBackground;

        /// <summary>
        /// Статус работы сенсорного экрана
        /// </summary>
        private bool touchScreenEnabled;

        /// <summary>
        /// Цвет сенсорного
        /// </summary>
        private string touchScreenStatusForeground;

        /// <summary>
        /// Видимость в ожиданиии
        /// </summary>
        private bool isVisibleOrderWaiting;

        /// <summary>
        /// Статус контроллера
        /// </summary>
        private string remoteControllerStatus;

        /// <summary>
        /// Цвет текста контроллера
        /// </summary>
        private string remoteControllerForeground;

        /// <summary>
        /// Текст статуса сенсорного экрана
        /// </summary>
        private string touchScreenStatus = "ВКЛ";

        /// <summary>
        /// Отложенные скрытые
        /// </summary>
        private string notShownParkedOrders;

        /// <summary>
        /// Цвет блока скрытых отложенных
        /// </summary>
        private string notShownParkedOrdersBackground;

        /// <summary>
        /// Видимость блока скрытых отложенных
        /// </summary>
        private bool isVisibleNotShownParked;

        /// <summary>
        /// Столбец скрытых
        /// </summary>
        private int columnNotShown;

        /// <summary>
        /// Главный терминал
        /// </summary>
        private string mainTerminal;

        /// <summary>
        /// Цвет главного терминала
        /// </summary>
        private string mainTerminalColor;

        /// <summary>
        /// Видимость статуса работы
        /// </summary>
        private bool workStatusVisible;

        /// <summary>
        /// Статус работы контроллера
        /// </summary>
        private bool? comStatus;

        /// <summary>
        /// Ошибка со стороны контроллера
        /// </summary>
        private bool comError;

        /// <summary>
        /// Текущий агент
        /// </summary>
        private readonly IAgentModel currentAgent;

        /// <summary>
        /// Подписчик на тик таймера, не удерживающий модель
        /// </summary>
        private readonly WeakTickForwarder tickForwarder;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="agent">агент</param>
        /// <param name="timerService">таймер</param>
        public ZoneCViewModel(IAgentModel agent, ITimerService timerService)
        {
            // TimerService and tickForwarder must be set before StartTimers, which returns early
            // on a null service and otherwise subscribes tickForwarder.OnTick. With a null service
            // no subscription is made and Timer stays empty.
            TimerService = timerService;
            tickForwarder = new WeakTickForwarder(this, timerService);
            StartTimers();
            // The agent is read only by SendAction.
            currentAgent = agent;

            MonitorName = Environment.MachineName;
            LineNumber = "S1";
            // Interpolating two zeros yields the text "0/0", which stays until ManualUpdate
            // receives a non-blank Average.
            CurrentAverage = $"{0}/{0}";
            // Both waiting labels start without a count and hidden; ManualUpdate later adds the
            // count and decides their visibility.
            OrderWaiting = "в ожидании >>";
            TextOrderWaitingBackground = Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.WhiteColor;
            NotShownParkedOrders = "<< в ожидании";
            IsVisibleOrderWaiting = false;
            NotShownParkedOrdersBackground = Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.PinkColor;
            IsVisibleNotShownParked = false;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ZoneCViewModel()
        {
            // With no service the constructor made no subscription, so there is nothing to remove.
            if (TimerService == null)
            {
                return;
            }

            // Unsubscribing here matters because the service's event holds the forwarder, which
            // would otherwise stay subscribed.
            TimerService.TickHandler -= tickForwarder.OnTick;
        }

        /// <summary>
        /// Tick
        /// </summary>
        private void TickHandler(object sender, EventArgs e)
        {
            // Formats the wall clock in 24-hour form, for example 14:05:09. It is reached only
            // through WeakTickForwarder.OnTick while this model is still alive.
            Timer = $"{DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// Выставляем цвет шрифта
        /// </summary>
        /// <param name="status">Статус</param>
        /// <returns>Цвет</returns>
        private string ForegroundSetter(string status)
        {
            // Maps a status text to a colour using a culture-aware, case-insensitive match. "ВЫКЛ"
            // gives red, "ВКЛ" gives dark green, and any other text, including null or empty,
            // gives white.
            if (string.Equals(status, "ВЫКЛ", StringComparison.CurrentCultureIgnoreCase))
            {
                return BackgroundColors.RedColor;
            }

            return string.Equals(status, "ВКЛ", StringComparison.CurrentCultureIgnoreCase) ? BackgroundColors.DarkGreenColor : BackgroundColors.WhiteColor;
        }

        /// <summary>
        /// Стартуем таймер
        /// </summary>
        private void StartTimers()
        {
            if (TimerService == null)
            {
                return;
            }

            // The handler subscribed is the forwarder's rather than this model's TickHandler, so
            // the service's event references only the forwarder and the model can be collected.
            // The finalizer and the forwarder each remove this subscription.
            TimerService.TickHandler += tickForwarder.OnTick;
        }

        /// <inheritdoc/>
        public void ManualUpdate(IWindowInfoBase window)
        {
            // Snapshots of any other type are ignored and leave every property unchanged.
            if (window is not KVS.Models.Interfaces.IWindowInfo info)
            {
                return;
            }

            // A blank Average keeps the last shown value instead of clearing it.
            if (!string.IsNullOrWhiteSpace(info.Average))
            {
                CurrentAverage = info.Average;
            }

            // When a main terminal is reported, its name and colour are copied only if they differ
            // ignoring case, so a case-only difference keeps the current text. When none is
            // reported, both are cleared to empty, and the setters are skipped for values that are
            // already blank.
            if (!string.IsNullOrWhiteSpace(info.MainTerminal))
            {
                if (!string.Equals(MainTerminal, info.MainTerminal, StringComparison.CurrentCultureIgnoreCase))
                {
                    MainTerminal = info.MainTerminal;
                }

                if (!string.Equals(MainTerminalColor, info.MainTerminalColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    MainTerminalColor = info.MainTerminalColor;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(MainTerminal))
                {
                    MainTerminal = string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(MainTerminalColor))
                {
                    MainTerminalColor = string.Empty;
                }
            }

            // ChangeStatus marks a partial update that refreshes only the line work status and its
            // colour. Otherwise the monitor name and touch screen state are refreshed as well.
            if (info.ChangeStatus)
            {
                // bool.TryParse accepts "True" or "false" in any letter case. A blank or
                // unparseable LineEnabled leaves WorkStatus as it was, initially "ВКЛ", and the
                // colour below is still recomputed from that kept value.
                if (!string.IsNullOrWhiteSpace(info.KvsBaseInfo.LineEnabled) && bool.TryParse(info.KvsBaseInfo.LineEnabled, out bool state))
                {
                    WorkStatus = state ? "ВКЛ" : "ВЫКЛ";
                }

                TextWorkingForeground = ForegroundSetter(WorkStatus);
            }
            else
            {
                MonitorName = info.KvsBaseInfo.MonitorName;

                if (!string.IsNullOrWhiteSpace(info.KvsBaseInfo.LineEnabled) && bool.TryParse(info.KvsBaseInfo.LineEnabled, out bool stateVc))
                {
                    WorkStatus = stateVc ? "ВКЛ" : "ВЫКЛ";
                }

                // TouchScreenStatus is derived from the flag here, so the comparison that follows
                // yields dark green when the touch screen is enabled and red when it is disabled.
                TouchScreenEnabled = info.KvsBaseInfo.TouchScreenEnabled;
                TouchScreenStatus = TouchScreenEnabled ? "ВКЛ" : "ВЫКЛ";
                TouchScreenStatusForeground = string.Equals(TouchScreenStatus, "ВКЛ", StringComparison.CurrentCultureIgnoreCase) ?
                    Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.DarkGreenColor :
                    Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.RedColor;

                TextWorkingForeground = ForegroundSetter(WorkStatus);
            }

            // After these two checks, comError and comStatus both equal the values in info, and
            // UpdateRemoteController reads them to build the controller status.
            if (comError != info.ComError)
            {
                comError = info.ComError;
            }

            if (comStatus != info.ComStatus || string.IsNullOrWhiteSpace(RemoteControllerStatus))
            {
                comStatus = info.ComStatus;
            }

            UpdateRemoteController();

            // The waiting count is turned into text and parsed back. A count of 5 makes the label
            // "5 в ожидании >>" and shows it; 0 updates the label but hides it; empty or
            // non-integer text hides the label and keeps its last text.
            string count = Convert.ToString(info.OrdersCountWait);
            if (!string.IsNullOrEmpty(count) && int.TryParse(count, out int countInt))
            {
                OrderWaiting = count + " в ожидании >>";
                IsVisibleOrderWaiting = countInt > 0;
            }
            else
            {
                IsVisibleOrderWaiting = false;
            }

            string notHelperCount = Convert.ToString(info.NotShownParkedWaiting);

            // Hidden parked orders are handled the same way, written as "<< N в ожидании".
            // ColumnNotShown depends on IsVisibleOrderWaiting, which is set just above in this
            // call, so this block must stay after it. With 2 waiting and 1 parked the column is 3;
            // with 0 waiting and 1 parked it is 4. On a failed parse the column keeps its last
            // value.
            if (!string.IsNullOrEmpty(notHelperCount) && int.TryParse(notHelperCount, out int notHelperCountInt))
            {
                NotShownParkedOrders = $"<< {notHelperCountInt} в ожидании";
                IsVisibleNotShownParked = notHelperCountInt > 0;
                ColumnNotShown = IsVisibleOrderWaiting ? 3 : 4;
            }
            else
            {
                IsVisibleNotShownParked = false;
            }

            // Work status visibility is copied on every accepted update, whether partial or full.
            WorkStatusVisible = info.KvsBaseInfo.WorkStatusEnabled;
        }

        /// <summary>
        /// Обновить данные об удаленном контроллере
        /// </summary>
        private void UpdateRemoteController()
        {
            // Maps the nullable controller flag to a status: null gives an empty status, true
            // gives "ВКЛ", and false gives "ОШИБКА" when comError is set or "ВЫКЛ" otherwise. Only
            // "ВКЛ" gets dark green; every other status, the empty one included, is shown in red.
            if (comStatus == null)
            {
                RemoteControllerStatus = string.Empty;
            }
            else if (comStatus.Value)
            {
                RemoteControllerStatus = "ВКЛ";
            }
            else
            {
                RemoteControllerStatus = comError ? "ОШИБКА" : "ВЫКЛ";
            }

            RemoteControllerForeground = string.Equals(RemoteControllerStatus, "ВКЛ", StringComparison.CurrentCultureIgnoreCase)
                ? Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.DarkGreenColor
                : Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors.RedColor;
        }

        /// <inheritdoc/>
        public void SendAction(IdOperations action, bool status)
        {
            // Builds a zone-typed status message carrying the operation id and the on/off flag and
            // hands it to the agent given to the constructor. No property of this view model
            // changes here.
            KVS.Models.Interfaces.IStatusInfo model = new KVS.Models.StatusInfo();
            model.Id = action;
            model.Type = FrontLightning.Common.Enums.InputType.Zone;
            model.Status = status;
            currentAgent.SendAction(model);
        }

        /// <summary>
        /// Передаёт тик модели через слабую ссылку
        /// </summary>
        private sealed class WeakTickForwarder
        {
            /// <summary>
            /// Only a weak reference to the model is kept, so the timer service's event, which
            /// holds this forwarder, does not keep the model reachable. The service is held
            /// strongly so the forwarder can unsubscribe itself.
            /// </summary>
            private readonly WeakReference<ZoneCViewModel> owner;
            private readonly ITimerService service;

            public WeakTickForwarder(ZoneCViewModel owner, ITimerService service)
            {
                this.owner = new WeakReference<ZoneCViewModel>(owner);
                this.service = service;
            }

            public void OnTick(object sender, EventArgs e)
            {
                // While the model is alive the tick is passed to its TickHandler. Once the model
                // has been collected, the next tick removes this forwarder from the service's
                // event.
                if (owner.TryGetTarget(out ZoneCViewModel target))
                {
                    target.TickHandler(sender, e);
                    return;
                }

                if (service != null)
                {
                    service.TickHandler -= OnTick;
                }
            }
        }
    }
}
