/*
 * Keeps plugin services in static fields and checks whether the route and fiscal-state plugins
 * respond by calling one of their methods and turning the outcome into a boolean. Init must run
 * before either check, because both dereference the static fields it assigns; calling Init again
 * replaces those fields for every caller.
 */
using System;

using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    /// <summary>
    /// Service for getting statuses of plugins.
    /// </summary>
    public static class StatusService
    {
        private static IBalancerPluginService routeService;

        private static IFiscalStateService fiscalStateService;
        
        private static IExternalOperationService externalService;

        private static ILog log;

        /// <summary>
        /// Init service with plugin services.
        /// </summary>
        public static void Init(
            IBalancerPluginService routePluginService,
            IFiscalStateService fiscalStatePluginService,
            IExternalOperationService externalOperationService,
            ILog logger)
        {
            routeService = routePluginService;
            fiscalStateService = fiscalStatePluginService;
            externalService = externalOperationService;
            log = logger;
        }

        /// <summary>
        /// Is Route plugin alive.
        /// </summary>
        /// <param name="terminalName">Terminal name.</param>
        public static bool GetRoutePluginStatus(string terminalName)
        {
            // The result of GetTerminalStatus is discarded; only whether the call throws matters.
            try
            {
                routeService.GetTerminalStatus(terminalName);
                return true;
            }
            catch (RoutePluginException e)
            {
                // A RoutePluginException is logged but the route plugin still counts as alive;
                // only exceptions of other types make the method return false.
                log.Error(e, e.ToString());
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Is fiscal state plugin alive.
        /// </summary>
        public static bool GetFiscalStatePluginStatus(string terminalName)
        {
            // Any exception, logged with its full text, marks the fiscal-state plugin as
            // unavailable.
            try
            {
                fiscalStateService.GetFiscalState(terminalName);
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, e.ToString());
                return false;
            }
        }
    }
}
