/*
 * Top-level view model of the mini orb window. It subscribes to the agent's Event and, on each
 * window info, drives the style, screen and plugin status child view models. It also mirrors
 * error, retry, sound and old-orders-warning state into notifying properties. User actions, such
 * as closing the window or dismissing the old-orders warning, go back through the agent as input
 * infos. A one-shot timer closes the old-orders warning after the timeout the window info gives,
 * and timerId tells the current timer apart from a superseded one. ErrorParser and Logger are
 * static, so each new instance replaces them for all instances.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FrontLightning.CommonMiniOrb.Configs;
using FrontLightning.CommonMiniOrb.Models;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB;
using FrontLightning.CommonMiniOrb.Enums;
using FrontMiniOrb.Models;
using FrontMiniOrb.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace FrontMiniOrb.ViewModels.MiniORB
{
    public class MiniOrbViewModel : ReactiveObject, FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components.IMiniOrbViewModel, IUpdateViewModel, IInitAgentViewModel
    {
        #region Properties

        private readonly IAgentModel currentAgent;
        protected static IErrorParser ErrorParser { get; private set; }
        protected static ILog Logger { get; private set; }  

        /// <summary>
        /// Starts true, so the view shows preloading until the first update with a window info
        /// clears it.
        /// </summary>
        private bool isPreLoading = true;
        public bool IsPreLoading
        {
            get => isPreLoading;
            set => this.RaiseAndSetIfChanged(ref isPreLoading, value);
        }

        private DateTime updated;
        public DateTime Updated //Получение времени последнего обновления
        {
            get => updated;
            set => this.RaiseAndSetIfChanged(ref updated, value);
        }

        private IMiniOrbStyleViewModel miniOrbStyleViewModel;
        public IMiniOrbStyleViewModel MiniOrbStyleViewModel
        {
            get => miniOrbStyleViewModel;
            set => this.RaiseAndSetIfChanged(ref miniOrbStyleViewModel, value);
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
        public bool HasError //Показать ошибку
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

        private IMiniOrbScreenViewModel miniOrb;
        public IMiniOrbScreenViewModel MiniOrb
        {
            get => miniOrb;
            set => this.RaiseAndSetIfChanged(ref miniOrb, value);
        }

        private bool isNeedPlaySound;
        public bool IsNeedPlaySound { get => isNeedPlaySound; set => this.RaiseAndSetIfChanged(ref isNeedPlaySound, value); }

        private IMiniOrbPluginStatusViewModel pluginStatus;
        public IMiniOrbPluginStatusViewModel PluginStatus { get => pluginStatus; set => this.RaiseAndSetIfChanged(ref pluginStatus, value); }

        private bool showingHistoryIsEmpty;
        /// <summary>
        /// Backed by showingHistoryIsEmpty; true while the old-orders message with its timer is on
        /// screen.
        /// </summary>
        public bool ShowingErrorWithTimer
        {
            get => showingHistoryIsEmpty;
            set => this.RaiseAndSetIfChanged(ref showingHistoryIsEmpty, value);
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

        #endregion Properties

        /// <summary>
        /// One-shot timer for the old-orders message, created anew each time the message opens.
        /// </summary>
        Timer errorTimer;
        /// <summary>
        /// Order count seen in the previous update, used to detect a change in the number of
        /// orders.
        /// </summary>
        private int oldOrdersCount = 0;
        /// <summary>
        /// Token of the current timer. The timer callback compares its own state to it, so setting
        /// a new Guid makes any pending callback do nothing.
        /// </summary>
        private Guid? timerId = null;

        public MiniOrbViewModel(IAgentModel agent, IMiniOrbStyleViewModel miniOrbStyleViewModel, 
            IMiniOrbScreenViewModel miniOrbScreenViewModel, IMiniOrbPluginStatusViewModel pluginStatus, ILog logger, IErrorParser errorParser)
        {
            ErrorParser = errorParser;
            Logger = logger;
            currentAgent = agent;
            MiniOrb = miniOrbScreenViewModel;

            MiniOrbStyleViewModel = miniOrbStyleViewModel;
            PluginStatus = pluginStatus;

            // Every agent event arrives through Update; the finalizer unsubscribes.
            currentAgent.Event += Update;

            GetTitle();
        }

        ~MiniOrbViewModel()
        {
            currentAgent.Event -= Update;
            errorTimer?.Dispose();
        }

        /// <summary>
        /// A window that is not an IWindowInfo becomes null, so only the plugin status is updated,
        /// and it hides itself.
        /// </summary>
        public void Update(IWindowInfoBase window)
        {
            Update(window as IWindowInfo);
        }

        private void Update(IWindowInfo? window)
        {
            if (window != null)
            {
                // При изменении числа заказов снова включается предзагрузка. oldOrdersCount хранит
                // число заказов из предыдущего обновления.
                int ordersCount = window.MiniOrbPosControlInfos.Count();
                // With a new count, the flag goes true before the child updates and back to false
                // after them, so observers see both changes within one call. Example: 3 orders
                // followed by 4 gives 3 != 4, and the flag flips true then false. Equal counts
                // leave it false.
                if (!IsPreLoading && oldOrdersCount != ordersCount)
                {
                    IsPreLoading = true;
                }
                oldOrdersCount = ordersCount;
                MiniOrbStyleViewModel.ManualUpdate(window);
                MiniOrb.ManualUpdate(window);

                if (IsPreLoading)
                {
                    IsPreLoading = false;
                }

                // An empty or whitespace message clears HasError but keeps the last
                // ExceptionMessage and retry fields.
                if (!string.IsNullOrWhiteSpace(window.ExceptionMessage))
                {
                    ExceptionMessage = window.ExceptionMessage;
                    HasError = true;
                    TryCountMessage = ErrorParser?.GetRetryText(window.TryCount, window.TryCountLimit, false) ?? string.Empty;
                    // Retry text is shown only between the first and the last try. Example:
                    // TryCount 2 with a limit of 5 shows it; 0 or 5 out of 5 hides it.
                    TryCountMessageVisible = window.TryCount != 0 && window.TryCount != window.TryCountLimit;
                    TryCount = window.TryCount;
                }
                else
                {
                    HasError = false;
                }

                // Opens the message only when the window asks for both flags and it is not already
                // open, so repeated updates do not restart the timer.
                if (window.ShowingOldOrdersError && window.ShowingErrorWithTimer && !ShowingErrorWithTimer)
                {
                    Logger?.Info("Open error old orders message");

                    ShowingErrorWithTimer = true;
                    ShowingOldOrdersError = true;

                    timerId = Guid.NewGuid();
                    ExceptionMessageWithTimer = ErrorParser?.GetInternalErrorText("ParsingOldOrdersError") ?? "Имеются неполученные заказы!";
                    // Fires once after OldOrdersMessageTimeout seconds on a thread-pool thread;
                    // for example, 30 gives 30000 ms, and a period of 0 means no repeat. The
                    // callback closes the message only if timerId still equals the Guid it was
                    // given.
                    errorTimer = new Timer((id) =>
                    {
                        if (timerId == (id as Guid?))
                        {
                            this.CloseOldOrdersError();
                        }
                    },
                    timerId, window.OldOrdersMessageTimeout * 1000, 0);
                }
                // Clears the flag when the window drops it. ShowingErrorWithTimer is left for the
                // hiding branch below.
                if (!window.ShowingOldOrdersError && ShowingOldOrdersError)
                {
                    ShowingOldOrdersError = false;
                }
                // A fresh timerId stops any callback already queued from acting, and disposing the
                // timer stops a pending one.
                if (window.HidingErrorWithTimer && ShowingErrorWithTimer)
                {
                    Logger?.Info("Close error with timer message");

                    timerId = Guid.NewGuid();
                    ShowingErrorWithTimer = false;
                    errorTimer?.Dispose();
                }

                IsNeedPlaySound = window.IsNeedPlaySound;
            }
            // Runs even for a null window, which hides the plugin status panel.
            this.PluginStatus.ManualUpdate(window);
        }

        /// <summary>
        /// Tells the agent the window was closed by sending a StorageAreaExited input with no id.
        /// </summary>
        public void OnClosed()
        {
            IInputInfo info = new InputInfo
            {
                Type = InputType.StorageAreaExited
            };
            currentAgent.SendAction(info);
        }

        public void LetsGo(string argument)
        {
            currentAgent.LetsGo(argument);
        }

        private void GetTitle()
        {
            // The title is built from the assembly version, the last IPv4 address in the host's
            // address list (empty if there is none) and the machine name.
            string name = "LightningKVS";
            string? version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            var host = Dns.GetHostEntry(Dns.GetHostName());
            string ip = string.Empty;
            foreach (var iPAddress in host.AddressList)
            {
                if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = iPAddress.ToString();
                }
            }
            string workstation = Environment.MachineName;
            ProgramTitle = $"{name} v{version} (ip={ip}) (ws={workstation})";
            Logger?.Info("ProgramTitle = " + ProgramTitle);
        }

        /// <summary>
        /// Does nothing once the message is no longer shown; otherwise it asks the agent to close
        /// it. The flag itself is cleared only when a later update arrives without
        /// ShowingOldOrdersError.
        /// </summary>
        public void CloseOldOrdersError()
        {
            if (!ShowingOldOrdersError)
            {
                return;
            }

            IInputInfo info = new InputInfo
            {
                Id = Brarovo.Front.Api.Lightning.Domain.Constants.IdOperations.MiniOrbCloseOldOrdersError,
                Type = InputType.ButtonPress
            };

            currentAgent.SendAction(info);
        }
    }
}
