/*
 * Listens for batch terminal status notifications from the plugin context and turns them into an
 * OnTerminalStatusChanged event for the single terminal code given at construction. The
 * constructor subscribes at once through Init, and the subscription lives in a CompositeDisposable
 * until Dispose. Each notification arrives as a string, is deserialized to
 * TerminalStatusChangedInfo and filtered. The event fires with this terminal's isActive flag only
 * when the batch did not fail and contains this terminal.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices
{
    public class DTRunnerService : IDTRunnerService, IDisposable
    {
        private readonly ILog logger;
        private readonly string terminalCode;
        private readonly IEventViewerHelper eventViewerHelper;

        /// <summary>
        /// Holds the notification subscription so that Dispose can end it.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Raised from the notification handler with the new active flag of this terminal only.
        /// </summary>
        public event EventHandler<bool> OnTerminalStatusChanged;

        public DTRunnerService(ILog logger, string terminalCode, IEventViewerHelper eventViewerHelper)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.terminalCode = terminalCode ?? throw new ArgumentNullException(nameof(terminalCode));
            this.eventViewerHelper = eventViewerHelper;

            // Subscribing in the constructor means notifications can arrive before a caller
            // attaches to OnTerminalStatusChanged; with no handler attached, the invoke below does
            // nothing.
            Init();
        }

        private void Init()
        {
            try
            {
                subscriptions.Add(PluginContext.Operations
                    .GetExternalNotificationSubscription("BatchTerminalStatusChangeNotification")
                    .Subscribe(TerminalStatusChanged));
            }
            catch (Exception ex)
            {
                // A failed subscription is only logged and written to the event viewer; the
                // service is still constructed but never raises the event.
                logger.Error(
                    $"[{nameof(Init)}] PluginContext.Operations.GetExternalNotificationSubscription(Constants.BatchTerminalStatusChangeNotification).Subscribe(TerminalStatusChanged) returns error\r\n{ex}");
                eventViewerHelper?.WriteError($"Ошибка подписки на событие BatchTerminalStatusChangeNotification {ex.Message}");
            }
        }

		private void TerminalStatusChanged(string terminalStatusChanged)
        {
            logger.Info($"[TerminalStatusChanged] Get terminal status changed event = \"{terminalStatusChanged}\"");

            if (string.IsNullOrWhiteSpace(terminalStatusChanged))
            {
                logger.Info("[TerminalStatusChanged] Get empty terminal status changed info. Skip");
                return;
            }

            TerminalStatusChangedInfo terminalStatusChangedInfo = null;

			// Deserialization errors are caught, logged and end the handling of this notification
			// only.
			try
			{
				terminalStatusChangedInfo = terminalStatusChanged.Deserialize<TerminalStatusChangedInfo>();
			}
			catch (Exception ex)
			{
				logger.Error("[TerminalStatusChanged] Error parsing data for terminal change. " + ex.Message);
                eventViewerHelper?.WriteError($"Ошибка десериализации ответа на событие BatchTerminalStatusChangeNotification {ex.Message}");
                return;
			}

        	if (terminalStatusChangedInfo == null)
            {
                logger.Error("[TerminalStatusChanged] Error parsing data for terminal change.");
                return;
            }

            // A batch reported as Fail, in any letter case, is ignored entirely.
            if (string.Equals(terminalStatusChangedInfo.status, "Fail", StringComparison.CurrentCultureIgnoreCase))
            {
                logger.Error("[TerminalStatusChanged] Get error operation ");
                return;
            }

            if (terminalStatusChangedInfo.terminalStatuses == null || !terminalStatusChangedInfo.terminalStatuses.Any())
            {
                logger.Error("[TerminalStatusChanged] Not found any changed terminals.");
                return;
            }

            // Terminal codes match exactly; a batch without this terminal leaves the value null
            // and raises no event.
            bool? isTerminalActive = terminalStatusChangedInfo.terminalStatuses
                .FirstOrDefault(terminal => terminal.code == terminalCode)?.isActive;

            if (!isTerminalActive.HasValue)
            {
                logger.Info("[TerminalStatusChanged] Current terminal ");
                return;
            }

            OnTerminalStatusChanged?.Invoke(this, isTerminalActive.Value);
        }

        public void Dispose()
        {
            // Disposing ends the notification subscription, after which the handler is no longer
            // called.
            subscriptions?.Dispose();
        }
    }
}
