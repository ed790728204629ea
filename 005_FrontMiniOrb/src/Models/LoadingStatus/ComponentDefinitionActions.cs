// The kitchen screen's settings check (006 KVS.Models.LoadingStatus.ComponentDefinitionActions), run
// against the board's own settings file through FrontMiniOrb's SettingsServices.
using global::LoadingStatus.Checker;
using global::LoadingStatus.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.LoadingStatus.Common.Helpers;
using NLog;
using FrontMiniOrb.Models.LoadingStatus.Services;

namespace FrontMiniOrb.Models.LoadingStatus
{
    /// <summary>
    /// Runs the board's settings-file check as one loading step and turns its result into the
    /// step's state.
    /// </summary>
    public class ComponentDefinitionActions
    {
        private readonly ILogger logger;
        private readonly string kvsName;
        private readonly IEventViewerHelper eventViewerHelper;

        public ComponentDefinitionActions(string kvsName, IEventViewerHelper eventViewerHelper, ILogger logger)
        {
            this.kvsName = kvsName;
            this.logger = logger;
            this.eventViewerHelper = eventViewerHelper;
        }

        /// <summary>
        /// The step is set to Waiting first. A valid result with warnings ends as Warning, a valid
        /// one without warnings as Success, and an invalid one as Error carrying ErrorMessages.
        /// Warning texts are also logged at error level, with empty ones skipped.
        /// </summary>
        public void SettingsAction(IComponentDefinition<IComponentDefinitionState> cd)
        {
            // Both arrays start empty, so if Check throws, the catch reports Error with no
            // messages, and finally has nothing to write.
            string[] errors = new string[0];
            string[] errorVent = new string[0];
            ComponentDefinitionHelper.Waiting(cd);
            try
            {
                var res = SettingsServices.Check(kvsName);
                errors = res.ErrorMessages.ToArray();
                errorVent = res.ErrorEventLog.ToArray();
                if (res.IsValide)
                {
                    if (res.IsWarning)
                    {
                        ComponentDefinitionHelper.Warning(cd, res.WarningMessages.ToArray());
                        foreach (var message in res.WarningMessages)
                        {
                            if (string.IsNullOrEmpty(message) == false)
                            {
                                logger?.Error(message);
                            }
                        }
                        // Returning here keeps the step from being overwritten with Success. The
                        // finally block still runs, so event-log errors are written on this path
                        // too.
                        return;
                    }
                    ComponentDefinitionHelper.Success(cd);
                }
                else
                {
                    ComponentDefinitionHelper.Error(cd, errors);
                }

            }

            catch (System.Exception e)
            {
                logger?.Error(e.ToString());
                eventViewerHelper?.WriteError(e.ToString());
                // Any exception leaves the step in Error instead of Waiting, after the exception
                // is written to the log and the event log.
                ComponentDefinitionHelper.Error(cd, errors);
            }
            finally
            {
                // This block runs on every path: success, warning, error or exception. The event
                // log gets all messages joined in one entry, while the log gets one entry per
                // non-empty message.
                if (errorVent != null && errorVent.Length > 0)
                {
                    // Все ошибки конфигурации пишем в журнал событий и в лог
                    eventViewerHelper?.WriteError(string.Join("\r\n", errorVent));
                    foreach (var errorEvent in errorVent)
                    {
                        if (string.IsNullOrEmpty(errorEvent) == false)
                        {
                            logger?.Error(errorEvent);
                        }
                    }
                }
            }
        }
    }
}
