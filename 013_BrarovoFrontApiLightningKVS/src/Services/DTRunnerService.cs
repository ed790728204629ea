/*
 * Listens for batch terminal status notifications and raises OnTerminalStatusChanged with the
 * active flag reported for one configured terminal code. The constructor starts a background
 * subscription to the external notification stream. Each incoming string is deserialized and
 * filtered, and empty, unparsable, failed or unrelated messages are logged and dropped without
 * raising the event. The subscription is kept in a CompositeDisposable that Dispose releases.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public class DTRunnerService : IDTRunnerService, IDisposable
    {
        /// <summary>
        /// Holds the notification subscription so Dispose can end it. If Dispose runs before the
        /// background task adds the subscription, CompositeDisposable disposes the late item as
        /// soon as it is added.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private readonly ILog logger;
        private readonly string terminalCode;
        private readonly IEventViewerHelper eventViewerHelper;

        public event EventHandler<bool> OnTerminalStatusChanged;

        public DTRunnerService(ILog logger, string terminalCode, IEventViewerHelper eventViewerHelper)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.terminalCode = terminalCode ?? throw new ArgumentNullException(nameof(terminalCode));
            // This helper may be null, and every use goes through ?., so reporting errors to it is
            // optional.
            this.eventViewerHelper = eventViewerHelper;

            Init();
        }

        private void Init()
        {
            // The subscription is made on the thread pool, so the constructor returns before it
            // exists. A subscription failure is logged and reported instead of being thrown to the
            // caller.
            Task.Run(() =>
            {
                try
                {
                    subscriptions.Add(PluginContext.Operations.GetExternalNotificationSubscription("BatchTerminalStatusChangeNotification")
                        .Subscribe(TerminalStatusChanged));
                }
                catch (Exception e)
                {
                    logger.Error(
                        $"[{nameof(Init)}] PluginContext.Operations.GetExternalNotificationSubscription(Constants.BatchTerminalStatusChangeNotification).Subscribe(TerminalStatusChanged) returns error\r\n{e}");

                    this.eventViewerHelper?.WriteError($"Ошибка подписки на событие BatchTerminalStatusChangeNotification {e.Message}");
                }
            });
        }

        private void TerminalStatusChanged(string terminalStatusChanged)
        {
            logger.Info($"[{nameof(TerminalStatusChanged)}] Get terminal status changed event = \"{terminalStatusChanged}\"");

            if (string.IsNullOrWhiteSpace(terminalStatusChanged))
            { 
                logger.Info($"[{nameof(TerminalStatusChanged)}] Get empty terminal status changed info. Skip");
                return;
            }

            TerminalStatusChangedInfo terminalStatusChangedDeserialized;

            try
            {
                terminalStatusChangedDeserialized = SerializeHelper.Deserialize<TerminalStatusChangedInfo>(terminalStatusChanged);
            }
            catch (Exception e)
            {
                logger.Error($"[{nameof(TerminalStatusChanged)}] Error parsing data for terminal change. {e.Message}");

                this.eventViewerHelper?.WriteError($"Ошибка десериализации ответа на событие BatchTerminalStatusChangeNotification {e.Message}");

                return;
            }

            if (terminalStatusChangedDeserialized == null)
            {
                logger.Error($"[{nameof(TerminalStatusChanged)}] Error parsing data for terminal change.");
                return; 
            }

            // A status of "Fail" in any letter casing, compared under the current culture, ends
            // processing before the terminal entries are read.
            if (String.Equals(terminalStatusChangedDeserialized.status, "Fail", StringComparison.CurrentCultureIgnoreCase))
            {
                logger.Error($"[{nameof(TerminalStatusChanged)}] Get error operation ");
                return;
            }

            if (terminalStatusChangedDeserialized.terminalStatuses == null || !terminalStatusChangedDeserialized.terminalStatuses.Any())
            {
                logger.Error($"[{nameof(TerminalStatusChanged)}] Not found any changed terminals.");
                return;
            }

            // Only the first entry whose code equals terminalCode counts, and the == comparison is
            // case-sensitive. For example, entries A (active) and B (inactive) with terminalCode
            // "B" raise the event with false.
            var terminalChangedStatus = terminalStatusChangedDeserialized.terminalStatuses?.FirstOrDefault(
                terminal => terminal.code == terminalCode)?.isActive;

            // When no entry matches, or the matching entry yields no value, the result is null and
            // the event is not raised.
            if (!terminalChangedStatus.HasValue)
            {
                logger.Info($"[{nameof(TerminalStatusChanged)}] Current terminal ");
                return;
            }

            OnTerminalStatusChanged?.Invoke(this, terminalChangedStatus.Value);
        }

        public void Dispose()
        {
            subscriptions?.Dispose();
        }
    }
}
