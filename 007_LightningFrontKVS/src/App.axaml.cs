/*
 * Starts the desktop app by taking a terminal name from the start arguments, registering services
 * in Splat's locator, and opening either the order board window (names containing "ORB") or the
 * kitchen screen window. Both paths point the settings service at the terminal's directory, apply
 * its exception settings, build loading-status definitions when a checker is registered, and log
 * the start. For the kitchen screen, Update is subscribed to the agent model's event. On a restart
 * notice it closes the current view model, registers the kitchen services again, moves the
 * subscription to the newly resolved agent model, reloads settings and swaps the window's data
 * context on the UI thread. The NLog variable tillDir always follows the current terminal name.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.ViewModels.Interfaces;
using FrontLightning.CommonMiniOrb.Configs;
using FrontMiniOrb.Models.LoadingStatus;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components;
using FrontMiniOrb.Views;
using KVS.Models.Interfaces;
using KVS.Models.LoadingStatus;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.Views;
using LoadingStatus.Checker;
using NLog;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.LoadingStatus.Common.Interfaces;
using Splat;

namespace LightningFront.KVS
{
    /// <summary>
    /// Класс реализует взаимодействие с файлами представлениh приложения
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Задать первоначальный интерфейс приложения
        /// </summary>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Задать основные параметры приложения при включении
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var fileName = string.Empty;
                // With at least two arguments and "-id" present in any case, the second argument
                // is the name whatever position "-id" holds: ["-id","KVS1"] gives "KVS1".
                if (desktop.Args != null
                    && desktop.Args.Length > 1
                    && desktop.Args.Any(arg => string.Equals(arg, "-id", StringComparison.CurrentCultureIgnoreCase)))
                {
                    fileName = desktop.Args[1];
                }
                else
                {
                    // Otherwise the first argument is the name, or empty when there are no
                    // arguments.
                    fileName = desktop.Args != null && desktop.Args.Length > 0 ? desktop.Args[0] : string.Empty;
                }
                // Set before the empty-name check, so an empty name is also written into the
                // logging variable.
                LogManager.Configuration.Variables["tillDir"] = fileName;

                // Common registrations come first; ILog is resolved only after them and may still
                // be null, hence the null-conditional calls.
                Bootstrapper.Register(Locator.CurrentMutable, Locator.Current);
                var log = Locator.Current.GetService<ILog>();
                // An empty or whitespace name shuts down with code 0 and returns, which also skips
                // the base call at the end.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    log?.Error("Terminal name not found");
                    desktop.TryShutdown(0);
                    return;
                }
                else if (fileName.Contains("ORB", StringComparison.OrdinalIgnoreCase))
                {
                    // Any name containing ORB in any case, such as "hall-orb2", takes the order
                    // board path, whose registrations are added on top of the common ones.
                    BootstrapperMiniOrb.Register(Locator.CurrentMutable, Locator.Current);
                    var fs = Locator.Current.GetService<IMiniOrbFrontLightnSettings>();
                    if (fs is null)
                    {
                        log?.Error("FrontLightnSettings is not found");
                        // No return here: execution reaches the base call with no main window set.
                        desktop.TryShutdown(0);
                    }
                    else
                    {
                        // Failures while moving settings or applying exception settings are only
                        // logged; startup continues with whatever settings the service already
                        // holds.
                        try
                        {
                            fs.ChangeDirectoryForSettings(fileName);
                            Locator.Current.GetService<IErrorParser>()?.ChangeExceptionSettings(fs.ExceptionSettings);
                        }
                        catch (Exception e)
                        {
                            log?.Error(e.Message);
                        }
                        log?.Info($"Start {fileName} at {DateTime.Now:O}");
                        var checkin = Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>();
                        if (checkin is not null)
                        {
                            global::FrontMiniOrb.Models.LoadingStatus.LoadingStatusConfiguration.ORBBuildDefinitions(checkin, fileName, fs, log?.CurrentLogger);
                        }
                        // The window gets the terminal name; its DataContext is null if no view
                        // model is registered.
                        desktop.MainWindow = new MiniOrbWindow(fileName)
                        {
                            DataContext = Locator.Current.GetService<IMiniOrbViewModel>()
                        };
                    }
                }
                else
                {
                    BootstrapperKVS.Register(Locator.CurrentMutable, Locator.Current);

                    var fs = Locator.Current.GetService<IFrontLightnSettings>();
                    if (fs is null)
                    {
                        log?.Error("FrontLightnSettings is not found");
                        desktop.TryShutdown(0);
                    }
                    else
                    {
                        var agentModel = Locator.Current.GetService<IAgentModel>();
                        if (agentModel is not null)
                        {
                            // Update is subscribed before settings load; Update later removes this
                            // handler and adds one to the newly registered agent model.
                            agentModel.Event += Update;
                        }

                        try
                        {
                            fs.ChangeDirectoryForSettings(fileName);
                            Locator.Current.GetService<IErrorParser>()?.ChangeExceptionSettings(fs.ExceptionSettings);
                        }
                        catch (Exception e)
                        {
                            log?.Error(e.Message);
                        }
                        var checkin = Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>();
                        if (checkin is not null)
                        {
                            global::KVS.Models.LoadingStatus.LoadingStatusConfiguration.KVSBuildDefinitions(checkin, fileName, fs, log?.CurrentLogger);
                        }

                        log?.Info($"Start {fileName} at {DateTime.Now:O}");
                        desktop.MainWindow = new KvsWindow()
                        {
                            DataContext = Locator.Current.GetService<IKvsViewModel>()
                        };
                    }
                }
            }

            // Reached on every path except the empty-name return.
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Обработка сообщения об остановке приложения в KVS
        /// </summary>
        /// <param name="window">Интерфейс модели информации с именем окна</param>
        private void Update(global::FrontLightning.Common.Models.Interfaces.IWindowInfoBase? window)
        {
            // Only restart notices are handled; any other window info is ignored.
            if (window is null || (window as IWindowRestartInfo) is null)
            {
                return;
            }
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }

            // KvsName names the terminal whose settings replace the current ones.
            var name = ((IWindowRestartInfo)window).KvsName;
            var log = Locator.Current.GetService<ILog>();
            if (string.IsNullOrWhiteSpace(name))
            {
                log?.Error("Terminal name not found");
                desktop.TryShutdown(0);
                return;
            }
            LogManager.Configuration.Variables["tillDir"] = name;

            // An order-board name is refused here and stops the app, because this reload only
            // registers kitchen services.
            if (name.Contains("ORB", StringComparison.CurrentCultureIgnoreCase))
            {
                log?.Error("Error argument to start " + name);
                desktop.TryShutdown(0);
                return;
            }

            // Resolved before registering again, so this is the agent model currently registered;
            // its handler is removed below so it no longer calls Update.
            var agentModel = Locator.Current.GetService<IAgentModel>();
            if (agentModel is not null)
            {
                //Закрываем представление, если контейнерная информация не получиться
                //т.е. KVS не запуститься
                Dispatcher.UIThread.Post(() =>
                {
                    // Runs later on the UI thread and closes the current window's view model when
                    // it supports closing.
                    if (desktop.MainWindow is KvsWindow mainWindow)
                    {
                        if (mainWindow.DataContext is ICloseableViewModel dataContext)
                        {
                            dataContext.OnClosed();
                        }
                    }
                });                

                agentModel.Event -= Update;
            }

            // Registering again adds fresh kitchen services; Splat's GetService returns the most
            // recent registration, so the lookups below get the new instances.
            BootstrapperKVS.Register(Locator.CurrentMutable, Locator.Current);
            var fs = Locator.Current.GetService<IFrontLightnSettings>();
            if (fs is null)
            {
                log?.Error("FrontLightnSettings is not found");
                desktop.TryShutdown(0);
                return;
            }

            var newAgentModel = Locator.Current.GetService<IAgentModel>();
            if (newAgentModel is not null)
            {
                // Subscribing to the new agent model lets the next restart notice reach Update
                // again.
                newAgentModel.Event += Update;
            }
            
            try
            {
                // As at startup, a failure here is only logged and the reload carries on.
                fs.ChangeDirectoryForSettings(name);
                Locator.Current.GetService<IErrorParser>()?.ChangeExceptionSettings(fs.ExceptionSettings);
            }
            catch (Exception e)
            {
                log?.Error(e.Message);
            }
            var checkin = Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>();
            if (checkin is not null)
            {
                global::KVS.Models.LoadingStatus.LoadingStatusConfiguration.KVSBuildDefinitions(checkin, name, fs, log?.CurrentLogger);
            }

            log?.Info($"Start {name} at {DateTime.Now:O}");
            //Отображаем окно, если контейнерная информация получилась
            Dispatcher.UIThread.Post(() =>
            {
                // Posted after the closing action, so at the same dispatcher priority the old view
                // model closes before the new one is assigned.
                desktop.MainWindow.DataContext = Locator.Current.GetService<IKvsViewModel>();
                if (desktop.MainWindow is KvsWindow mainWindow)
                {
                    // The window receives the reloaded settings once its new data context is in
                    // place.
                    mainWindow.KvsChanged(fs);
                }
            });
        }
    }
}
