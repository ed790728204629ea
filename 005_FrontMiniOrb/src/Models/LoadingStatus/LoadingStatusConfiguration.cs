/*
 * Registers two linked loading-status components with a checker: a settings component and a
 * connection component that starts as Waiting. The settings component's Changed handler copies its
 * Error or Waiting state onto the connection component. The connection component's Changed handler
 * then writes its error messages to the logger and the event log. Other settings statuses leave
 * the connection component unchanged.
 */
namespace FrontMiniOrb.Models.LoadingStatus
{
    using FrontLightning.CommonMiniOrb.Configs;
    using global::LoadingStatus.Checker;
    using global::LoadingStatus.Helpers.Enums;
    using NLog;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;
    using Brarovo.LoadingStatus.Common;
    using Brarovo.LoadingStatus.Common.Enums;
    using Brarovo.LoadingStatus.Common.Helpers;
    using Brarovo.LoadingStatus.Common.Interfaces;

    public static class LoadingStatusConfiguration
    {
        public static void ORBBuildDefinitions(this IComponentChecker<IComponentDefinitionState> checker, string kvsName, IMiniOrbFrontLightnSettings defConfig, ILogger logger)
        {
            // Uses the configured event-log source and journal when EventLogging is set; otherwise
            // writes to "Application" with debug logging off.
            var eventLogHelper = defConfig?.EventLogging != null ? new EventViewerHelper(logger, defConfig.EventLogging.SourceName, defConfig.EventLogging.JournalName, defConfig.EventLogging.DebugEventLogging)
                                                                                                    : new EventViewerHelper(logger, "Application", "Application", false);

            ComponentDefinitionActions actions = new ComponentDefinitionActions(kvsName, eventLogHelper, logger);

            var definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState() { Id = ComponentDefinitionStateId.Settings },
                            new[] { actions.SettingsAction }
                        );
            checker.AddComponentDefinition(definition);


            var connectionDefenition = new ComponentDefinition<IComponentDefinitionState>(new ComponentDefinitionState() { Id = ComponentDefinitionStateId.Connection, Status = Status.Waiting });
            // A settings error becomes a connection error with a fixed message; a return to
            // Waiting resets the connection to Waiting.
            definition.Changed += (state) =>
            {
                if (state.State.Status == Status.Error)
                {
                    var message = "Не удается установить соединение с сервером приложения. Необходимо проверить конфигурационные файлы.";

                    ComponentDefinitionHelper.Error(connectionDefenition, message);
                }
                else if (state.State.Status == Status.Waiting)
                {
                    ComponentDefinitionHelper.Waiting(connectionDefenition);
                }
            };

            // Reports only errors that carry messages, joined with CRLF, to both the logger and
            // the event log.
            connectionDefenition.Changed += (state) =>
            {
                if (state.State.Status == Status.Error && state.State.Messages?.Length > 0)
                {
                    logger?.Error(string.Join("\r\n", state.State.Messages));
                    eventLogHelper?.WriteError(string.Join("\r\n", state.State.Messages));
                }
            };
            checker.AddComponentDefinition(connectionDefenition);
        }


    }
}
