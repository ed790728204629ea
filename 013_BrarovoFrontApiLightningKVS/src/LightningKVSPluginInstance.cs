/*
 * Runs one kitchen display terminal inside the front plugin. WaitForCommand takes text commands
 * whose first word names an IdOperations value and runs them on a blocking task with retries.
 * Bumps from those commands, from ServeAll and from the instance service callback go through
 * Serve, which calls the routing service and keeps a per-order timestamp cache to refuse repeats.
 * LoadingSatusUpdated merges the states of a shared global checker and a per-instance checker,
 * hands them to the instance service and calls Activated until the first activation succeeds.
 * Activated then builds the remote-control client, whose events come back through
 * RemoteOperationEventHandler. The constructor must end with ChangeSettings, because that call
 * creates the cancellation source and the per-instance checker used everywhere else.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using IdOperations = Brarovo.Front.Api.Lightning.Domain.Constants.IdOperations;

namespace Brarovo.Front.Api.LightningKVS {
    /// <summary>
    /// One instance per terminal name (KvsName). It owns the KVSInstanceService it creates and the
    /// remote-control client, and it shares the global checker it receives. Dispose releases all of
    /// them.
    /// </summary>
    public sealed class LightningKVSPluginInstance : Brarovo.Front.Api.LightningKVS.Interfaces.IKvsPluginInstance, Brarovo.Front.Api.LightningKVS.Interfaces.IPluginInstance, System.IDisposable {
        /// <summary>
        /// Deserialized from the settings XML in the constructor and replaced by ChangeSettings
        /// when the new text differs. Serve, AddTerminalInfo, Activated and the DT helpers read its
        /// nested members directly.
        /// </summary>
        private Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces.ISettingsFrontKvs settingsFrontKvs;
        /// <summary>
        /// Built in the constructor with this.Serve as a callback, so bumps it starts also pass
        /// through the duplicate-bump cache. It is pushed onto subscriptions so that Dispose
        /// releases it.
        /// </summary>
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IKVSInstanceService kvsInstanceService;
        /// <summary>
        /// Routing or balancer service used for terminal status lookups, terminal status changes
        /// and the Bump call in Serve.
        /// </summary>
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IBalancerPluginService routePluginService;
        private readonly Brarovo.Communication.Interfaces.ICommunicatorServer communicator;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IKitchenMapper kitchenMapper;
        private readonly Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IExternalDataHelper externalDataHelper;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IOwnerInstance ownerInstance;
        /// <summary>
        /// Set to true when DebugFiscalStateUpdateTime is above zero, and passed to
        /// kvsInstanceService.Activated.
        /// </summary>
        private readonly bool isOnlyLocalFiscalState;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IHistoryHelper historyHelper;
        private readonly Brarovo.Front.Api.Lightning.Domain.Interfaces.IErrorParser errorParser;
        /// <summary>
        /// Supplied from outside and subscribed once in the constructor. Its GlobalState component
        /// gates the start of kvsChecker.
        /// </summary>
        private readonly global::LoadingStatus.Checker.IComponentChecker<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> globalChecker;
        /// <summary>
        /// Rebuilt by every ChangeSettings call: the old checker is unsubscribed, stopped and
        /// disposed before the new one is created.
        /// </summary>
        private global::LoadingStatus.Checker.IComponentChecker<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> kvsChecker;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IFiscalStateService fiscalStateService;
        /// <summary>
        /// Replaced on every ChangeSettings call. Cancelling it aborts a running WaitForCommand
        /// task and ends the polling in GetTerminalLoadingStatusAsync.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellationSource;
        private System.Threading.CancellationToken cancellationToken;
        private readonly Brarovo.Front.Api.Lightning.Domain.Config.Interfaces.ISettingsKvs settingsPlugin;
        private readonly Brarovo.Front.Api.Lightning.Domain.Interfaces.IEventViewerHelper eventViewerHelper;
        private readonly int moduleId;
        private readonly IOperationService operationService;
        /// <summary>
        /// Created only when the DebugChangeTerminal setting and a DTRunner terminal code are
        /// present. The timer is dropped after its first Elapsed callback.
        /// </summary>
        private System.Timers.Timer debugDTRunnerChangeKvsTimer;
        /// <summary>
        /// While false, each checker change retries activation. Once true, LoadingSatusUpdated only
        /// clears terminalLoadingStatuses.
        /// </summary>
        private bool firstOrdersSended;
        private Brarovo.Front.Api.RemoteControl.Client.RemoteClient remoteClient;
        private Brarovo.Front.Api.LightningKVS.Interfaces.IDTRunnerService dTRunnerService;
        /// <summary>
        /// Last status returned by routing for this terminal. AddTerminalInfo sets it,
        /// ChangeSettings resets it to null, and Activated skips the lookup while it is set.
        /// </summary>
        private Brarovo.Front.Api.Lightning.Domain.Entities.ResponseForTerminal terminalStatus;
        /// <summary>
        /// Filled by the GetTerminalLoadingStatus command and cleared on each checker change and on
        /// activation. GetTerminalLoadingStatusAsync returns it when it is non-null.
        /// </summary>
        private System.Collections.Generic.List<Brarovo.Front.Api.LightningKVS.Models.TerminalLoadingStatus> terminalLoadingStatuses;
        private Brarovo.Front.Api.LightningKVS.Services.RemoteOperationsProvider operationsProvider;
        /// <summary>
        /// Makes kvsChecker.StartProcessing run at most once per checker instance; ChangeSettings
        /// resets it.
        /// </summary>
        private bool isKvsCheckerStarted;
        /// <summary>
        /// Guards CreateRemoteControllerClient so the client is built once per settings load;
        /// ChangeSettings resets it.
        /// </summary>
        private bool isRemoteControlInited;
        /// <summary>
        /// Status of the DTRunner terminal named in the DriveThru settings. A DT-mode terminal that
        /// is inactive hands over to it when it is active.
        /// </summary>
        private Brarovo.Front.Api.Lightning.Domain.Entities.ResponseForTerminal terminalInfoForChange;
        private readonly Brarovo.Front.Api.LightningKVS.Interfaces.IStorageService storageService;
        /// <summary>
        /// Passed by ref to IsHaveErrorCheckerStatesWithoutOrders, which may update it. Activated
        /// skips the terminal lookup while it is true.
        /// </summary>
        private bool isErrorRouting;
        private bool isDisposed;
        /// <summary>
        /// Runs one command synchronously: the work is started on a task and the caller blocks on
        /// Wait until it ends. Null or empty messages are ignored, and anything thrown by the task
        /// or by Wait is only logged.
        /// </summary>
        public void WaitForCommand(string message) {
            if (!string.IsNullOrEmpty(message)) {
                try {
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        // The method group binds to the worker thread when the delegate is
                        // created. Cancelling the source therefore calls Abort on the thread
                        // running this command, and the finally block removes the registration.
                        System.Threading.CancellationTokenRegistration cancellationTokenRegistration = cancellationSource.Token.Register(System.Threading.Thread.CurrentThread.Abort);
                        try {
                            var command = message;
                            logger.Info("Get command: " + command);
                            var result = string.Empty;
                            string name = string.Empty;
                            // The name is the text before the first space. For example,
                            // "ServeCurrent 1b2c..." gives the name "ServeCurrent" and
                            // cmdParams[1] "1b2c...". With no space, idxSpace is -1, so the later
                            // Substring(idxSpace + 1, ...) calls return the whole message as the
                            // payload.
                            int idxSpace = command.IndexOf(' ');
                            string[] cmdParams = command.Split(' ');
                            if (idxSpace > 0) {
                                name = command.Substring(0, idxSpace);
                            } else {
                                name = command;
                            }

                            result = string.Empty;
                            bool isExceptionRetry = false;
                            int currentRetryTime = 0;
                            try {
                                // Becomes 0 when the settings or ExceptionSettings are absent. A
                                // value of 0 or less keeps the loop below running until an attempt
                                // finishes without an exception.
                                int? maxRetry = settingsFrontKvs != null ? settingsFrontKvs.ExceptionSettings?.MaxRetryGetDataFromBraratro ?? 0 : 0;
                                int? timeSleepWithException = settingsFrontKvs?.ExceptionSettings?.TimeSleepWithException ?? 10;
                                // Values under 1000 are treated as seconds and values from 1000 up
                                // as milliseconds. The default 10 becomes 10000 ms, while 1500
                                // stays 1500 ms.
                                if (timeSleepWithException < 1000) {
                                    timeSleepWithException *= 1000;
                                }

                                // An unknown name leaves the lambda at once: no reply is sent,
                                // RestoreState is not called and the bump cache is not pruned.
                                if (!Enum.TryParse(name, out IdOperations id)) {
                                    return;
                                }

                                // Ensures the event viewer gets only the first failure of this
                                // command, while SendError still reports every attempt.
                                bool isOnlyLog = false;
                                // Example with maxRetry = 3: attempts 0, 1 and 2 fail,
                                // currentRetryTime reaches 3, and the loop ends with
                                // isExceptionRetry still true.
                                while (maxRetry <= 0 || currentRetryTime < maxRetry) {
                                    try {
                                        switch (id) {
                                            // The payload is an OrdersForParkingInfo XML document.
                                            // Orders that the front cannot find are skipped. The
                                            // "ParkOrder OK" reply is sent even when the payload
                                            // is empty or nothing changes.
                                            case IdOperations.ParkOrder:
                                                {
                                                    var parking = message.Substring(idxSpace + 1, message.Length - (idxSpace + 1));
                                                    if (!string.IsNullOrWhiteSpace(parking)) {
                                                        var parkingResult = Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Lightning.KVS.Domain.Entities.OrdersForParkingInfo>(parking);
                                                        if (parkingResult != null) {
                                                            if (parkingResult.OrderParkingInfo != null && parkingResult.OrderParkingInfo.Any()) {
                                                                // The batch is parked only when no entry carries a
                                                                // ParkingTime. A single timed entry turns the whole
                                                                // command into a plain OK reply.
                                                                if (parkingResult.OrderParkingInfo != null && !parkingResult.OrderParkingInfo.Any(t => t.ParkingTime.HasValue)) {
                                                                    var orders = new List<Data.Kitchen.IKitchenOrder>();
                                                                    foreach (var order in parkingResult.OrderParkingInfo) {
                                                                        var pluginOrder = PluginContext.Operations.TryGetKitchenOrderById(order.Id);
                                                                        if (pluginOrder != null) {
                                                                            orders.Add(pluginOrder);
                                                                        }
                                                                    }

                                                                    foreach (var pluginOrder in orders) {
                                                                        externalDataHelper.AddOrUpdateParkingTime(pluginOrder);
                                                                    }

                                                                    // Every found order gets a parking time, but only
                                                                    // the first one is served. If routing reports it
                                                                    // missing, it is removed from this terminal's list.
                                                                    var orderId = orders.FirstOrDefault()?.Id;
                                                                    if (orderId != null) {
                                                                        try {
                                                                            Serve(orderId.Value);
                                                                        } catch (Brarovo.Front.Api.Exceptions.EntityNotFoundException ex) {
                                                                            this.logger?.Info($"ParkOrderServe: error found order with id \"{orderId.Value}\". Ex = {ex}");
                                                                            this.kvsInstanceService.DeleteOrder(orderId.Value);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    result = name + " OK";
                                                    isExceptionRetry = false;
                                                    ClearError();
                                                    this.communicator.Send(this.ClientId, result);
                                                }
                                                break;
                                            // Marks each listed order with SkipForward. Unknown
                                            // ids are logged and skipped, and the OK reply is sent
                                            // whatever the outcome.
                                            case IdOperations.SkipForward:
                                                {
                                                    var skipForward = message.Substring(idxSpace + 1, message.Length - (idxSpace + 1));
                                                    if (!string.IsNullOrWhiteSpace(skipForward)) {
                                                        var skipResult = Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Lightning.KVS.Domain.Entities.OrdersForSkipingInfo>(skipForward);
                                                        if (skipResult != null) {
                                                            if (skipResult.OrderIds != null && skipResult.OrderIds.Any()) {
                                                                foreach (var skipId in skipResult.OrderIds) {
                                                                    var pluginOrder = PluginContext.Operations.TryGetKitchenOrderById(skipId);
                                                                    if (pluginOrder != null) {
                                                                        var res = externalDataHelper.AddOrUpdateSkipForward(pluginOrder);
                                                                        this.logger.Info($"SkipForward is {res}");
                                                                    } else {
                                                                        this.logger.Error($"Order {skipId} not found for SkipForward");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    result = name + " OK";
                                                    isExceptionRetry = false;
                                                    ClearError();
                                                    this.communicator.Send(this.ClientId, result);
                                                }
                                                break;
                                            case IdOperations.ServeHeld:
                                            // The order id is the second space-separated word. If
                                            // it does not parse as a Guid, nothing is served but
                                            // "<name> OK" is still sent.
                                            case IdOperations.ServeCurrent: {
                                                if (Guid.TryParse(cmdParams[1], out var orderId)) {
                                                    this.logger.Info($"ServeHeld||ServeCurrent: kitchen order id = {orderId}");
                                                    try {
                                                        bool isNeedToServe = true;
                                                        // On a DTRUNNER terminal, an order with a
                                                        // ParkingTime is served. An order without one is
                                                        // served only when its SkipForward flag is null or
                                                        // false. Other roles always serve.
                                                        if (this.kvsInstanceService.GetTerminalRole() == "DTRUNNER") {
                                                            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                                                            if (kitchenOrder != null) {
                                                                var parkingTime = this.externalDataHelper.GetKitchenOrderDateTimeValue(kitchenOrder, "ParkingTime");
                                                                if (parkingTime == null) {
                                                                    bool? skipForward = this.externalDataHelper.GetKitchenOrderBoolValue(kitchenOrder, "SkipForward");
                                                                    isNeedToServe = skipForward == null || skipForward == false;
                                                                }

                                                                this.logger.Info($"ServeHeld||ServeCurrent serving: \"{isNeedToServe}\"");
                                                            }
                                                        }

                                                        if (isNeedToServe) {
                                                            this.Serve(orderId);
                                                        }
                                                    } catch (Brarovo.Front.Api.Exceptions.EntityNotFoundException ex) {
                                                        this.logger.Info($"ServeHeld||ServeCurrent: error found order with id \"{orderId}\". Ex = {ex}");
                                                        kvsInstanceService.DeleteOrder(orderId);
                                                    }
                                                }

                                                result = name + " OK";
                                                isExceptionRetry = false;
                                                ClearError();
                                                this.communicator.Send(this.ClientId, result);
                                            }
                                                break;
                                            // Takes "true" or "false" and calls
                                            // ChangeTerminalStatus only when it differs from the
                                            // current isActive. For example, "ChangeTerminalStatus
                                            // false" on an active terminal switches it and replies
                                            // "ChangeTerminalStatus False OK". An unparsable value
                                            // sends nothing and ends the loop. This case does not
                                            // call ClearError.
                                            case IdOperations.ChangeTerminalStatus: {
                                                if (bool.TryParse(cmdParams[1], out var status)) {
                                                    var statusResult = this.routePluginService.GetTerminalStatus(this.KvsName);
                                                    if (statusResult == null) {
                                                        // This message text matches the check in the catch
                                                        // blocks, so the internal error text is chosen
                                                        // rather than the external one.
                                                        throw new Exception("StatusTerminalNotFound");
                                                    }

                                                    if (statusResult != null && statusResult.error) {
                                                        throw new Exception(statusResult.message ?? "");
                                                    }

                                                    if (statusResult != null && statusResult.isActive != status) {
                                                        var changeStatus = this.routePluginService.ChangeTerminalStatus(this.KvsName, status);
                                                        if (changeStatus != null && changeStatus.error) {
                                                            throw new Exception(changeStatus.message ?? "");
                                                        }

                                                        if (changeStatus != null) {
                                                            // The state reported by the change call replaces the
                                                            // earlier reading, so the reply and AddTerminalInfo
                                                            // use the resulting value.
                                                            statusResult.isActive = changeStatus.isActive;
                                                        }
                                                    }

                                                    AddTerminalInfo(statusResult);
                                                    result = $"{nameof(IdOperations.ChangeTerminalStatus)} {statusResult.isActive} OK";
                                                    this.communicator.Send(this.ClientId, result);
                                                    isExceptionRetry = false;
                                                }
                                            }
                                                break;
                                            // Entries that carry a ParkingTime are unparked.
                                            // Entries without one are parked, except on DTREXPO,
                                            // where the SkipForward flag of the first found order
                                            // decides for the whole batch. Only on DTREXPO is an
                                            // order served afterwards: the first one parked.
                                            case IdOperations.ParkOrderBump:
                                                {
                                                    var parking = message.Substring(idxSpace + 1, message.Length - (idxSpace + 1));
                                                    if (!string.IsNullOrWhiteSpace(parking)) {
                                                        var parkingResult = Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Lightning.KVS.Domain.Entities.OrdersForParkingInfo>(parking);
                                                        if (parkingResult != null) {
                                                            if (parkingResult.OrderParkingInfo != null && parkingResult.OrderParkingInfo.Any()) {
                                                                bool? skipForwardResult = null;
                                                                Guid? orderId = null;
                                                                foreach (var item in parkingResult.OrderParkingInfo) {
                                                                    var iKitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(item.Id);
                                                                    if (iKitchenOrder != null) {
                                                                        if (item.ParkingTime != null) {
                                                                            this.kvsInstanceService.DeleteParkingData(iKitchenOrder);
                                                                        } else if (this.kvsInstanceService.GetTerminalRole() == "DTREXPO") {
                                                                            if (skipForwardResult == null) {
                                                                                skipForwardResult = this.externalDataHelper.GetKitchenOrderBoolValue(iKitchenOrder, "SkipForward") ?? false;
                                                                            }

                                                                            if (skipForwardResult == true) {
                                                                                if (orderId == null) {
                                                                                    orderId = iKitchenOrder.Id;
                                                                                }

                                                                                this.externalDataHelper.AddOrUpdateParkingTime(iKitchenOrder);
                                                                            } else {
                                                                                // This break leaves the foreach, not the switch, so
                                                                                // no later entries are handled once SkipForward is
                                                                                // false on DTREXPO.
                                                                                break;
                                                                            }
                                                                        } else {
                                                                            this.externalDataHelper.AddOrUpdateParkingTime(iKitchenOrder);
                                                                        }
                                                                    }
                                                                }

                                                                if (orderId != null) {
                                                                    try {
                                                                        Serve(orderId.Value);
                                                                    } catch (Brarovo.Front.Api.Exceptions.EntityNotFoundException ex) {
                                                                        this.logger?.Info($"ParkOrder bump: error found order with id \"{orderId.Value}\". Ex = {ex}");
                                                                        this.kvsInstanceService.DeleteOrder(orderId.Value);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    result = name + " OK";
                                                    this.communicator.Send(this.ClientId, result);
                                                    isExceptionRetry = false;
                                                    ClearError();
                                                }
                                                break;
                                            // ChangeZoom, GetHistory and the two paging commands
                                            // cannot fail by content. They reset isExceptionRetry
                                            // so the loop ends after one pass.
                                            case IdOperations.ChangeZoom:
                                                kvsInstanceService.ChangeZoom();
                                                result = name + " OK";
                                                this.communicator.Send(this.ClientId, result);
                                                isExceptionRetry = false;
                                                ClearError();
                                                break;
                                            case IdOperations.GetHistory:
                                                kvsInstanceService.SendHistoryOrders();
                                                isExceptionRetry = false;
                                                result = name + " OK";
                                                this.communicator.Send(this.ClientId, result);
                                                ClearError();
                                                break;
                                            // Paging moves the current history page by +1 or -1
                                            // and sends no reply to the client.
                                            case IdOperations.HistoryPageDown:
                                                kvsInstanceService.ChangeCurrentHistory(1);
                                                isExceptionRetry = false;
                                                ClearError();
                                                break;
                                            case IdOperations.HistoryPageUp:
                                                kvsInstanceService.ChangeCurrentHistory(-1);
                                                isExceptionRetry = false;
                                                ClearError();
                                                break;
                                            // This is the reply to the request sent by
                                            // GetTerminalLoadingStatusAsync, which polls
                                            // terminalLoadingStatuses until this case fills it.
                                            // Nothing is sent back to the client.
                                            case IdOperations.GetTerminalLoadingStatus: {
                                                var param = message.Substring(idxSpace + 1, message.Length - (idxSpace + 1));
                                                if (!string.IsNullOrWhiteSpace(param)) {
                                                    var pluginStatusDto = Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Lightning.Domain.Dto.PluginStatusDto>(param);
                                                    lock (terminalLoadingStatusesLocker) {
                                                        logger.Info("[WaitForCommand] get lock for terminalLoadingStatusesLocker. Trying to add value terminalLoadingStatuses");
                                                        terminalLoadingStatuses = Brarovo.Front.Api.LightningKVS.Models.TerminalLoadingStatusHelper.GetTerminalLoadingStatus(pluginStatusDto);
                                                    }
                                                }
                                            }
                                                break;
                                            // Serves one order per group. For orders A, B and C
                                            // where A.IsMulti(B) is true, the first pass removes A
                                            // and B and serves A, and the second pass serves C.
                                            // The loop ends when the list returned by GetOrders is
                                            // empty.
                                            case IdOperations.ServeAll: {
                                                logger.Info("ServeAll: kitchen orders");
                                                var orders = kvsInstanceService.GetOrders();
                                                if (orders != null) {
                                                    while (orders.Any()) {
                                                        var currOrder = orders.First();
                                                        // ToList copies the matches first, so removing them
                                                        // does not change the sequence being enumerated.
                                                        foreach (var o in orders.Where(o => o.Id == currOrder.Id || currOrder.IsMulti(o)).ToList()) {
                                                            orders.Remove(o);
                                                        }
                                                        logger.Info($"ServeAll: kitchen order id = {currOrder.Id}");
                                                        try {
                                                            Serve(currOrder.Id);
                                                        } catch (Brarovo.Front.Api.Exceptions.EntityNotFoundException ex) {
                                                            logger.Info($"ServeAll: error found order with id \"{currOrder.Id}\". Ex = {ex}");
                                                            kvsInstanceService.DeleteOrder(currOrder.Id);
                                                        }
                                                    }
                                                }

                                                result = name + " OK";
                                                isExceptionRetry = false;
                                                ClearError();
                                                this.communicator.Send(this.ClientId, result);
                                            }
                                                break;
                                        }

                                        // A case that ends with isExceptionRetry false leaves the
                                        // retry loop. After a caught exception the flag is true
                                        // and the switch runs again.
                                        if (!isExceptionRetry) {
                                            break;
                                        }
                                    } catch (Exception ex) {
                                        isExceptionRetry = true;
                                        logger.Error(ex.ToString());
                                        if (string.Equals(ex.Message, "TerminalNotFoundError", StringComparison.CurrentCultureIgnoreCase)
                                            || string.Equals(ex.Message, "StatusTerminalNotFound", StringComparison.CurrentCultureIgnoreCase)) {
                                            // Роутинг не получил информацию о терминале.
                                            result = errorParser.GetInternalErrorText(ex.Message);
                                        } else {
                                            result = errorParser.GetExternalErrorText(ex.Message);
                                        }

                                        if (!isOnlyLog) {
                                            isOnlyLog = true;
                                            eventViewerHelper.WriteError(result + "\r\n" + ex.Message);
                                        }

                                        SendError(result, currentRetryTime);
                                        // The delay blocks the worker thread. With the default of
                                        // 10 it sleeps 10000 ms, and cancellation during the sleep
                                        // reaches the thread through the registered Abort.
                                        System.Threading.Tasks.Task.Delay(timeSleepWithException.GetValueOrDefault(10000)).Wait();
                                        currentRetryTime++;
                                    }
                                }
                            } catch (Brarovo.Front.Api.Exceptions.EntityAlreadyInUseException ex) {
                                result = name + string.Format(" Error {0}", 4);
                                logger.Error(ex.ToString());
                            } catch (Exception ex) {
                                if (string.Equals(ex.Message, "TerminalNotFoundError", StringComparison.CurrentCultureIgnoreCase)
                                    || string.Equals(ex.Message, "StatusTerminalNotFound", StringComparison.CurrentCultureIgnoreCase)) {
                                    result = errorParser.GetInternalErrorText(ex.Message);
                                } else {
                                    result = errorParser.GetExternalErrorText(ex.Message);
                                }

                                eventViewerHelper.WriteError(result + "\r\n" + ex.Message);
                                logger.Error(ex.ToString());
                            }

                            // After success, RestoreState resends the orders if the terminal was
                            // showing an error. After the retries run out, the final retry text is
                            // written to the event viewer and sent to the client.
                            if (!isExceptionRetry) {
                                RestoreState();
                            } else {
                                string errorText = errorParser.GetRetryText(0, 0, true);
                                this.eventViewerHelper.WriteError(errorText);
                                SendError(errorText, currentRetryTime);
                                this.logger.Error($"{nameof(LightningKVSPluginInstance)}:{nameof(WaitForCommand)} Failed to get data from braratro. {errorText} " + System.Environment.NewLine + " End retry.");
                            }

                            // Prunes the bump cache after every handled command. Entries whose age
                            // exceeds ManualResetTimeoutInSeconds (15 when unset) are removed. For
                            // example, an entry 20 s old with a 15 s timeout is dropped.
                            // ConcurrentDictionary allows removal while its keys are enumerated.
                            int? timeOut = this.settingsFrontKvs?.FrontSettings?.ManualResetTimeoutInSeconds;
                            double currentTimeOut = timeOut ?? 15;
                            foreach (var orderId in this.sendedToBumpOrders?.Keys) {
                                if (sendedToBumpOrders.ContainsKey(orderId)) {
                                    if (Math.Abs((sendedToBumpOrders[orderId] - DateTime.Now).TotalSeconds) > currentTimeOut) {
                                        var removeValue = DateTime.MinValue;
                                        sendedToBumpOrders.TryRemove(orderId, out removeValue);
                                        logger.Info($"For order {orderId} delete cash data, too old value = {removeValue:O}.");
                                    }
                                }
                            }

                            logger.Info($"Result: {result}");
                        } finally {
                            cancellationTokenRegistration.Dispose();
                        }
                    }, this.cancellationToken).Wait();
                } catch (Exception ex) {
                    logger.Error(ex.ToString());
                }
            }
        }

        public string GetClientId() => ClientId;

        /// <summary>
        /// Called after a successful command. It only acts when the instance service reports an
        /// error: it clears the error and resends the orders.
        /// </summary>
        private void RestoreState() {
            if (kvsInstanceService.HasError()) {
                ClearError();
                kvsInstanceService.SendOrders();
            }
        }

        /// <summary>
        /// Disposed in reverse order of pushing by Dispose. It currently holds the
        /// KVSInstanceService created in the constructor.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Maps an order id to the time of its last accepted bump. Serve refuses a new bump within
        /// ManualResetTimeoutInSeconds of that time, and WaitForCommand prunes older entries.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> sendedToBumpOrders = new ConcurrentDictionary<Guid, DateTime>();
        public readonly string KvsName = string.Empty;
        /// <summary>
        /// Starts empty and is set by ChangeSettings. Every reply and remote-operation message is
        /// sent to this client.
        /// </summary>
        public string ClientId = string.Empty;
        /// <summary>
        /// Serializes the activation block of LoadingSatusUpdated, which both checkers and
        /// ChangeSettings can trigger.
        /// </summary>
        private readonly object checkerLocker = new object();
        /// <summary>
        /// Guards writes to terminalLoadingStatuses from WaitForCommand and from
        /// LoadingSatusUpdated.
        /// </summary>
        private readonly object terminalLoadingStatusesLocker = new object();

        /// <summary>
        /// Order matters here. The settings are deserialized before the error parser, HistoryHelper
        /// and KVSInstanceService, which receive them. The global checker is subscribed before
        /// ChangeSettings, and ChangeSettings runs last to create the cancellation source and
        /// kvsChecker and to run the first status update.
        /// </summary>
        public LightningKVSPluginInstance(
            string name,
            string clientId,
            string settingsKvs,
            Lightning.Domain.Config.Interfaces.ISettingsKvs settingsPlugin,
            IBalancerPluginService routePluginService,
            Communication.Interfaces.ICommunicatorServer communicator,
            ILog logger,
            IOperationService operationService,
            IExternalDataHelper externalDataHelper,
            IKitchenMapper kitchenMapper,
            IStorageService storageService,
            IFiscalStateService fiscalStateService,
            IOwnerInstance ownerInstance, 
            global::LoadingStatus.Checker.IComponentChecker<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> globalChecker,
            IEventViewerHelper eventViewerHelper, int moduleId) {
            this.moduleId = moduleId;
            this.globalChecker = globalChecker;
            this.logger = logger;
            this.externalDataHelper = externalDataHelper;
            this.KvsName = name;
            this.routePluginService = routePluginService;
                logger.Info("My constructor");
                logger.Info("KVS = " + KvsName);
                this.settingsPlugin = settingsPlugin;
                this.communicator = communicator;
                this.kitchenMapper = kitchenMapper;
                settingsFrontKvs = Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Lightning.KVS.Domain.Config.SettingsFrontKvs>(settingsKvs);
                this.eventViewerHelper = eventViewerHelper;
                this.fiscalStateService = fiscalStateService;
                this.operationService = operationService;
                this.storageService = storageService;
                this.errorParser = new Lightning.Domain.Helpers.ErrorParser(this.settingsFrontKvs?.ExceptionSettings);
                this.historyHelper = new Brarovo.Front.Api.LightningKVS.Helpers.HistoryHelper(this.settingsPlugin, this.logger, this.operationService, this.routePluginService, this.externalDataHelper, kitchenMapper, this.settingsFrontKvs, this.storageService);
                // this.Serve is passed in so that bumps started by the instance service use the
                // same duplicate check and storage updates as bumps from commands.
                this.kvsInstanceService = new Services.KVSInstanceService(KvsName, clientId, this.communicator, this.settingsFrontKvs, this.settingsPlugin, this.logger, this.operationService, kitchenMapper, this.externalDataHelper, this.historyHelper, this.storageService, this.fiscalStateService, this.errorParser, this.eventViewerHelper, this.Serve);
                this.ownerInstance = ownerInstance;
                subscriptions.Push((IDisposable)this.kvsInstanceService);
                this.globalChecker.Changed += this.LoadingSatusUpdated;

                // Any positive DebugFiscalStateUpdateTime puts activation into local fiscal state
                // mode.
                if (settingsPlugin.DebugFiscalStateUpdateTime > 0) {
                    isOnlyLocalFiscalState = true;
                }

                ChangeSettings(settingsKvs, clientId);
        }

        /// <summary>
        /// Passes the fiscal state straight to the instance service.
        /// </summary>
        public void FiscalStateUpdated(Lightning.KVS.Domain.Entities.FiscalState state)  => kvsInstanceService.FiscalStateUpdated(state);

        /// <summary>
        /// Handles Changed from both checkers and is also called directly by ChangeSettings. Until
        /// firstOrdersSended is true, it starts kvsChecker once the global state is Loaded or
        /// Warning, merges both checkers' states, sends them as a plugin status and tries
        /// Activated. It then clears terminalLoadingStatuses so the next request fetches fresh
        /// data.
        /// </summary>
        private void LoadingSatusUpdated(global::LoadingStatus.Checker.IComponentChecker<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> sender)
        {
            lock (checkerLocker)
            {
                if (!firstOrdersSended)
                {
                    var componentStates = new List<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState>();
                    componentStates.AddRange(globalChecker.ComponentStates);
                    var globalCheckerState = Brarovo.LoadingStatus.Common.Helpers.CheckerHelper.GetComponentDefinitionById(globalChecker, Brarovo.LoadingStatus.Common.Enums.ComponentDefinitionStateId.GlobalState)?.State;
                    if (globalCheckerState != null && (globalCheckerState.Status == global::LoadingStatus.Helpers.Enums.Status.Loaded || globalCheckerState.Status == global::LoadingStatus.Helpers.Enums.Status.Warning))
                    {
                        if (!isKvsCheckerStarted)
                        {
                            isKvsCheckerStarted = true;
                            kvsChecker.StartProcessing();
                        }
                    }

                    var isErrorRoutingWas = isErrorRouting;
                    // The helper may change isErrorRouting through the ref argument. Comparing
                    // with the saved value detects the move from a routing error to no error.
                    var isHasErrorKvsStatuses = Brarovo.LoadingStatus.Common.MiniOrb.Helpers.ComponentDefinitionStateHelper.IsHaveErrorCheckerStatesWithoutOrders(kvsChecker, globalCheckerState, ref isErrorRouting);
                    if (isErrorRoutingWas && !isErrorRouting)
                    {
                        var connectionOrderStatus =
                            Brarovo.LoadingStatus.Common.Helpers.CheckerHelper.GetComponentDefinitionById(
                                kvsChecker,
                                Brarovo.LoadingStatus.Common.Enums.ComponentDefinitionStateId.ConnectionOrders);
                        // When routing recovers while ConnectionOrders is still in Warning, that
                        // component is put back to Waiting with no messages.
                        if (connectionOrderStatus?.State?.Status == global::LoadingStatus.Helpers.Enums.Status.Warning)
                        {
                            var state = Brarovo.LoadingStatus.Common.Helpers.CheckerHelper.GetComponentDefinitionById(
                                        kvsChecker,
                                        Brarovo.LoadingStatus.Common.Enums.ComponentDefinitionStateId.ConnectionOrders);
                            if (state != null)
                            {
                                Brarovo.LoadingStatus.Common.Helpers.ComponentDefinitionHelper.Waiting(state, Array.Empty<string>());
                            }
                        }
                    }

                    if (kvsChecker != null)
                    {
                        componentStates.AddRange(kvsChecker.ComponentStates);
                    }

                    // The client gets the merged states from both checkers before activation is
                    // attempted, so loading progress is shown even if activation fails.
                    kvsInstanceService.SendPluginStatus(Brarovo.LoadingStatus.Common.MiniOrb.Helpers.ComponentDefinitionStateHelper.FillPluginStatusDto(componentStates.ToArray()));
                    try
                    {
                        Activated(componentStates, isHasErrorKvsStatuses);
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex.Message);
                        logger?.Error(ex.StackTrace);
                        // Resetting the flag lets the next checker change retry activation. The
                        // remote-control client is still built, from the last known
                        // terminalStatus, and the final clearing of terminalLoadingStatuses is
                        // skipped.
                        firstOrdersSended = false;
                        CreateRemoteControllerClient(terminalStatus);
                        return;
                    }
                }
            }

            lock (terminalLoadingStatusesLocker) {
                logger.Info("[LoadingSatusUpdated] get lock for terminalLoadingStatusesLocker. Trying to clear terminalLoadingStatuses");
                if (terminalLoadingStatuses != null) {
                    terminalLoadingStatuses = null;
                }
            }
        }

        /// <summary>
        /// Only logs and marks the instance disposed, because managed members are released only on
        /// the disposing path.
        /// </summary>
        ~LightningKVSPluginInstance() =>
            Dispose(false);

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return after the log line. The disposing path cancels any running
        /// command, disposes subscriptions one by one while logging failures so the rest still run,
        /// detaches and disposes both checkers when they implement IDisposable, and removes the
        /// remote client.
        /// </summary>
        private void Dispose(bool disposing) {
            logger?.Info("LightingKVSPluginInstance dispose");
            if (isDisposed) {
                return;
            }

            if (disposing) {
                AbortProcessing();
                cancellationSource?.Dispose();
                while (subscriptions.Any()) {
                    var sub = subscriptions.Pop();
                    try {
                        sub.Dispose();
                    } catch (Exception ex) {
                        logger?.Error(ex.Message);
                    }
                }

                if (globalChecker != null) {
                    globalChecker.Changed -= LoadingSatusUpdated;
                }

                (globalChecker as IDisposable)?.Dispose();
                if (kvsChecker != null) {
                    kvsChecker.Changed -= LoadingSatusUpdated;
                }

                (kvsChecker as IDisposable)?.Dispose();
                ClearRemoteControllerClient();
            }

            isDisposed = true;
        }

        /// <summary>
        /// Cancels any running command and creates a new token source first, so the old task's
        /// Abort registration belongs to the disposed source. It then applies the settings and
        /// client, replaces kvsChecker, resets the activation flags and runs LoadingSatusUpdated at
        /// once so the new checker drives a fresh activation.
        /// </summary>
        public void ChangeSettings(string settings, string client) {
            AbortProcessing();
            cancellationSource?.Dispose();
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
            // The as-cast yields null when the field is null or another ISettingsFrontKvs type. In
            // that case currSettings is null and the full reload path below is taken.
            var currentSettingsFrontKvs = settingsFrontKvs as Lightning.KVS.Domain.Config.SettingsFrontKvs;
            var currSettings = currentSettingsFrontKvs != null
                ? Lightning.Domain.Helpers.XmlSerializerHelper.Serialize<Lightning.KVS.Domain.Config.SettingsFrontKvs>(currentSettingsFrontKvs)
                : null;
            // The client id comparison ignores case, so a change in letter case alone keeps the
            // old ClientId.
            if (!string.Equals(client, ClientId, StringComparison.CurrentCultureIgnoreCase)) {
                this.ClientId = client;
            }
            
            // When the serialized current settings equal the new text, ignoring case, only the
            // client id and zoom are reapplied. Otherwise the settings are deserialized again and
            // handed to the history helper, the instance service and the error parser.
            if (currSettings != null && string.Equals(currSettings, settings, StringComparison.CurrentCultureIgnoreCase)) {
                kvsInstanceService.ChangeClientId(client);
                kvsInstanceService.SetZoomFromSettings();
            } else {
                settingsFrontKvs = 
                    Brarovo.Front.Api.Lightning.Domain.Helpers.XmlSerializerHelper.Deserialize<Brarovo.Front.Api.Lightning.KVS.Domain.Config.SettingsFrontKvs>(settings);
                historyHelper.ChangeSettingsKvs(settingsFrontKvs);
                kvsInstanceService.ChangeSettingsKvs(settingsFrontKvs, client);
                errorParser?.ChangeExceptionSettings(this.settingsFrontKvs?.ExceptionSettings);
            }

            // The old checker is detached before it is stopped and disposed, so its late events no
            // longer reach LoadingSatusUpdated.
            if (this.kvsChecker != null) {
                this.kvsChecker.Changed -= LoadingSatusUpdated;
                this.kvsChecker.AbortProcessing();
                ((IDisposable)this.kvsChecker).Dispose();
            }

            // Clearing these flags makes the next activation start the new checker and rebuild the
            // remote-control client.
            this.isRemoteControlInited = false;
            this.isKvsCheckerStarted = false;
            this.kvsChecker = LoadingStatus.LoadingStatusConfiguration.BuildInstanceChecker(this.KvsName, this.routePluginService, this.fiscalStateService, this.settingsPlugin, this.logger, this.eventViewerHelper, this.errorParser);
            kvsInstanceService.ChangeInstanceChecker(this.kvsChecker);
            firstOrdersSended = false;
            // With terminalStatus cleared, Activated queries routing again for this terminal.
            this.terminalStatus = null;
            this.kvsChecker.Changed += LoadingSatusUpdated;
            LoadingSatusUpdated(this.kvsChecker);
        }

        /// <summary>
        /// Cancels the current source. This aborts a running WaitForCommand task through its
        /// registration and ends the polling in GetTerminalLoadingStatusAsync at its next check.
        /// The source is not replaced.
        /// </summary>
        public void AbortProcessing() {
            cancellationSource?.Cancel();
        }

        /// <summary>
        /// Returns at once when every state is Loaded or Warning. Otherwise it may look up the
        /// terminal and hand over to the DTRunner terminal, then stops on errors. It activates the
        /// instance service only when every state except ConnectionOrders is Loaded or Warning.
        /// </summary>
        private void Activated(List<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> states, bool errorExists) {
            if (kvsChecker == null) {
                return;
            }

            if (states.All(s => s.Status == global::LoadingStatus.Helpers.Enums.Status.Loaded || s.Status == global::LoadingStatus.Helpers.Enums.Status.Warning)) {
                return;
            }
            
            Lightning.Domain.Entities.ResponseForTerminal terminalInfo = null;
            // The lookup is skipped while routing is in error or a status is already known, and
            // also when the Routing state holds the enum's default value.
            if (!isErrorRouting && this.terminalStatus == null) {
                var routingStatus = states.FirstOrDefault(s => s.Id == Brarovo.LoadingStatus.Common.Enums.ComponentDefinitionStateId.Routing);
                if (routingStatus == null || routingStatus.Status != default(global::LoadingStatus.Helpers.Enums.Status)) {
                    try {
                        terminalInfo = GetTerminalInfo();
                        // A DT-mode terminal that is inactive while its DTRunner partner is active
                        // asks the client to switch terminals. Afterwards it counts as activated
                        // and the normal activation below is skipped.
                        if (terminalInfo != null && terminalInfo.IsDtMode && !terminalInfo.isActive
                        && this.terminalInfoForChange != null && this.terminalInfoForChange.isActive) {
                            this.SendChangeKvsTerminal();
                            this.firstOrdersSended = true;
                        }
                    } catch (Brarovo.Front.Api.LightningKVS.Models.BalancerTerminalStatusException ex) {
                        this.logger?.Error(ex);
                    } catch (Exception ex) {
                        logger?.Error(ex.Message);
                        logger?.Error(ex.StackTrace);
                        firstOrdersSended = false;
                    }

                    CreateRemoteControllerClient(terminalInfo);
                    if (terminalInfo != null
                        && !terminalInfo.isActive
                        && terminalInfo.IsDtMode
                        && this.terminalInfoForChange != null
                        && this.terminalInfoForChange.isActive) {
                        return;
                    }
                }
            }

            // With checker errors present, only the remote-control client is set up. The instance
            // service is not activated.
            if (errorExists) {
                CreateRemoteControllerClient(terminalInfo);
                return;
            }

            if (!states.Where(s => s.Id != Brarovo.LoadingStatus.Common.Enums.ComponentDefinitionStateId.ConnectionOrders)
                .All(s => s.Status == global::LoadingStatus.Helpers.Enums.Status.Loaded || s.Status == global::LoadingStatus.Helpers.Enums.Status.Warning)) {
                return;
            }

            // The flag guarding CreateRemoteControllerClient stays set after the first call, so
            // the client created above is kept when one already exists.
            this.terminalLoadingStatuses = null;
            CreateRemoteControllerClient(terminalStatus);
            // In DT mode a DTRunnerService is created, and its status events go to
            // OnTerminalStatusChanged.
            if (terminalStatus.IsDtMode) {
                dTRunnerService = new Services.DTRunnerService(logger, KvsName, eventViewerHelper);
                dTRunnerService.OnTerminalStatusChanged += OnTerminalStatusChanged;
            }

            ClearError();
            try {
                kvsInstanceService.Activated(isOnlyLocalFiscalState);
                // A running debug timer is stopped before a new one may be started, so at most one
                // is referenced by the field.
                if (this.debugDTRunnerChangeKvsTimer != null) {
                    this.debugDTRunnerChangeKvsTimer.Stop();
                    this.debugDTRunnerChangeKvsTimer = null;
                }

                if (settingsFrontKvs.FrontSettings.DebugChangeTerminal && settingsFrontKvs.DriveThru != null && settingsFrontKvs.DriveThru.DTRunner != null && !string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode)) {
                    StartDbugDTRunnerChangeKvsTimer();
                }
            } catch (Exception ex) {
                this.logger.Error(ex.ToString());
                // The rethrow reaches the catch in LoadingSatusUpdated, which resets
                // firstOrdersSended and builds the remote client.
                throw;
            }

            // Only reached when kvsInstanceService.Activated did not throw, which ends activation
            // retries until ChangeSettings.
            firstOrdersSended = true;
        }

        /// <summary>
        /// An error response becomes a BalancerTerminalStatusException, which Activated handles
        /// separately. Any other response is recorded through AddTerminalInfo and returned.
        /// </summary>
        private Lightning.Domain.Entities.ResponseForTerminal GetTerminalInfo() {
            var terminalInfo = this.routePluginService.GetTerminalStatus(this.KvsName);
            if (terminalInfo != null && terminalInfo.error) {
                throw new Brarovo.Front.Api.LightningKVS.Models.BalancerTerminalStatusException(terminalInfo.message ?? "");
            }

            this.AddTerminalInfo(terminalInfo);
            return terminalInfo;
        }

        /// <summary>
        /// Stores the response as terminalStatus. In DT mode with a DTRunner terminal code
        /// configured, it also queries that terminal and tells the instance service whether it is
        /// in DTRUNNER mode. When that query fails or returns an error, the instance service is not
        /// updated at all.
        /// </summary>
        private void AddTerminalInfo(Lightning.Domain.Entities.ResponseForTerminal terminalInfo) {
            this.terminalStatus = terminalInfo;
            if (terminalInfo.IsDtMode) {
                if (settingsFrontKvs.DriveThru != null && settingsFrontKvs.DriveThru.DTRunner != null && !string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode)) {
                    this.terminalInfoForChange = this.routePluginService.GetTerminalStatus(this.settingsFrontKvs.DriveThru.DTRunner.TerminalCode);
                    if (this.terminalInfoForChange != null && !this.terminalInfoForChange.error) {
                        this.kvsInstanceService.AddTerminalInfo(this.terminalStatus, string.Equals(this.terminalInfoForChange.terminalMode, "DTRUNNER"));
                    }
                } else {
                    this.kvsInstanceService.AddTerminalInfo(this.terminalStatus, false);
                }
            } else {
                this.kvsInstanceService.AddTerminalInfo(this.terminalStatus, false);
            }
        }

        /// <summary>
        /// Interval is 30000 ms. The callback stops the timer and clears the field after its first
        /// run, so AutoReset has no later effect.
        /// </summary>
        private void StartDbugDTRunnerChangeKvsTimer()
        {
            this.debugDTRunnerChangeKvsTimer = new System.Timers.Timer();
            this.debugDTRunnerChangeKvsTimer.AutoReset = true;
            this.debugDTRunnerChangeKvsTimer.Enabled = true;
            this.debugDTRunnerChangeKvsTimer.Interval = 30000; //in milliseconds set interval as 30 sec  
            this.debugDTRunnerChangeKvsTimer.Start();
            this.debugDTRunnerChangeKvsTimer.Elapsed += DbugDTRunnerChangeKvsTimer_Callback;
        }
        /// <summary>
        /// Sends the same "ChangeKvsTerminal &lt;code&gt;" message as SendChangeKvsTerminal, once
        /// per timer.
        /// </summary>
        private void DbugDTRunnerChangeKvsTimer_Callback(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
            {
                communicator.Send(ClientId, "ChangeKvsTerminal " + settingsFrontKvs.DriveThru.DTRunner.TerminalCode);
            }
            this.debugDTRunnerChangeKvsTimer.Stop();
            this.debugDTRunnerChangeKvsTimer = null;
        }

        /// <summary>
        /// When this terminal is an active DT terminal and the new status is false, the client is
        /// first told to switch to the DTRunner terminal. Then isActive is synced and
        /// AddTerminalInfo refreshes the DTRunner information. For example, active true with an
        /// event of false sends the switch, then stores false.
        /// </summary>
        private void OnTerminalStatusChanged(object sender, bool terminalStatusChanged) {
            if (this.terminalStatus != null
                    && this.terminalStatus.IsDtMode
                    && this.terminalStatus.isActive
                    && !terminalStatusChanged) {
                this.SendChangeKvsTerminal();
            }
            
            if (terminalStatus.isActive != terminalStatusChanged) {
                terminalStatus.isActive = terminalStatusChanged;
                this.AddTerminalInfo(terminalStatus);
            }
        }

        /// <summary>
        /// The message carries the TerminalCode from the DriveThru DTRunner settings.
        /// </summary>
        private void SendChangeKvsTerminal()
        {
            this.communicator.Send(this.ClientId, $"ChangeKvsTerminal {this.settingsFrontKvs.DriveThru.DTRunner.TerminalCode}");
        }

        /// <summary>
        /// Remote operations are parsed like WaitForCommand and unknown names are ignored. History
        /// paging runs locally only when history orders exist. ChangeZoom, ChangeTerminalStatus,
        /// GetHistory and ServeAll run locally and block. Every other command is forwarded to the
        /// client as "RemoteOperation &lt;command&gt;".
        /// </summary>
        private void RemoteOperationEventHandler(object sender, Brarovo.Front.Api.Lightning.Domain.Entities.RemoteOperationEventArgs e) {
            if (e == null) {
                return;
            }

            this.logger.Info($"MessageProcessor:RemoteOperationEventHandler {e.Command}.");
            var command = e.Command;
            logger.Info("Get command: " + command);
            string name = string.Empty;
            int idxSpace = command.IndexOf(' ');
            if (idxSpace > 0) {
                name = command.Substring(0, idxSpace);
            } else {
                name = command;
            }

            try {
                if (!Enum.TryParse(name, out IdOperations id)) {
                    return;
                }

                switch (id) {
                    case IdOperations.HistoryPageUp:
                    case IdOperations.HistoryPageDown:
                        // Without history orders the page command goes to the client instead. For
                        // example, "HistoryPageDown" becomes "RemoteOperation HistoryPageDown".
                        if (kvsInstanceService.IsExistHistoryOrders()) {
                            WaitForCommand(e.Command);
                        } else {
                            this.communicator.Send(this.ClientId, $"RemoteOperation {command}");
                        }

                        break;
                    case IdOperations.ChangeZoom:
                    case IdOperations.ChangeTerminalStatus:
                    case IdOperations.GetHistory:
                        WaitForCommand(e.Command);
                        break;
                    case IdOperations.ServeAll:
                        WaitForCommand(e.Command);
                        break;
                    default:
                        // ServeCurrent, Deactivate and ParkOrderBump are dropped when DriveThru
                        // settings exist with ParkingEnable false. Without DriveThru settings they
                        // are forwarded.
                        if (id == IdOperations.ServeCurrent
                            || id == IdOperations.Deactivate
                            || id == IdOperations.ParkOrderBump) {
                            if (settingsFrontKvs != null
                                    && settingsFrontKvs.DriveThru != null
                                    && !this.settingsFrontKvs.DriveThru.ParkingEnable) {
                                return;
                            }
                        }

                        this.communicator.Send(this.ClientId, $"RemoteOperation {command}");
                        break;
                }
            } catch (Exception ex) {
                this.logger.Error(ex, $"MessageReceivedEventHandler:RemoteOperationEventHandler {ex.Message}");
            }
        }

        /// <summary>
        /// attempt is the zero-based retry index from WaitForCommand, passed on to the instance
        /// service with the error text.
        /// </summary>
        private void SendError(string error, int attempt) {
            kvsInstanceService.SendWithError(error, attempt);
        }

        private void ClearError() => kvsInstanceService.ClearError();

        /// <summary>
        /// Hands the order to the instance service's collection.
        /// </summary>
        public void UpdateOrder(Lightning.KVS.Domain.Dto.KitchenOrder.KvsOrderDto orderDto) {
            this.kvsInstanceService.UpdateOrderCollection(orderDto);
        }

        /// <summary>
        /// With isHideOperation true, Serve uses this to hide a bumped order locally.
        /// </summary>
        public void DeleteIfNeedOrder(Data.Kitchen.IKitchenOrder order, Lightning.Domain.Dto.KitchenOrderData.KitchenOrderDataDto routingDataDto, bool isHideOperation = false) {
            this.kvsInstanceService.DeleteIfNeedOrder(order, routingDataDto, isHideOperation);
        }

        public string GetInstanceName() =>KvsName;

        public void MainTerminalConnected(Lightning.KVS.Domain.Dto.KitchenOrder.MainTerminalDto mainTerminalDto) {
            this.kvsInstanceService.SendMainTerminalDto(mainTerminalDto);
        }

        /// <summary>
        /// Calls the instance service's Deactivated.
        /// </summary>
        public void ClearInstanceService() {
            kvsInstanceService.Deactivated();
        }

        /// <summary>
        /// Bumps one order through routing. Empty ids are ignored. An order bumped within
        /// ManualResetTimeoutInSeconds is refused. An order the front cannot find is removed from
        /// this terminal. The bump info is stored, Bump is called, and the result decides on
        /// removal, the cache update and auto-hide.
        /// </summary>
        private void Serve(Guid orderId) {
            if (orderId == Guid.Empty) {
                this.logger.Info($"[Serve] OrderId was empty");
                return;
            }
            this.logger.Trace($"[{nameof(Serve)}] Start get data from sendedToBumpOrders for orderId {orderId}");
            DateTime currentDate = DateTime.Now;

            if (sendedToBumpOrders.ContainsKey(orderId)) {
                var sendedToBumpOrder = sendedToBumpOrders[orderId];
                var timeToCompare = Math.Abs((sendedToBumpOrder - currentDate).TotalSeconds);
                logger.Info($"BUMPED ORDER ID = {orderId} IS FOUND timeToCompare = {timeToCompare} ManualResetTimeoutInSeconds = {this.settingsFrontKvs.FrontSettings?.ManualResetTimeoutInSeconds}");

                // With a 15 s timeout, a bump at 12:00:00 blocks another at 12:00:10 (10 <= 15)
                // but allows one at 12:00:20. When the timeout is unset, the lifted comparison
                // with null is false, so the bump proceeds.
                if (timeToCompare <= this.settingsFrontKvs.FrontSettings?.ManualResetTimeoutInSeconds) {
                    logger.Info($"Can't bump bumped order from {sendedToBumpOrders[orderId]:O} for current time = {currentDate:O}");
                    logger.StructureLoggingInfo(
                        $"Can't {{Action}} order {{OrderId}}, order was bumped earlier for terminal {{Terminal}}.",
                        IdOperations.BumpCurrent.ToString(),
                        orderId.ToString(),
                        KvsName);
                    return;
                }
                else {
                    logger.Info($"NEED TO SEND NEW BUMP FOR ORDER = {orderId}");
                }
            }

            this.logger.Trace($"[{nameof(Serve)}] End get data from sendedToBumpOrders for orderId {orderId}");
            this.logger.Trace($"[{nameof(Serve)}] Start TryGetKitchenOrderById for orderId {orderId}");
            Data.Kitchen.IKitchenOrder kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(
                orderId);
            // The order is unknown to the front, so the terminal's copy is removed and routing is
            // not called.
            if (kitchenOrder == null)  {
                logger.Error($"Order {orderId} not found. Remove");
                kvsInstanceService.DeleteOrder(orderId);
                return;
            }

            this.logger.Trace($"[{nameof(Serve)}] End TryGetKitchenOrderById for orderId {orderId}");
            this.logger.Trace($"[{nameof(Serve)}] Start externalDataHelper.GetKitchenOrderDataSerialized for orderId {orderId}");
            // Routing data is read from the order's external data under this fixed key and mapped
            // to the DTO stored with the bump info.
            var routingData = externalDataHelper.GetKitchenOrderDataSerialized<Lightning.Domain.Entities.KitchenOrderData>(kitchenOrder, "Brarovo.Front.Api.KDSBalancePlugin.Data");
            this.logger.Trace($"[{nameof(Serve)}] End externalDataHelper.GetKitchenOrderDataSerialized for orderId {orderId}");
            var dto = kitchenMapper.RoutingDataMapToDto(routingData);
            Lightning.Domain.Entities.Response response = null;

            if (kitchenOrder != null) {
                System.Diagnostics.Stopwatch stopwatch = null;
                // The stopwatch exists only when trace logging is on. Otherwise the elapsed values
                // in the trace lines are empty.
                if (this.logger.IsTraceEnabled) {
                    stopwatch = System.Diagnostics.Stopwatch.StartNew();
                }
                logger.StructureLoggingInfo(
                   $"Action status {{ActionStatus}} {{Action}} for order {{OrderId}} for terminal {{Terminal}}",
                   Lightning.Domain.Constants.ActionStatuses.Begin.ToString(),
                   IdOperations.BumpCurrent.ToString(),
                   orderId.ToString(),
                   KvsName);
                // The bump info is inserted or updated before routing is called, so storage
                // reflects the attempt even if Bump fails.
                Lightning.KVS.Domain.Entities.BumpInfoData bumpInfo = storageService.GetBumpInfo(kitchenOrder.Id);
                stopwatch?.Stop();
                this.logger.Trace($"[{nameof(Serve)}] storageService.GetBumpInfo execution for order {kitchenOrder.Id} took {stopwatch?.Elapsed.TotalMilliseconds}");
                if (bumpInfo == null) {
                    storageService.InsertBumpInfo(kitchenOrder, dto);
                } else {
                    storageService.UpdateBumpInfo(kitchenOrder, dto);
                }
                this.logger.Trace($"[{nameof(Serve)}] storageService bump info update execution for order {kitchenOrder.Id} took {stopwatch?.Elapsed.TotalMilliseconds}");

                if (kitchenOrder != null) {
                    response = routePluginService.Bump(kitchenOrder, KvsName, routingData);
                }
            }

            logger.StructureLoggingInfo($"Action status {{ActionStatus}} {{Action}} for order {{OrderId}} for terminal {{Terminal}}. SalesСhannel:{{SalesСhannel}}, BalanserStatus:{{BalanserStatus}}.",
                    Lightning.Domain.Constants.ActionStatuses.Begin.ToString(),
                    IdOperations.BumpCurrent.ToString(),
                    orderId.ToString(),
                    KvsName,
                    Convert.ToString(kitchenOrder?.OriginName),
                    Convert.ToString(routingData?.Status));

            // On a routing error the order is passed to DeleteIfNeedOrder with its routing DTO.
            if (response != null && response.error) {
                logger?.Error("Serve Error " + response.message);
                this.DeleteIfNeedOrder(kitchenOrder, dto, false);
            } 

            if (response != null) {
                // Unless the failure is flagged as a KVS error, the cache keeps the later of the
                // stored time and this attempt's time. An older entry is therefore never moved
                // back.
                if (!response.IsKvsError) {
                    this.logger.Trace($"[{nameof(Serve)}] Start sendedToBumpOrders.AddOrUpdate for orderId {orderId}");
                    sendedToBumpOrders.AddOrUpdate(orderId, currentDate, (Guid guid, DateTime time) =>
                    {
                        if (currentDate > time) {
                            return currentDate;
                        } else {
                            return time;
                        }
                    });
                    this.logger.Trace($"[{nameof(Serve)}] End sendedToBumpOrders.AddOrUpdate for orderId {orderId}");
                }

                // With AutoHideBumpedOrder set and no error, the order is hidden here and the
                // owner is told, together with this terminal's role.
                if (!response.error && settingsFrontKvs.AutoHideBumpedOrder) {
                    this.logger.Info($"[{nameof(Serve)}] Auto hide bumped order {orderId}");
                    this.DeleteIfNeedOrder(kitchenOrder, null, true);
                    ownerInstance.HideRecentBumpedOrder(kitchenOrder, dto, KvsName, this.kvsInstanceService.GetTerminalRole());
                    this.logger.Info($"[{nameof(Serve)}] End auto hide bumped order {orderId}");
                }
            }
        }

        /// <summary>
        /// Removes the order from this terminal's instance service.
        /// </summary>
        public void DeleteOrderById(Guid orderId) {
            this.kvsInstanceService.DeleteOrder(orderId);
        }

        /// <summary>
        /// Returns cached statuses at once. Otherwise it asks the client through a RemoteOperation
        /// and polls every second for the reply that WaitForCommand stores. A timeout under 1000
        /// counts as seconds. For example, 5 becomes 5000 ms, giving six polls over about 6 s
        /// before the error result is returned. Cancellation ends the wait early.
        /// </summary>
        public async Task<string> GetTerminalLoadingStatusAsync(int timeout) {
            if (this.terminalLoadingStatuses != null) {
                return Lightning.Domain.SerializeHelper.Serialize(this.terminalLoadingStatuses);
            } else  if (this.terminalLoadingStatuses == null) {
                this.communicator.Send(ClientId, $"RemoteOperation {IdOperations.GetTerminalLoadingStatus}");
            }
            
            if (timeout < 1000) {
                timeout *= 1000;
            }
            var timeWaiting = 1000;
            var totalWaited = 0;
            while (totalWaited <= timeout) {
                await Task.Delay(timeWaiting);
                totalWaited += timeWaiting;
                if (this.terminalLoadingStatuses != null) {
                    return Lightning.Domain.SerializeHelper.Serialize(this.terminalLoadingStatuses);
                }

                if (cancellationToken.IsCancellationRequested) {
                    break;
                }
            }

            return this.GetTerminalLoadingStatusError();
        }

        /// <summary>
        /// Builds a single error entry whose colour and text come from the StatusValueAttribute on
        /// Status.Error, with fixed message texts, and serializes it like a normal reply.
        /// </summary>
        private string GetTerminalLoadingStatusError() {
            var statusValue = Lightning.Domain.Helpers.Extensions.GetAttributeOfType<global::LoadingStatus.Helpers.Enums.Attributes.StatusValueAttribute>(global::LoadingStatus.Helpers.Enums.Status.Error);
            var pluginStatusDto = new List<Brarovo.Front.Api.LightningKVS.Models.TerminalLoadingStatus> {
                    new Brarovo.Front.Api.LightningKVS.Models.TerminalLoadingStatus
                    {
                        Message = new [] {"Ошибка получения данных"},
                        StepColor = statusValue.Color,
                        StepName = "Статусы загрузки не были получены",
                        StepText = statusValue.Text
                    }
                };
                return Brarovo.Front.Api.Lightning.Domain.SerializeHelper.Serialize(pluginStatusDto);
        }

        /// <summary>
        /// Does nothing once a client exists for the current settings. Otherwise it disposes any
        /// previous client, creates one registered with a RemoteOperationsProvider (terminal name
        /// null when no info is known) and GetTerminalLoadingStatusAsync, and routes its events to
        /// RemoteOperationEventHandler.
        /// </summary>
        private void CreateRemoteControllerClient(Lightning.Domain.Entities.ResponseForTerminal terminalInfo = null) {
            if (this.isRemoteControlInited) {
                return;
            }

            ClearRemoteControllerClient();
            this.remoteClient = new Brarovo.Front.Api.RemoteControl.Client.RemoteClient(Brarovo.Front.Api.RemoteControl.Models.PluginType.KitchenBalance, this.KvsName);
            this.operationsProvider = new Brarovo.Front.Api.LightningKVS.Services.RemoteOperationsProvider(operationService, settingsPlugin, PluginContext.Log, this.KvsName, terminalInfo?.name, this.moduleId, GetTerminalLoadingStatusAsync);
            this.remoteClient.RegisterOperations(operationsProvider);
            operationsProvider.RemoteOperationEvent += RemoteOperationEventHandler;
            this.isRemoteControlInited = true;
        }

        /// <summary>
        /// Disposes and clears the client and detaches the event handler from the provider. The
        /// provider reference itself is kept.
        /// </summary>
        private void ClearRemoteControllerClient() {
            if(this.remoteClient == null && this.operationsProvider == null) {
                return;
            }

            if (this.remoteClient != null) {
                this.remoteClient.Dispose();
                this.remoteClient = null;
            }

            if (this.operationsProvider == null) {
                return;
            }

            operationsProvider.RemoteOperationEvent -= RemoteOperationEventHandler;
        }
    }
}
