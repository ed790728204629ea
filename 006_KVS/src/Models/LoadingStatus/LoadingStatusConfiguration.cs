/*
 * Registers two loading-status definitions on a component checker: a settings check that runs
 * ComponentDefinitionActions.SettingsAction, and a connection status with no action of its own.
 * The settings definition's Changed handler pushes an error or waiting state onto the connection
 * definition. The connection's own Changed handler logs its error messages.
 */
using LoadingStatus.Checker;
using LoadingStatus.Helpers;
using LoadingStatus.Helpers.Enums;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.LoadingStatus.Common;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using NLog;
using FrontLightning.Common.Configs;

namespace KVS.Models.LoadingStatus
{
    public static class LoadingStatusConfiguration
    {
        /// <summary>
        /// Определения компонентов для статуса загрузки
        /// </summary>
        /// <param name="checker"></param>
        /// <param name="kvsName"></param>
        /// <param name="defConfig"></param>
        /// <param name="logger"></param>
        public static void KVSBuildDefinitions(this IComponentChecker<IComponentDefinitionState> checker, string kvsName, IFrontLightnSettings defConfig, ILogger logger)
        {
            // Uses the configured event log source, journal and debug flag. When the settings
            // object or its EventLogging section is null, it falls back to the Application source
            // and journal with debug logging off.
            var eventViewerHelper = defConfig?.EventLogging != null ? new EventViewerHelper(logger, defConfig.EventLogging.SourceName, defConfig.EventLogging.JournalName, defConfig.EventLogging.DebugEventLogging) :
               new EventViewerHelper(logger, "Application", "Application", false);

            var cda = new ComponentDefinitionActions(kvsName, eventViewerHelper, logger);

            var settingDefenition = new ComponentDefinition<IComponentDefinitionState>(new ComponentDefinitionState
            {
                Id = ComponentDefinitionStateId.SettingDefenition
            },
                cda.SettingsAction);
            checker.AddComponentDefinition(settingDefenition);

            // Starts in Wait and is added to the checker only after both Changed handlers are
            // attached.
            var connectionDefenition = new ComponentDefinition<IComponentDefinitionState>(new ComponentDefinitionState
            {
                Id = ComponentDefinitionStateId.ConnectionDefenition,
                Status = Status.Wait
            });

            // Only Error and Wait are mirrored; any other settings status leaves the connection
            // definition unchanged here.
            settingDefenition.Changed += (state) =>
            {
                if (state.State.Status == Status.Error)
                {
                    var message = "Не удается установить соединение с сервером приложения. Необходимо проверить конфигурационные файлы.";
                    ComponentDefinitionHelper.Error(connectionDefenition, new[] { message });
                }
                else if (state.State.Status == Status.Wait)
                {
                    ComponentDefinitionHelper.Waiting(connectionDefenition);
                }
            };

            connectionDefenition.Changed += (state) =>
            {
                // Logs only errors that carry at least one message, joined with CRLF, to both the
                // logger and the event viewer.
                if (state.State.Status == Status.Error && state.State.Messages != null && state.State.Messages.Length != 0)
                {
                    logger?.Error(string.Join("\r\n", state.State.Messages));
                    eventViewerHelper?.WriteError(string.Join("\r\n", state.State.Messages));
                }
            };
            checker.AddComponentDefinition(connectionDefenition);
        }
    }
}
