/*
 * Drives one kitchen mini display: it turns text button commands into bumps, page changes or
 * loading-status reports, forwards bumps to the routing service, and shows errors and loading
 * state on the terminal. Health flows from the global checker and a per-instance checker into
 * LoadingSatusUpdated, which reports a combined status, starts the routing health check, registers
 * remote-control operations and finally activates order sending through the instance service.
 * UpdateInfo must run before commands are useful: the constructor calls it, and every later call
 * cancels running work, swaps the cancellation token, rebuilds the instance checker and resets the
 * start-up flags. Shared state between command threads, checker events and the routing task is a
 * cache of recent bumps, the last terminal loading status and the routing terminal status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using LoadingStatus.Helpers.Enums.Attributes;
using Brarovo.Communication.Interfaces;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.LoadingStatus;
using Brarovo.Front.Api.LightningKVS.Models;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using Brarovo.Front.Api.RemoteControl;
using Brarovo.Front.Api.RemoteControl.Client;
using Brarovo.Front.Api.RemoteControl.Models;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb;

/// <inheritdoc cref="IMiniOrbPluginInstance" />
public class LightningMiniOrbPluginInstance : IMiniOrbPluginInstance
{
    /// <summary>
    /// Serializes LoadingSatusUpdated, which can be raised by the global checker, by the instance
    /// checker and directly by UpdateInfo, so the start-up flags are read and set by one caller at
    /// a time.
    /// </summary>
    private readonly object checkerLocker = new object();

    private readonly ICommunicatorServer communicator;
    private readonly IMiniOrbExternalDataService externalDataHelper;
    private readonly string instanceName;
    private readonly IMiniOrbKitchenMapperService kitchenMapper;
    private readonly ILog logger;
    private readonly IMiniOrbInstanceService miniOrbInstanceService;
    private readonly IMiniOrbKitchenOrderService miniOrbKitchenOrderService;
    private readonly IBalancerPluginService routePluginService;
    /// <summary>
    /// Kitchen order id mapped to the local time of its last bump; ServeOrder ignores a repeated
    /// bump inside the reset window, and WaitForCommand prunes entries older than that window.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTime> bumpedOrders = new();
    private ISettingsFrontMiniOrb settingsMiniOrb;
    private readonly IErrorParser errorParser;
    private readonly IEventViewerHelper eventViewerHelper;
    private readonly IComponentChecker<IComponentDefinitionState> globalChecker;

    /// <summary>
    /// Per-instance checker, rebuilt by every UpdateInfo call; its events feed LoadingSatusUpdated
    /// the same way as the global checker's.
    /// </summary>
    private IComponentChecker<IComponentDefinitionState> kvsChecker;

    private readonly IFiscalStateService fiscalStateService;

    private CancellationTokenSource cancellationSource;
    private CancellationToken cancellationToken;

    private readonly ISettingsKvs settingsPlugin;

    private RemoteClient remoteClient;
    private readonly IOperationService operationService;
    /// <summary>
    /// Once true, LoadingSatusUpdated stops evaluating checker states; it is set only after a full
    /// successful activation and cleared again by UpdateInfo or a failed activation.
    /// </summary>
    private bool firstOrdersSended = false;
    private readonly IBalancerNotificationService balancerNotificationService;
    private readonly IRemoverOrderInstance ownerInstance;
    /// <summary>
    /// Last loading status reported by the terminal, or null when none is cached; written by the
    /// KMLoadingStatus command, cleared on every checker change, read by
    /// GetTerminalLoadingStatusAsync.
    /// </summary>
    private List<TerminalLoadingStatus> terminalLoadingStatuses;
    private readonly object terminalLoadingStatusesLocker = new object();
    private bool isKvsCheckerStarted;
    private bool isRemoteControlInited;
    /// <summary>
    /// Filled through the out parameter of the checker-state helper in LoadingSatusUpdated; true
    /// while the routing component is in error.
    /// </summary>
    private bool isErrorRouting = false;
    private bool isCheckRoutingStarted = false;
    private Task taskGetRoutingInfo;
    /// <summary>
    /// Routing service answer for this terminal; null until GetTerminalInfo succeeds, and reset by
    /// UpdateInfo so the routing check runs again.
    /// </summary>
    private ResponseForTerminal terminalStatus = null;
    private bool isDisposed;
    private string clientId = string.Empty;

    public LightningMiniOrbPluginInstance(
        string name,
        string clientId,
        string settingsMiniOrb,
        ISettingsKvs settingsPlugin,
        ICommunicatorServer communicator,
        IBalancerPluginService routePluginService,
        ILog logger,
        IOperationService operationService,
        IExternalOperationService externalOperationService,
        IEventViewerHelper eventViewerHelper,
        IFiscalStateService fiscalStateService,
        IComponentChecker<IComponentDefinitionState> globalChecker,
        IBalancerNotificationService balancerNotificationService,
        IRemoverOrderInstance ownerInstance)
    {
        this.globalChecker = globalChecker;
        this.logger = logger;
        this.routePluginService = routePluginService;
        this.settingsPlugin = settingsPlugin;
        this.fiscalStateService = fiscalStateService;
        this.clientId = clientId;
        this.balancerNotificationService = balancerNotificationService;
        this.ownerInstance = ownerInstance;
        this.eventViewerHelper = eventViewerHelper;
        this.instanceName = name;

        this.logger.Info($"ORB = {instanceName}");

        // The settings text is JSON; later code guards against a null result with null-conditional
        // access.
        this.settingsMiniOrb = SerializeHelper.Deserialize<SettingsFrontMiniOrb>(settingsMiniOrb);
        this.communicator = communicator;
        this.operationService = operationService;
        this.errorParser = new ErrorParser(this.settingsMiniOrb?.ExceptionSettings);

        externalDataHelper = new MiniOrbExternalDataService(logger, operationService, this.settingsMiniOrb, balancerNotificationService);

        kitchenMapper = new MiniOrbKitchenMapperService(logger, externalDataHelper);

        miniOrbInstanceService = new MiniOrbInstanceService(
            this.instanceName,
            clientId,
            this.communicator,
            this.settingsMiniOrb,
            logger,
            operationService,
            kitchenMapper,
            externalDataHelper,
            new MiniOrbSortService(logger),
            this.errorParser,
            this.eventViewerHelper);

        // The instance checker is built inside UpdateInfo further down, which passes the new
        // checker to the instance service again.
        miniOrbInstanceService.ChangeInstanceChecker(kvsChecker);
        // Disposed in reverse order of pushing by Dispose.
        subscriptions.Push((IDisposable)miniOrbInstanceService);

        miniOrbKitchenOrderService = new MiniOrbKitchenOrderService(
            this.settingsMiniOrb,
            logger,
            PluginContext.Notifications,
            kitchenMapper,
            miniOrbInstanceService,
            externalDataHelper);

        // Routing-service order changes update the display directly; Dispose removes this handler.
        balancerNotificationService.KitchenOrderChanged += miniOrbKitchenOrderService.Update;

        // isInit skips the settings comparison, since the settings were just deserialized above,
        // but still builds the checker and runs the first status evaluation.
        UpdateInfo(settingsMiniOrb, clientId, true);

        this.globalChecker.Changed += LoadingSatusUpdated;
        miniOrbKitchenOrderService.Activated();
    }

    #region Checker Envents


    /// <summary>Load State - Loading</summary>
    private void LoadingSatusUpdated(IComponentChecker<IComponentDefinitionState> sender)
    {
        lock (checkerLocker)
        {
            if (!firstOrdersSended)
            {
                // The settings component must succeed before the instance checker starts
                // its own checks; the flag keeps StartProcessing to one call per checker.
                var stateServiceKmFindOrderServices = CheckerHelper.GetComponentDefinitionById(this.globalChecker, ComponentDefinitionStateId.Settings)?.State;
                if (stateServiceKmFindOrderServices != null && stateServiceKmFindOrderServices.Status == Status.Success &&
                    !this.isKvsCheckerStarted)
                {
                    this.isKvsCheckerStarted = true;
                    this.kvsChecker.StartProcessing();
                }

                var states = new List<IComponentDefinitionState>();
                states.AddRange(this.globalChecker.ComponentStates);
                // Remembers whether routing was in error before the helper overwrites
                // isErrorRouting through its out parameter.
                var isNeedSendRoutingRestarting = this.isErrorRouting;
                var errorExists = ComponentDefinitionStateHelper.IsHaveErrorCheckerStatesWithoutOrders(this.kvsChecker, stateServiceKmFindOrderServices, out this.isErrorRouting);
                // Routing has just recovered: a routing component left as Skipped is put back to
                // Waiting so it is checked again instead of staying skipped.
                if (isNeedSendRoutingRestarting && !this.isErrorRouting)
                {
                    var routingState = CheckerHelper.GetComponentDefinitionById(this.kvsChecker, ComponentDefinitionStateId.Connecting);
                    if (routingState?.State?.Status == Status.Skipped)
                    {
                        var routingStateCheckerDefinition = CheckerHelper.GetComponentDefinitionById(this.kvsChecker, ComponentDefinitionStateId.Connecting);
                        routingStateCheckerDefinition?.Waiting();
                    }
                }

                if (this.kvsChecker != null)
                {
                    states.AddRange(this.kvsChecker.ComponentStates);
                }

                // The terminal receives both global and instance states merged into one status
                // message on every evaluation.
                this.miniOrbInstanceService.SendPluginStatus(ComponentDefinitionStateHelper.FillPluginStatusDto(states.ToArray()));

                try
                {
                    this.Activated(states, errorExists);
                }
                catch (Exception e)
                {
                    this.logger?.Error(e.Message);
                    this.logger?.Error(e.StackTrace);
                    // A failed activation leaves the gate open so the next checker change retries,
                    // and the remote-control client is still registered so the terminal can be
                    // reached; the early return also skips the cache clearing below.
                    this.firstOrdersSended = false;
                    this.CreateRemoteControllerClient();
                    return;
                }
            }
        }

        // Очищаем информацию о последней переданной статуской инфе, именно при изменении статуса, но без акцепта от терминала
        lock (terminalLoadingStatusesLocker)
        {
            logger.Info($"[LoadingSatusUpdated] get lock for terminalLoadingStatusesLocker. Trying to clear terminalLoadingStatuses");
            if (terminalLoadingStatuses != null)
            {
                terminalLoadingStatuses = null;
            }
        }
    }
    #endregion

    #region IMiniOrbPluginInstance Members

    /// <inheritdoc />
    public void WaitForCommand(string message)
    {
        // Null or empty commands are dropped without logging.
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        try
        {
            // The command runs on a task with the current cancellation token but the caller blocks
            // on Wait; if the token is already cancelled, Wait throws and the outer catch only
            // logs it.
            Task.Factory.StartNew(() =>
            {
                logger.Info($"[MiniOrbInstanceService.WaitForCommand] Received command: {message}");

                // The command format is the operation name, a space, then an argument, e.g.
                // "KMBump <guid>" gives operation "KMBump" and parts[1] the guid; with no space
                // the whole message is the operation.
                var index = message.IndexOf(' ');

                var parts = message.Split(' ');
                var operation = index > 0 ? message.Substring(0, index) : message;

                var result = string.Empty;
                var attempt = 0;
                var error = false;

                // Retry count and pause in seconds come from the exception settings; the pause
                // falls back to 10 seconds when not set.
                var attempts = settingsMiniOrb != null ? settingsMiniOrb.ExceptionSettings?.MaxRetryGetDataFromBraratro : 0;
                var timeSleepWithException = settingsMiniOrb != null ? settingsMiniOrb.ExceptionSettings?.TimeSleepWithException : 10;

                try
                {
                    // Text that is not an IdOperations name ends the task at once without a result
                    // and without restoring state or pruning the bump cache.
                    if (!Enum.TryParse(operation, out IdOperations operationEnum))
                    {
                        return;
                    }

                    // With a positive attempts value the loop runs at most that many times; with
                    // zero, a negative value or none only a successful pass ends it.
                    while ((attempts ?? 0) <= 0 || attempt < attempts)
                    {
                        var eventWasWritten = false;
                        try
                        {
                            switch (operationEnum)
                            {
                                case IdOperations.KMBump:
                                    result = ServeOrder(parts, operation);
                                    error = false;
                                    ClearError();
                                    break;
                                case IdOperations.KMLoadingStatus:
                                    // Everything after the first space is a JSON PluginStatusDto
                                    // sent back by the terminal in reply to the request in
                                    // GetTerminalLoadingStatusAsync.
                                    var terminalPluginStatusString = message.Substring(index + 1, message.Length - (index + 1));
                                    if (!string.IsNullOrWhiteSpace(terminalPluginStatusString))
                                    {
                                        var pluginStatus = SerializeHelper.Deserialize<PluginStatusDto>(terminalPluginStatusString);
                                        lock (terminalLoadingStatusesLocker)
                                        {
                                            logger.Info($"[WaitForCommand] get lock for terminalLoadingStatusesLocker. Trying to write terminalLoadingStatuses");
                                            terminalLoadingStatuses = TerminalLoadingStatusHelper.GetTerminalLoadingStatus(pluginStatus);
                                        }
                                    }

                                    error = false;
                                    break;

                                case IdOperations.KMShift_Up:
                                    // Page up moves one page back, page down one page forward.
                                    miniOrbInstanceService.ChangePage(-1);
                                    error = false;
                                    break;

                                case IdOperations.KMShift_Down:
                                    miniOrbInstanceService.ChangePage(1);
                                    error = false;
                                    break;

                                default:
                                    logger.Warn($"[MiniOrbInstanceService.WaitForCommand] Unknown command: {operation}");
                                    break;
                            }

                            // Any command that does not throw ends the retry loop after one pass.
                            if (!error)
                            {
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            error = true;
                            logger.Error($"[MiniOrbInstanceService.WaitForCommand] Exception during command execution: {e.Message}");

                            // The two terminal-not-found messages get internal error text; every
                            // other message is mapped as an external error.
                            if (string.Equals(e.Message, "TerminalNotFoundError", StringComparison.CurrentCultureIgnoreCase) ||  string.Equals(e.Message, "StatusTerminalNotFound", StringComparison.CurrentCultureIgnoreCase))
                            {
                                result = errorParser.GetInternalErrorText(e.Message);
                            }
                            else
                            {
                                result = errorParser.GetExternalErrorText(e.Message);
                            }

                            // The terminal shows the error together with the current attempt
                            // number.
                            SendError(result, attempt);

                            // The flag is declared inside the loop, so the event log gets one
                            // entry for each failed attempt.
                            if (!eventWasWritten)
                            {
                                eventWasWritten = true;
                                eventViewerHelper.WriteError(result + "\r\n" + e.Message);
                            }

                            Task.Delay(TimeSpan.FromSeconds(timeSleepWithException ?? 10)).Wait();
                            attempt++;
                        }
                    }
                }
                catch (EntityAlreadyInUseException e)
                {
                    // Marks the result with the operation name and a fixed error code.
                    result = operation + string.Format(" Error {0}", 4);
                    logger.Error($"[MiniOrbInstanceService.WaitForCommand] EntityAlreadyInUseException: {e.Message}");
                }
                catch (Exception e)
                {
                    if (string.Equals(e.Message, "TerminalNotFoundError", StringComparison.CurrentCultureIgnoreCase) || string.Equals(e.Message, "StatusTerminalNotFound", StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = errorParser.GetInternalErrorText(e.Message);
                    }
                    else
                    {
                        result = errorParser.GetExternalErrorText(e.Message);
                    }

                    eventViewerHelper.WriteError(result + "\r\n" + e.Message);
                }

                // On success RestoreState clears a previously shown error and resends orders;
                // after all retries failed the terminal gets the final retry text instead, with
                // attempt count 5 when no retry count is configured.
                if (!error)
                {
                    logger.Info($"[MiniOrbInstanceService.WaitForCommand] Command executed successfully. Restoring state.");
                    RestoreState();
                }
                else
                {
                    var failedText = errorParser.GetRetryText(0, 0, true);

                    SendError(failedText, attempts ?? 5);
                    logger.Error($"[MiniOrbInstanceService.WaitForCommand] Failed to get data from braratro. {failedText} {Environment.NewLine} End retry.");
                }

                //Чистим кеш от просроченных заказов
                var automaticResetSeconds = this.settingsMiniOrb?.FrontOrbSettings?.ManualResetTimeoutInSeconds ?? 15;
                // Age is measured on seconds since midnight with the same reset window as
                // ServeOrder: bumped at 12:00:00, checked at 12:00:20, 20 > 15 so the entry is
                // removed.
                var resetKeys = bumpedOrders?.Keys ?? new List<Guid>();
                foreach (var key in resetKeys)
                {
                    if (bumpedOrders != null && bumpedOrders.ContainsKey(key))
                    {
                        if (Math.Abs((DateTime.Now - bumpedOrders[key]).TotalSeconds) > automaticResetSeconds)
                        {
                            var time = new DateTime();
                            bumpedOrders.TryRemove(key, out time);
                            logger.Info($"[MiniOrbInstanceService.WaitForCommand] Removed cached data for order {key}, too old value = {time:O}.");
                        }
                    }
                }

                logger.Info($"[MiniOrbInstanceService.WaitForCommand] Result: {result}");
            }, cancellationToken).Wait();
        }
        catch (Exception e)
        {
            logger.Error(e.ToString());
        }
    }

    /// <inheritdoc />
    public string GetClientId()
    {
        return clientId;
    }

    #endregion

    #region IDisposable Members

    private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

    /// <summary>
    /// The finalizer path only marks the instance disposed; managed cleanup happens in
    /// Dispose(true).
    /// </summary>
    ~LightningMiniOrbPluginInstance()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        logger?.Info($"LightningMiniOrbPluginInstance dispose");
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Cancels command tasks and the routing loop before anything they use is disposed.
            AbortProcessing();
            cancellationSource?.Dispose();

            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (Exception e)
                {
                    logger?.Error(e.Message);
                }
            }

            // Handlers are detached before the checkers are disposed so a late event cannot reach
            // a disposed instance.
            this.globalChecker.Changed -= LoadingSatusUpdated;
            (this.globalChecker as IDisposable)?.Dispose();

            if (this.kvsChecker != null)
            {
                this.kvsChecker.Changed -= LoadingSatusUpdated;
            }
            (this.kvsChecker as IDisposable)?.Dispose();
            balancerNotificationService.KitchenOrderChanged -= miniOrbKitchenOrderService.Update;

            ClearRemoteControllerClient();
            // Blocks until the routing loop notices the cancellation, which it checks before and
            // after each sleep, so disposal can wait up to one backoff interval.
            taskGetRoutingInfo?.Wait();
            taskGetRoutingInfo?.Dispose();
        }

        isDisposed = true;
    }

    #endregion

    #region Public Methods

    /// <inheritdoc />
    public void UpdateInfo(string settings, string client, bool isInit = false)
    {
        // Cancels work started under the old token; a fresh token source is created for work
        // started from now on.
        AbortProcessing();

        cancellationSource?.Dispose();
        cancellationSource = new CancellationTokenSource();
        cancellationToken = cancellationSource.Token;

        if (!string.Equals(client, clientId, StringComparison.CurrentCultureIgnoreCase))
        {
            // When the debug flag is set and the terminal was active, the old terminal is told it
            // was switched off before the client id changes.
            if (settingsPlugin.PluginSettings.DebugTerminalIsUnaviable)
            {
                if (miniOrbInstanceService?.IsActiveTerminal() ?? false)
                {
                    SendError("Терминал был выключен", 0);
                }
            }

            clientId = client;
        }

        if (!isInit)
        {
            // Settings are compared by their serialized text, ignoring case: an equal text only
            // moves the instance service to the new client, any other text replaces the settings
            // and pushes them to the instance service and error parser.
            var oldsettingsMiniOrb = SerializeHelper.Serialize(settingsMiniOrb as SettingsFrontMiniOrb);

            if (oldsettingsMiniOrb != null && string.Equals(oldsettingsMiniOrb, settings, StringComparison.CurrentCultureIgnoreCase))
            {
                miniOrbInstanceService?.ChangeClientId(client);
            }
            else
            {
                settingsMiniOrb = SerializeHelper.Deserialize<SettingsFrontMiniOrb>(settings);

                miniOrbInstanceService?.ChangeSettingsMiniOrb(settingsMiniOrb, client);

                errorParser?.ChangeExceptionSettings(settingsMiniOrb?.ExceptionSettings);
            }
        }

        // The old checker is detached, stopped and disposed before a new one is built, so only one
        // checker raises events.
        if (this.kvsChecker != null)
        {
            this.kvsChecker.Changed -= LoadingSatusUpdated;
            this.kvsChecker.AbortProcessing();
            ((IDisposable)this.kvsChecker).Dispose();
        }

        this.kvsChecker = LoadingStatusConfiguration.BuildInstanceChecker(this.instanceName, this.fiscalStateService, this.settingsPlugin, logger, eventViewerHelper);

        miniOrbInstanceService?.ChangeInstanceChecker(kvsChecker);

        // Resets every start-up flag so the full sequence runs again: checker start, routing
        // check, remote-control registration and activation.
        this.firstOrdersSended = false;
        this.kvsChecker.Changed += LoadingSatusUpdated;
        isRemoteControlInited = false;
        isKvsCheckerStarted = false;
        isCheckRoutingStarted = false;
        terminalStatus = null;

        // Evaluates the new checker at once instead of waiting for its first Changed event.
        this.LoadingSatusUpdated(this.kvsChecker);
    }

    /// <inheritdoc />
    public void AbortProcessing()
    {
        cancellationSource?.Cancel();
    }

    #endregion

    #region Private methods

    private void RestoreState()
    {
        // Only an instance service that currently shows an error is reset, so repeated successful
        // commands do not resend orders.
        if (!miniOrbInstanceService.HasError())
        {
            return;
        }

        ClearError();
        miniOrbInstanceService?.SendOrders(false);
    }

    private void Activated(List<IComponentDefinitionState> states, bool errorExists)
    {
        if (this.kvsChecker == null)
        {
            return;
        }

        // With errors present the remote-control client is still registered, once, so the terminal
        // stays reachable while broken.
        if (errorExists)
        {
            if (isRemoteControlInited)
            {
                return;
            }

            CreateRemoteControllerClient();
            return;
        }

        // The routing component is left out of this check, so activation below can proceed while
        // routing is still pending.
        var isAllSkippedAndSuccess = states.Where(s => s.Id != ComponentDefinitionStateId.Connecting).All(s => s.Status == Status.Skipped || s.Status == Status.Success);
        var isNotAllError = states
            .All(s => s.Status == Status.Skipped
            || s.Status == Status.Success);

        // When every state, routing included, is already Skipped or Success, nothing more is done
        // here.
        if (isNotAllError)
        {
            return;
        }

        var serviceRouting = CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.WaitingToConnect);

        // The routing check starts only when routing is not in error, no terminal status is known
        // yet and the terminal-status component is still Default; the check runs in the background
        // and later state changes re-enter this method.
        if (!isErrorRouting && terminalStatus == null && serviceRouting != null
            && serviceRouting.State.Status == Status.Default)
        {
            this.GetRoutingInfo(serviceRouting);
            return;
        }

        // Remote control is registered once a terminal status is known, so the provider receives
        // the terminal name.
        if (!isErrorRouting && terminalStatus != null)
        {
            CreateRemoteControllerClient();
        }

        if (!isAllSkippedAndSuccess)
        {
            return;
        }

        ClearError();

        try
        {
            miniOrbInstanceService?.Activated();
        }
        catch (Exception e)
        {
            // LoadingSatusUpdated catches it, reopens the gate and retries on the next change.
            logger.Error(e.ToString());
            throw;
        }

        // Closes the gate in LoadingSatusUpdated; later checker changes only clear the
        // loading-status cache.
        firstOrdersSended = true;
    }

    private string ServeOrder(string[] operationParts, string operation)
    {
        // Every early exit still reports success for the operation, so bad input or a missing
        // order shows no error on the terminal.
        var result = operation + " OK";

        if (operationParts.Length <= 1)
        {
            logger.Info("[KvsMiniOrbUserAction] Insufficient operation parts for bump operation.");
            return result;
        }

        if (!Guid.TryParse(operationParts[1], out var kitchenOrderId))
        {
            logger.Info($"[KvsMiniOrbUserAction] Invalid GUID: {operationParts[1]}");
            return result;
        }

        logger.Info($"[KvsMiniOrbUserAction] Processing bump for kitchen order ID = {kitchenOrderId}");

        var order = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);
        if (order == null)
        {
            logger.Info($"[KvsMiniOrbUserAction] Order not found for ID = {kitchenOrderId}");
            return result;
        }

        var externalData = externalDataHelper.GetAllExternalData(order);
        // Routing data is read from the order's external data under the balancer plugin key; an
        // order with no action for this terminal, or one marked for deletion, is not bumped.
        var routingData = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, externalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
        var needDelete = externalDataHelper.NeedDeleteOrderByIKitchenOrder(order, externalData);
        if (routingData == null || routingData.actions.All(terminalAction => terminalAction.terminalCode != instanceName) || needDelete)
        {
            if (needDelete)
            {
                logger.Info($"[KvsMiniOrbUserAction] Order ID {kitchenOrderId} does not have actions for terminal {instanceName}. Deleting order.");
                // Removes the order from the display and tells the owner to drop its routing data
                // for this order.
                miniOrbInstanceService?.DeleteIfNeedOrder(order, null, false);
                var dataDto = kitchenMapper.RoutingDataMapToDto(routingData);
                ownerInstance?.RemoveKitchenOrderData(kitchenOrderId, dataDto);
                return result;
            }
            return result;

        }
        var currentDate = DateTime.Now;

        var showTime = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, externalData, "MINIORB_DATE_SHOWN");
        // Seconds since the order was shown on this display, or 0 when that time was never stored;
        // saved with a successful bump.
        var diff = showTime.HasValue ? (int)(currentDate - (showTime.Value)).TotalSeconds : 0;

        if (bumpedOrders.ContainsKey(kitchenOrderId))
        {
            // Debounce for double presses: with a 15 second window, a bump at 10:00:00 followed by
            // one at 10:00:10 gives 10 ≤ 15, so the second is logged and ignored.
            if (Math.Abs((currentDate - bumpedOrders[kitchenOrderId]).TotalSeconds) <= settingsMiniOrb.FrontOrbSettings.ManualResetTimeoutInSeconds)
            {
                logger.Info($"[KvsMiniOrbUserAction] Order ID {kitchenOrderId} was recently bumped at {bumpedOrders[kitchenOrderId]}. Current time: {currentDate}.");
                logger.StructureLoggingInfo(
                    "Can't {Action} order {OrderId}, order was bumped earlier for terminal {Terminal}. SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
                    new[] { IdOperations.KMBump.ToString(), kitchenOrderId.ToString(), instanceName, Convert.ToString(order?.OriginName), Convert.ToString(routingData?.Status) });
                return result;
            }
        }

        var dto = kitchenMapper.RoutingDataMapToDto(routingData);
        var response = routePluginService.Bump(order, instanceName, routingData);
        logger.StructureLoggingInfo(
            "Action status {ActionStatus} {Action} for order {OrderId} for terminal {Terminal}. SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
            new[] { ActionStatuses.Success.ToString(), IdOperations.KMBump.ToString(), kitchenOrderId.ToString(), instanceName, Convert.ToString(order?.OriginName), Convert.ToString(routingData?.Status) });

        // A routing error becomes "<operation> Error <message>" and the order may be removed from
        // the display; a successful bump stores the shown-to-bump time.
        if (response != null && response.error)
        {
            result = operation + " Error " + response.message;
            DeleteIfNeedOrder(order, dto);
        }
        else if (response != null && !response.error)
        {
            externalDataHelper.SetMiniOrbBumpData(order, diff);
        }
        // The bump time is cached for any non-null response without the KVS error flag, so a
        // routing error also starts the debounce window; a null response caches nothing.
        if (response != null && !response.IsKvsError)
        {
            bumpedOrders.AddOrUpdate(kitchenOrderId, currentDate, (guid, time) => currentDate);
        }
        return result;
    }

    private void SendError(string error, int attempt)
    {
        this.miniOrbInstanceService.SendWithError(error, attempt);
    }

    private void ClearError()
    {
        this.miniOrbInstanceService.ClearError();
    }

    private void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false)
    {
        miniOrbInstanceService.DeleteIfNeedOrder(order, routingDataDto, isHideOperation);
    }
    #endregion

    public void ClearInstanceService()
    {
        miniOrbInstanceService.Deactivated();
    }

    /// <inheritdoc />
    public void DeleteOrderById(Guid orderId)
    {
        miniOrbInstanceService.DeleteOrder(orderId);
    }

    public async Task<string> GetTerminalLoadingStatusAsync(int timeout)
    {
        // A cached status from the terminal is returned without asking again; the cache is cleared
        // whenever checker states change.
        if (this.terminalLoadingStatuses != null)
        {
            return SerializeHelper.Serialize(terminalLoadingStatuses);
        }

        if (terminalLoadingStatuses == null)
        {
            // Asks the terminal to report its loading status; the reply comes back as a
            // KMLoadingStatus command and fills the cache polled below.
            communicator.Send(this.clientId, $"RemoteOperation {IdOperations.KMLoadingStatus}");
        }

        // Values under 1000 are taken as seconds: 30 becomes 30000 ms, polled every second, giving
        // up to 31 checks because the loop also runs when the total equals the timeout.
        if (timeout < 1000)
        {
            timeout *= 1000;
        }

        var timeWaiting = 1000;
        var totalWaited = 0;
        // UpdateInfo swaps the token field after cancelling it, so the wait keeps its own.
        var waitToken = cancellationToken;

        while (totalWaited <= timeout)
        {
            await Task.Delay(timeWaiting);
            totalWaited += timeWaiting;

            if (terminalLoadingStatuses != null)
            {
                return SerializeHelper.Serialize(terminalLoadingStatuses);
            }

            // A cancelled token from UpdateInfo or Dispose ends the wait early with the error
            // status.
            if (waitToken.IsCancellationRequested)
            {
                break;
            }
        }

        return GetTerminalLoadingStatusError();
    }

    private string GetTerminalLoadingStatusError()
    {
        // Colour and text of the error status come from the attribute on the Error value, so the
        // fallback looks like any other error step.
        var attribute = Status.Error.GetAttributeOfType<StatusValueAttribute>();

        var terminalLoadingStatuses = new List<TerminalLoadingStatus>()
        {
            new()
            {
                Message = new[] { "Ошибка получения данных" },
                StepColor = attribute.Color,
                StepName = "Статусы загрузки не были получены",
                StepText = attribute.Text,
            },
        };

        return SerializeHelper.Serialize(terminalLoadingStatuses);
    }

    private void CreateRemoteControllerClient()
    {
        // Registration happens once per UpdateInfo cycle; the flag is reset there.
        if (isRemoteControlInited)
        {
            return;
        }

        // Any earlier client is disposed first so only one remote client exists for this instance.
        ClearRemoteControllerClient();

        remoteClient = new RemoteClient(PluginType.MiniOrb, instanceName);

        // The provider receives GetTerminalLoadingStatusAsync as a callback, so remote callers get
        // the live terminal status or the error fallback.
        var prov = new MiniOrbRemoteOperationsProvider(operationService,
            this.settingsPlugin,
            PluginContext.Log,
            instanceName,
            this.terminalStatus?.name,
            21051601,
            GetTerminalLoadingStatusAsync);

        remoteClient.RegisterOperations(prov);
        isRemoteControlInited = true;
    }

    private void ClearRemoteControllerClient()
    {
        if (remoteClient == null)
        {
            return;
        }

        remoteClient.Dispose();
        remoteClient = null;
    }

    private ResponseForTerminal GetTerminalInfo()
    {
        // An answer with its error flag set is thrown as an exception; only a non-error or null
        // answer is stored in terminalStatus.
        var routingInfo = this.routePluginService.GetTerminalStatus(this.instanceName);
        if (routingInfo != null && routingInfo.error)
        {
            throw new BalancerTerminalStatusException(routingInfo.message ?? "");
        }

        this.terminalStatus = routingInfo;

        return routingInfo;
    }

    public void GetRoutingInfo(IComponentDefinition<IComponentDefinitionState> cd)
    {
        // Only one routing check runs per UpdateInfo cycle.
        if (this.isCheckRoutingStarted)
        {
            return;
        }

        this.isCheckRoutingStarted = true;
        var timeout = 1000;
        // Timeout in seconds before the component is reported as failed, 60 when unset.
        var checksTimeout = this.settingsPlugin?.PluginSettings?.PluginRoutingHealthChecksTimeout ?? 60;
        var checkTimeMilliseconds = checksTimeout * 1000;
        var startTime = DateTime.Now;

        cd.Waiting();

        var sumTimeouts = 0;
        var eventWasWritten = false;
        var knownErrorWasWritten = false;
        // UpdateInfo replaces the token field after cancelling, so the loop keeps the one it was
        // started with.
        var routingToken = cancellationToken;

        try
        {
            // Polls the routing service with growing pauses: with 60 seconds the sleeps are 1, 2,
            // 4, 8 and 16 seconds, then 29 to reach exactly 60000 ms in total, and every 60
            // seconds after that until success or cancellation.
            taskGetRoutingInfo = Task.Run(() =>
            {
                do
                {
                    if (routingToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Exception gettingSettingOperationException = null;
                    try
                    {
                        this.terminalStatus = this.GetTerminalInfo();
                    }
                    catch (Exception e)
                    {
                        gettingSettingOperationException = e;
                    }

                    // Success ends the loop; an exception or an error answer leaves the component
                    // waiting until the timeout passes.
                    if (this.terminalStatus != null && !this.terminalStatus.error && gettingSettingOperationException == null)
                    {
                        cd.Success();
                        break;
                    }

                    // After the timeout the component is set to Error on every failed pass, but
                    // polling continues, so a later success still turns it to Success.
                    if ((DateTime.Now - startTime).TotalSeconds >= checksTimeout)
                    {
                        var exceptionMessage = gettingSettingOperationException?.Message ?? string.Empty;
                        var lastRoutingErrorMessage = this.terminalStatus?.message ?? string.Empty;
                        exceptionMessage = this.errorParser?.GetExternalErrorText(exceptionMessage) ?? exceptionMessage;
                        lastRoutingErrorMessage = this.errorParser?.GetExternalErrorText(lastRoutingErrorMessage) ?? lastRoutingErrorMessage;
                        // The mapped not-found text is replaced with a fixed message about the
                        // routing plugin.
                        if (exceptionMessage == "TerminalNotFoundError")
                        {
                            exceptionMessage = "Плагин роутинга недоступен.";
                        }

                        // When both texts exist they are joined, routing message first; otherwise
                        // whichever is present is used, each kind written to the event log only
                        // once per check.
                        if (!string.IsNullOrEmpty(exceptionMessage) && !string.IsNullOrEmpty(lastRoutingErrorMessage))
                        {
                            if (!knownErrorWasWritten)
                            {
                                knownErrorWasWritten = true;
                                this.eventViewerHelper?.WriteError(string.Join("\r\n", lastRoutingErrorMessage, exceptionMessage));
                            }

                            this.logger?.Error(string.Join("\r\n", lastRoutingErrorMessage, exceptionMessage));
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(exceptionMessage))
                            {
                                exceptionMessage = lastRoutingErrorMessage;
                                lastRoutingErrorMessage = string.Empty;
                            }

                            if (!eventWasWritten)
                            {
                                eventWasWritten = true;
                                this.eventViewerHelper?.WriteError(exceptionMessage);
                            }

                            this.logger?.Error(exceptionMessage);
                        }

                        var message = string.IsNullOrEmpty(lastRoutingErrorMessage) ? exceptionMessage : string.Join("\r\n", lastRoutingErrorMessage, exceptionMessage);
                        cd.Error(message);
                    }
                    else
                    {
                        cd.Waiting();
                    }

                    if (routingToken.IsCancellationRequested)
                    {
                        return;
                    }

                    Thread.Sleep(timeout);

                    // Once the pause has reached the full check interval it stays there.
                    if (timeout == checkTimeMilliseconds)
                    {
                        continue;
                    }

                    sumTimeouts += timeout;
                    if (sumTimeouts < checkTimeMilliseconds)
                    {
                        timeout *= 2;
                        if (sumTimeouts + timeout > checkTimeMilliseconds)
                        {
                            timeout = checkTimeMilliseconds - sumTimeouts;
                        }

                        continue;
                    }

                    timeout = checkTimeMilliseconds;
                }
                while (true);
            }, routingToken);
        }
        catch (OperationCanceledException)
        {
            logger.Error("[LightningKVSPluginInstance|GetRoutingInfo] Get operation cancelled exception");
        }
    }
}
