/*
 * Builds loading-status checkers. The global checker holds one settings definition. Each terminal
 * instance gets its own checker with definitions for the main terminal, connecting, the fiscal
 * state and a final connecting stage. Each builder creates a new ComponentChecker and fills it
 * through a private extension method. Instance checkers share the static main-terminal action, but
 * each gets its own InstanceComponentDefinitionActions, so its fiscal check polls the terminal
 * named by kvsName.
 */
namespace Brarovo.Front.Api.LightningKVS.LoadingStatus
{
    using global::LoadingStatus.Checker;
    using global::LoadingStatus.Helpers.Enums;

    using NLog;

    using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
    using Brarovo.Front.Api.Lightning.Domain.Interfaces;
    using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
    using Brarovo.LoadingStatus.Common;
    using Brarovo.LoadingStatus.Common.Enums;
    using Brarovo.LoadingStatus.Common.Interfaces;

    public static class LoadingStatusConfiguration
    {
        #region global

        public static IComponentChecker<IComponentDefinitionState> BuildGlobalChecker(
            IMainTerminalService mainTerminalService, ISettingsKvs settingsPlugin, IEventViewerHelper eventViewerHelper,
            ILogger logger)
        {
            var checker = new ComponentChecker<IComponentDefinitionState>();
            checker.BuildGlobalDefinitions(mainTerminalService, settingsPlugin, eventViewerHelper, logger);
            return checker;
        }

        private static void BuildGlobalDefinitions(this IComponentChecker<IComponentDefinitionState> checker,
            IMainTerminalService mainTerminalService, ISettingsKvs settings, IEventViewerHelper eventViewerHelper,
            ILogger logger)
        {
            // Hands the static GlobalComponentDefinitionActions its dependencies before
            // SettingsAction is attached to a definition. This checker takes an NLog ILogger,
            // while instance checkers take the domain ILog.
            GlobalComponentDefinitionActions.Build(mainTerminalService, settings, eventViewerHelper, logger);

            var definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.Settings },
                GlobalComponentDefinitionActions.SettingsAction);

            checker.AddComponentDefinition(definition);
        }

        #endregion global

        #region instance

        /// <summary>
        /// Each call returns a new, separate checker; nothing is shared between calls apart from
        /// the static main-terminal action.
        /// </summary>
        public static IComponentChecker<IComponentDefinitionState> BuildInstanceChecker(
            string kvsName, IFiscalStateService fiscalStateService,
            ISettingsKvs settings, ILog logger, IEventViewerHelper eventViewerHelper)
        {
            var checker = new ComponentChecker<IComponentDefinitionState>();
            checker.BuildInstanceDefinitions(kvsName, fiscalStateService, settings, logger, eventViewerHelper);
            return checker;
        }

        private static void BuildInstanceDefinitions(this IComponentChecker<IComponentDefinitionState> checker,
            string kvsName, IFiscalStateService fiscalStateService, ISettingsKvs settingsIn,
            ILog logger, IEventViewerHelper eventViewerHelper)
        {
            ComponentDefinition<IComponentDefinitionState> definition;

            // Definitions are added in this order: WaitingForMainTerminal, WaitingToConnect,
            // WaitingFiscal, Connecting.
            definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.WaitingForMainTerminal },
                GlobalComponentDefinitionActions.MainTerminalAction);

            checker.AddComponentDefinition(definition);

            // One actions object per checker holds this kvsName and these settings. The
            // FiscalAction delegate keeps a reference to the object, so it lives as long as the
            // definition.
            var action = new InstanceComponentDefinitionActions(kvsName, fiscalStateService,
                settingsIn, logger, eventViewerHelper);
            // This definition has no action of its own: the instance's routing check (GetRoutingInfo)
            // drives it.
            definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.WaitingToConnect });

            checker.AddComponentDefinition(definition);

            // FiscalAction blocks while it polls, for up to the fiscal timeout set in the plugin
            // settings.
            definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.WaitingFiscal },
                action.FiscalAction);

            checker.AddComponentDefinition(definition);

            // Created waiting and with no action: the instance service reports here when it has
            // loaded the terminal's orders.
            definition = new ComponentDefinition<IComponentDefinitionState>(
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.Connecting, Status = Status.Waiting });

            checker.AddComponentDefinition(definition);
        }

        #endregion instance
    }
}
