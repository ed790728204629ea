/*
 * Polls the fiscal state service for one terminal until the business day is reported open, a
 * timeout passes or a call throws, and reports the result on a loading-status component
 * definition. The constructor stores the terminal name and the dependencies. FiscalAction then
 * blocks the calling thread and marks the definition waiting while it polls. It ends with success
 * once a state whose type is not "close" arrives, and with a warning in every other case. The
 * pauses between polls start at one second and double each time, and the last one is cut short so
 * the sleeps add up to the timeout.
 */
namespace Brarovo.Front.Api.LightningKVS.LoadingStatus
{
    using System;
    using System.Threading;

    using global::LoadingStatus.Checker;

    using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
    using Brarovo.Front.Api.Lightning.Domain.Interfaces;
    using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
    using Brarovo.LoadingStatus.Common.Helpers;
    using Brarovo.LoadingStatus.Common.Interfaces;

    using ILog = Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog;

    public class InstanceComponentDefinitionActions
    {
        private ILog log;
        private readonly IFiscalStateService fiscalStateService;

        private ISettingsKvs settings;
        private IEventViewerHelper eventViewerHelper;
        
        /// <summary>
        /// Every way out of the loop sets Success or Warning on cd before breaking, so the
        /// definition never stays waiting after this returns.
        /// </summary>
        public void FiscalAction(IComponentDefinition<IComponentDefinitionState> cd)
        {
            int delay = 1000;

            // The timeout is in seconds and is 60 when settings or its plugin section is null.
            // With 0, the first poll already counts as timed out, so the result depends only on
            // that one answer.
            var timeoutFiscal = this.settings?.PluginSettings?.CloseFiscalSessionPluginHealthChecksTimeout ?? 60;
            var timeoutMilliseconds = timeoutFiscal * 1000;
            var timeStart = DateTime.Now;

            ComponentDefinitionHelper.Waiting(cd);

            bool isNeedWriteLogError = false;
            bool isNeedWriteEventViewerCloseBusinessDayTimeoutError = false;
            bool isNeedWriteEventViewerError = false;

            int timer = 0;

            while (true)
            {
                try
                {
                    var state = this.fiscalStateService.GetFiscalState(terminalName);

                    // Elapsed wall-clock seconds decide the timeout; the timer further down only
                    // adds up the requested sleeps.
                    var timeTick = (DateTime.Now - timeStart).TotalSeconds;

                    if (state != null)
                    {
                        // Only the exact type "close" keeps polling; any other type, null
                        // included, counts as an open day.
                        if (string.Equals(state.type, "close"))
                        {
                            if (timeTick >= timeoutFiscal)
                            {
                                var message = "Статус бизнес-дня не получен.";
                                this.log?.Error(message);
                                // The flag limits this event-log entry to one per call.
                                if (!isNeedWriteEventViewerCloseBusinessDayTimeoutError)
                                {
                                    isNeedWriteEventViewerCloseBusinessDayTimeoutError = true;
                                    this.eventViewerHelper?.WriteError(message);
                                }

                                ComponentDefinitionHelper.Warning(cd, message);

                                break;
                            }
                        }
                        else // open
                        {
                            ComponentDefinitionHelper.Success(cd);

                            break;
                        }
                    }

                    // Reached when the state is null, and when the day is closed but time remains;
                    // in the second case this test repeats the one above and is false.
                    if (timeTick >= timeoutFiscal)
                    {
                        var message = "Статус бизнес-дня не получен.";
                        this.log?.Error(message);
                        if (!isNeedWriteEventViewerError)
                        {
                            isNeedWriteEventViewerError = true;
                            this.eventViewerHelper?.WriteError(message);
                        }

                        ComponentDefinitionHelper.Warning(cd, message);
                        break;
                    }

                    ComponentDefinitionHelper.Waiting(cd);
                }
                catch (Exception e)
                {
                    this.log?.Error(e.ToString());
                    if (!isNeedWriteLogError)
                    {
                        isNeedWriteLogError = true;
                        this.eventViewerHelper?.WriteError(e.ToString());
                    }

                    ComponentDefinitionHelper.Warning(cd, e.ToString());
                    break;
                }

                // With a 60 s timeout, sleeps of 1, 2, 4, 8 and 16 s bring the timer to 31000.
                // Doubling to 32000 would reach 63000, so the next sleep is cut to 29000, and the
                // sleeps total 60 s.
                Thread.Sleep(delay);

                // Once delay equals the whole timeout it no longer changes. With a 1 s timeout
                // this is true from the start, so every pause is one second.
                if (delay != timeoutMilliseconds)
                {
                    timer += delay;

                    //Если еще есть время пропорционально увеличиваем паузу
                    if (timer < timeoutMilliseconds)
                    {
                        delay = delay * 2;

                        //Если после дальнейшего увеличения паузы, время ожидания превысит заданное - даем паузу на оставшийся промежуток,
                        if (timer + delay > timeoutMilliseconds)
                        {
                            delay = timeoutMilliseconds - timer;
                        }
                    }
                    else
                    {
                        delay = timeoutMilliseconds;
                    }
                }
            }
        }

        /// <summary>
        /// The terminal whose fiscal state is polled; it is set only by the constructor.
        /// </summary>
        private string terminalName = string.Empty;

        public InstanceComponentDefinitionActions(string kvsName,
            IFiscalStateService fiscalStateService,
            ISettingsKvs settings,
            ILog logger,
            IEventViewerHelper eventViewerHelper)
        {
            this.terminalName = kvsName;
            this.fiscalStateService = fiscalStateService;
            this.log = logger;
            this.settings = settings;
            this.eventViewerHelper = eventViewerHelper;
        }
    }
}
