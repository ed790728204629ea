/*
 * Keeps the current fiscal state for a module, filled either by pushed notifications or by an
 * on-demand external call. Init subscribes a handler to the notification stream named by the
 * plugin constant plus ".FiscalState". Each notification is deserialized, cached under the lock
 * and raised through FiscalStateUpdated. GetFiscalState returns the cached value and calls the
 * external operation only when nothing usable is cached. Dispose ends the subscription.
 */
using System;
using System.Reactive.Disposables;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System.Threading;

namespace Brarovo.Front.Api.LightningKVS.Services {
    public class FiscalStateService : IFiscalStateService, IDisposable {
        private readonly IExternalOperationService externalOperationService;
        /// <summary>
        /// Holds the notification subscription so that Dispose can release it.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private readonly ILog logger;
        private readonly int moduleId;
        private readonly IEventViewerHelper eventViewerHelper;
        /// <summary>
        /// Guarded by locker; it stays null until the first notification or query.
        /// </summary>
        private FiscalState currentFiscalState;
        private readonly object locker = new object();


        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FiscalStateService"/>.
        /// </summary>
        public FiscalStateService(int moduleId, IExternalOperationService externalOperationService, ILog logger, IEventViewerHelper eventViewerHelper) {
            this.moduleId = moduleId;
            this.externalOperationService = externalOperationService ?? throw new ArgumentNullException(nameof(externalOperationService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Unlike the other dependencies this may be null, so Init uses it only through a null
            // check.
            this.eventViewerHelper = eventViewerHelper;
        }

        public event FiscalStateUpdatedEventHandler FiscalStateUpdated;

        /// <summary>
        /// Подписывается на события
        /// </summary>
        public void Init() {
            // A failed subscription is logged and reported but not rethrown, so GetFiscalState can
            // still fetch the state on demand.
            try {
                subscriptions.Add(PluginContext.Operations.GetExternalNotificationSubscription(KVSConst.CloseFiscalSessionPlugin + ".FiscalState").Subscribe(this.FiscalState));               
            } catch (Exception exception) {
                logger.Error($"[FiscalStateService.Init] PluginContext.Operations.GetExternalNotificationSubscription({KVSConst.CloseFiscalSessionPlugin + ".FiscalState"}).Subscribe({"FiscalState"}) returns error\r\n" + exception);
                eventViewerHelper?.WriteError($"Ошибка подписки на событие {KVSConst.CloseFiscalSessionPlugin + ".FiscalState"}" + " " + exception.Message);
            }
        }

        private void FiscalState(string state) {
            this.logger.Info($"[FiscalStateService.FiscalState] Get FiscalState update " + state);

            FiscalState received;
            lock (locker) {
                // If deserialization throws, the field is not assigned, so the previous cached
                // state stays in place.
                received = SerializeHelper.Deserialize<FiscalState>(state);
                this.currentFiscalState = received;
            }

            // Listeners get the value parsed from this notification, even if a concurrent update
            // has already replaced the cached field.
            FiscalStateUpdated?.Invoke(received);
        }

        /// <summary>
        /// Запрашивает текущий фискальный статуса с сервера
        /// </summary>
        public FiscalState GetFiscalState(string terminalName) {
            lock (locker) {
                logger.Info($"Get current fiscal state date for terminal " + terminalName);
                // A cached state whose date is DateTime.MinValue counts as missing and is fetched
                // again. The external call runs inside the lock, so incoming notifications wait
                // for it. terminalName is only logged.
                if (this.currentFiscalState == null || this.currentFiscalState.date == DateTime.MinValue) {
                    this.currentFiscalState = this.externalOperationService.CallExternalOperation<FiscalState>("GetFiscalState", string.Empty, this.moduleId, KVSConst.CloseFiscalSessionPlugin);
                }
                return this.currentFiscalState;
            }
        }


        /// <summary>
        /// Sends "close", then "open" a second later, through the notification handler, so
        /// listeners get two events in that order and the cache ends on "open".
        /// </summary>
        public void FiscalStateUpdateForTests() {
            var closeFiscalState = new FiscalState() {
                date = DateTime.Now,
                type = "close"
            };
            FiscalState(SerializeHelper.Serialize<FiscalState>(closeFiscalState));
            Thread.Sleep(1000);

            var openFiscalState = new FiscalState() {
                date = DateTime.Now,
                type = "open"
            };
            FiscalState(SerializeHelper.Serialize<FiscalState>(openFiscalState));
        }

        public void Dispose() {
            this.subscriptions?.Dispose();
        }
    }
}
