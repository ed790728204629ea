/*
 * Tracks which terminal is the main terminal and publishes a MainTerminalConnected DTO describing
 * how to show it. Init must run first: on the main terminal it only records that fact, elsewhere
 * it subscribes to connection changes and handles the start-up state as a disconnect. Losing the
 * connection clears the cached terminal. When CheckTime is positive, it also starts a timer that
 * polls the connection until SetTerminal succeeds and the timer is stopped. Resolving or clearing
 * the terminal goes through SendMainTerminal, which turns the cached terminal and the settings
 * into the name and colour to display.
 */
using System;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using System.Reactive.Disposables;
using System.Timers;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Timer = System.Timers.Timer;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public class MainTerminalService : IMainTerminalService
    {
        /// <summary>
        /// Cached main terminal; null until resolved, and reset when the connection is lost or no
        /// named main terminal is found.
        /// </summary>
        private ITerminal terminal;
        private readonly MainTerminalSettings mainTerminalSettings;
        private readonly ILog logger;
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Created on the first disconnect that needs polling and set back to null by StopTimer.
        /// </summary>
        private Timer connectionTimer { get; set; }

        private bool isMainTerminal;

       
        public event MainTerminalConnected MainTerminalConnected ;

        public MainTerminalService(MainTerminalSettings mainTerminal, ILog logger)
        {
            mainTerminalSettings = mainTerminal;
            // Settings may be null, which turns the connection handler and SendMainTerminal into
            // no-ops; the logger is required.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
      
        public void Init()
        {
            // On the main terminal no connection notifications are subscribed, so the terminal is
            // resolved only through SetTerminal.
            isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
            if (isMainTerminal)
            {
                logger.Info("This terminal is MAIN");
                return;
            }

            {
                subscriptions.Add(PluginContext.Notifications.ConnectionToMainTerminalChanged.Subscribe((status) => ConnectionToMainTerminalChanged(status)));
                // If not connected, this clears the terminal and starts polling; if already
                // connected, it resolves the terminal.
                ConnectionToMainTerminalChanged(false);
            }
        }
        public bool SetTerminal()
        {
            // A cached terminal is reused and re-published without asking the host again.
            if (terminal != null)
            {
                SendMainTerminal();
                return true;
            }

            if (isMainTerminal)
            {
                return ConnectionToMainTerminal();
            }
            // A terminal other than the main one resolves it only while connected to it.
            if (!PluginContext.Operations.IsConnectedToMainTerminal())
            {
                return false;
            }

            return ConnectionToMainTerminal();
        }

        public ITerminal GetTerminal()
        {
            return terminal;
        }
        
        private bool ConnectionToMainTerminal()
        {
            terminal = PluginContext.Operations.GetHostTerminalsGroup()?.MainTerminal;

            // A terminal with a blank name is treated as not found and cleared.
            if (terminal != null && !string.IsNullOrWhiteSpace(terminal.Name))
            {
                logger.Info($"Get terminal = {terminal.Name}");
                SendMainTerminal();
                return true;
            }
            terminal = null;
            SendMainTerminal();
            logger.Error("BRARATRO terminal not found!");
            return false;
        }

        private void ConnectionToMainTerminalChanged(bool connectionChanged)
        {
            if (mainTerminalSettings == null)
            {
                return;
            }

            if (isMainTerminal)
            {
                SetTerminal();
                logger.Info($"Connected main terminal {terminal?.Name}");
                return;
            }
            
            bool isConnetctedToMainTerminal = PluginContext.Operations.IsConnectedToMainTerminal();
            logger.Info($"Connection to main terminal changed {connectionChanged} current status = {isConnetctedToMainTerminal}");
            //отвалился
            if (!connectionChanged && !isConnetctedToMainTerminal)
            {
                logger.Info($"Clean old main terminal info {terminal?.Name}");
                if (terminal != null)
                {
                    terminal = null;
                }
                SendMainTerminal();

                // CheckTime is in seconds, so 5 gives a 5000 ms interval; with CheckTime zero or
                // less no timer runs and only a later notification can restore the terminal.
                if (mainTerminalSettings.CheckTime > 0)
                {
                    if (connectionTimer == null)
                    {
                        connectionTimer = new Timer();
                    }

                    // A running timer is left alone, so repeated disconnects do not attach
                    // TimerUpdateCallback more than once.
                    if (connectionTimer.Enabled)
                    {
                        return;
                    }
                    logger.Info($"Start timer for IsConnectedToMainTerminal at {DateTime.Now:O}");
                    connectionTimer.AutoReset = true;
                    connectionTimer.Enabled = true;
                    connectionTimer.Interval = mainTerminalSettings.CheckTime*1000;
                    connectionTimer.Start();
                    // AutoReset keeps the timer firing until StopTimer; Elapsed runs on
                    // thread-pool threads, not on the notification thread.
                    connectionTimer.Elapsed += TimerUpdateCallback;
                }
                return;
            }

            //connected
            if (isConnetctedToMainTerminal)
            {
                // The timer stops only when a named main terminal was actually found; otherwise
                // polling continues.
                if (SetTerminal())
                {
                    StopTimer();
                    logger.Info($"Connected main terminal {terminal.Name}");
                }
            }
        }

        private void TimerUpdateCallback(object sender, ElapsedEventArgs e)
        {
            bool isConnetctedToMainTerminal = PluginContext.Operations.IsConnectedToMainTerminal();
            if (isConnetctedToMainTerminal)
            {
                // Passes true, so the handler goes straight to its connected branch.
                ConnectionToMainTerminalChanged(isConnetctedToMainTerminal);
                return;
            }
            logger.Info($"Connection to main terminal is lost: connection status = {PluginContext.Operations.IsConnectedToMainTerminal()}");
        }

        private void StopTimer()
        {
            if (connectionTimer == null)
            {
                return;
            }
            connectionTimer.Stop();
            // Detaching, disposing and nulling the timer lets the next disconnect create and wire
            // a fresh one.
            connectionTimer.Elapsed -= TimerUpdateCallback;
            connectionTimer?.Dispose();
            connectionTimer = null;
        }

        private void SendMainTerminal()
        {
            // Without a configured main terminal name no DTO is published at all.
            if (mainTerminalSettings == null || string.IsNullOrWhiteSpace(mainTerminalSettings.MainTerminalName))
            {
                return;
            }

            if (terminal != null)
            {
                // Culture-aware, case-insensitive containment: a configured "Main" matches a
                // terminal named "main-2", shown as an empty name on black, while any other
                // terminal shows its own name on the configured colour, or yellow when none is
                // set.
                if (System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(terminal.Name, 
                    mainTerminalSettings.MainTerminalName, System.Globalization.CompareOptions.IgnoreCase) >= 0)
                {
                    MainTerminalConnected?.Invoke(new MainTerminalDto
                    {
                        Name = string.Empty,
                        Color = BackgroundColors.BlackColor
                    });
                }
                else
                {
                    MainTerminalConnected?.Invoke(new MainTerminalDto
                    {
                        Name = terminal.Name,
                        Color = string.IsNullOrWhiteSpace(mainTerminalSettings.Color) ? 
                                BackgroundColors.YellowColor : 
                                mainTerminalSettings.Color
                    });
                }
            }
            else
            {
                // With no terminal, the same empty name on black is published as in the matching
                // case.
                MainTerminalConnected?.Invoke(new MainTerminalDto
                {
                    Name = string.Empty,
                    Color = BackgroundColors.BlackColor
                });
            }
        }

        public void Dispose()
        {
            // Clear disposes the current subscriptions before the composite itself is disposed;
            // the poll timer is stopped last.
            subscriptions?.Clear();
            subscriptions?.Dispose();
            StopTimer();
        }
    }
}
