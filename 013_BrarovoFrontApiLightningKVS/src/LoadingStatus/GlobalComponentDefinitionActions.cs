/*
 * Reports a plugin's loading status to the status-check components through two actions. Each
 * action moves an IComponentDefinition to Waiting and then to Success, Warning or Error.
 * SettingsAction checks the settings once and reports the result. MainTerminalAction keeps polling
 * the main terminal, with growing pauses, until it is reached. Both actions read static fields
 * that only Build assigns, so Build is expected to run before either action is invoked.
 */
using System;
using System.Threading; 
using LoadingStatus.Checker; 
using NLog; 
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces; 
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS;
using Brarovo.Front.Api.LightningKVS.LoadingStatus.Services; 
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.LoadingStatus.Common.Interfaces; 
using static Brarovo.LoadingStatus.Common.Helpers.ComponentDefinitionHelper;

namespace Brarovo.Front.Api.LightningKVS.LoadingStatus
{
    //Действия, которые будут использоваться проверяющими компонентами для загрузки статуса плагина
    public static class GlobalComponentDefinitionActions
    {
        /// <summary>
        /// Shared by every action and set only in Build. Until Build runs they are null; most uses
        /// go through null-conditional calls, and failures inside the try blocks are caught and
        /// reported as Error.
        /// </summary>
        private static ILogger logger;
        private static IMainTerminalService mainTerminal;
        private static ISettingsKvs settings;
        private static IEventViewerHelper eventViewerHelper;

        /// <summary>
        /// Overwrites all four fields. A second call replaces the dependencies for every later
        /// action call.
        /// </summary>
        public static void Build(IMainTerminalService mainTerminalService,  ISettingsKvs settingsPlugin, IEventViewerHelper eventViewerHelper,  ILogger logger)
        {
            mainTerminal = mainTerminalService;
            GlobalComponentDefinitionActions.logger = logger;
            settings = settingsPlugin;
            GlobalComponentDefinitionActions.eventViewerHelper = eventViewerHelper;
        }

        //проверка корректности настройки плагина
        public static void SettingsAction(IComponentDefinition<IComponentDefinitionState> cd)
        {
            // Both arrays start empty so that the catch and finally blocks have something to use
            // if SettingsServices.Check throws before its results are read.
            var errorMessages = new string[]{};
            var errorEventLog = new string[] {};
            cd.Waiting();
            try
            {
                var validSettings = SettingsServices.Check();

                errorMessages = validSettings.ErrorMessages.ToArray();
                errorEventLog = validSettings.ErrorEventLog.ToArray();

                // Warning is reported only when the settings are valid; for invalid settings any
                // warnings are ignored and only ErrorMessages reach the component.
                if (validSettings.IsValide)
                {
                    if (validSettings.IsWarning)
                    {
                        cd.Warning(validSettings.WarningMessages.ToArray());
                        return;
                    }

                    cd.Success();
                    return;
                }

                cd.Error(errorMessages);


            }
            catch (Exception ex)
            {
                // If Check itself threw, errorMessages is still empty here, so the component gets
                // an Error with no messages; the exception text goes only to the logger and event
                // viewer.
                logger?.Error(ex.ToString());
                eventViewerHelper?.WriteError(ex.Message);
                cd.Error(errorMessages);
            }
            finally
            {
                // The finally block also runs after the early returns above, so collected
                // event-log errors are written on every path. They go to the event viewer once,
                // joined with CRLF, and to the logger one by one, skipping empty entries.
                if (errorEventLog != null)
                {
                    if (errorEventLog.Length > 0)
                    {
                        eventViewerHelper?.WriteError(string.Join("\r\n", errorEventLog));
                    }

                    foreach (var error in errorEventLog)
                    {
                        if (!string.IsNullOrEmpty(error))
                        {
                            logger?.Error(error);
                        }
                    }
                }
            }
        }

        //Проверка возможности получения информации о главной касе
        public static void MainTerminalAction(IComponentDefinition<IComponentDefinitionState> cd)
        {
            // The pause between attempts doubles from 1000 ms, capped by the CheckTime in seconds
            // (60 when unset). With 60: sleeps are 1000, 2000, 4000, 8000, 16000, then 29000
            // (trimmed so the total reaches 60000), then a steady 60000. With a CheckTime of 0 the
            // pause becomes 0 after the first sleep.
            var period = 1000;
            var startPeriod = DateTime.Now;
            var timeOut = settings?.MainTerminalSettings?.CheckTime ?? 60;
            var maxPeriod = timeOut * 1000;
            cd.Waiting();
            var isLogError = false;
            var isEventError = false;
            var totalTime = 0;
            // The loop exits only when SetTerminal returns true, so this call blocks its thread
            // until then.
            while (true)
            {
                try
                {
                    logger?.Info("Проверка статуса главной кассы.");
                   
                    if (mainTerminal.SetTerminal())
                    {
                        cd.Success();
                        break;
                    }

                    // The timeout is wall-clock time since the start. After it passes, each failed
                    // attempt reports Error but polling continues. Before that, a failed attempt
                    // just keeps the status at Waiting.
                    if ((DateTime.Now - startPeriod).TotalSeconds >= timeOut)
                    {
                        // The event viewer gets the unavailability message only once per call; the
                        // logger and component get it on every failed attempt past the timeout.
                        if (!isEventError)
                        {
                            isEventError = true;
                            eventViewerHelper?.WriteError("Главная касса недоступна.");
                        }

                        logger?.Error("Главная касса недоступна.");
                        cd.Error("Главная касса недоступна.");
                    }
                    else
                    {
                        cd.Waiting();
                    }

                }
                catch (Exception e)
                {
                    logger?.Error(e.ToString());
                    cd.Error(e.ToString());
                    // Each exception is reported to the component in full, but only the first one
                    // is written to the event viewer.
                    if (!isLogError)
                    {
                        isLogError = true;
                        eventViewerHelper.WriteError(e.Message);
                    }
                }

                Thread.Sleep(period);
                if (period != maxPeriod)
                {
                    totalTime += period;
                    if (totalTime< maxPeriod)
                    {
                        period *= 2;
                        if (totalTime + period > maxPeriod)
                        {
                            period = maxPeriod - totalTime;
                        }
                    }
                    else
                    {
                        period = maxPeriod;
                    }
                }
            }
        }
    }
}
