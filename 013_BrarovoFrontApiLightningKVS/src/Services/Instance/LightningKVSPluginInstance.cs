/*
 * Runs one kitchen screen's side of the plugin. It accepts text commands from the screen or from
 * remote control, executes them with a bounded retry loop, and replies through the communicator.
 * Served orders are passed to the balancer, with a short-lived cache that blocks repeated bumps.
 * Two component checkers drive start-up. The global checker's route-connection state starts the
 * instance checker, whose states decide when routing info is polled, when remote control is
 * created and when the instance service is activated. UpdateInfo tears down and rebuilds the
 * checker, the cancellation source and the start-up flags, then replays the state evaluation.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.LoadingStatus;
using Brarovo.Front.Api.LightningKVS.Models;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using Brarovo.Front.Api.RemoteControl.Client;
using Brarovo.Front.Api.RemoteControl.Models;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using LoadingStatus.Helpers.Enums.Attributes;
using Timer = System.Timers.Timer;
using CommandFromComputerToKvs = Brarovo.Front.Api.Lightning.Domain.Constants.MessageTypes;

namespace Brarovo.Front.Api.LightningKVS.Services.Instance
{
    /// <summary>
    /// Owns an instance service built in the constructor and a per-instance component checker that
    /// UpdateInfo replaces. Most screen-facing work is delegated to the service; this class keeps
    /// command dispatch, bump deduplication, terminal status and remote-control wiring.
    /// </summary>
    public sealed class LightningKVSPluginInstance : IKvsPluginInstance
    {
        /// <summary>
        /// Disposables released in reverse order of registration by Dispose; the instance service
        /// is pushed here so it is disposed with this object.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Maps a kitchen order id to the local time at which a bump for it was accepted by the
        /// balancer. Serve consults it to ignore repeat bumps within ManualResetTimeoutInSeconds,
        /// and WaitForCommand prunes old entries after each command. A concurrent dictionary is
        /// used because commands and Serve callbacks can run on different threads.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> sendedToBumpOrders = new ConcurrentDictionary<Guid, DateTime>();
        /// <summary>
        /// Screen settings deserialized from the settings string; replaced by UpdateInfo when a
        /// different settings string arrives.
        /// </summary>
        private ISettingsFrontKvs settingsFrontKvs;
        private readonly IKVSInstanceService kvsInstanceService;
        private readonly IBalancerPluginService routePluginService;
        private readonly Brarovo.Communication.Interfaces.ICommunicatorServer communicator;
        private readonly IKitchenMapperService kitchenMapper;
        private readonly ILog logger;
        private readonly IExternalDataService externalDataHelper;
        private readonly IOwnerInstance ownerInstance;
        /// <summary>
        /// Set once in the constructor from DebugFiscalStateUpdateTime and passed to the instance
        /// service on activation.
        /// </summary>
        private readonly bool isOnlyLocalFiscalState;

        private readonly IHistoryService historyHelper;
        private readonly IErrorParser errorParser;
        private readonly IComponentChecker<IComponentDefinitionState> globalChecker;
        /// <summary>
        /// Per-instance checker built by LoadingStatusConfiguration in UpdateInfo; its Changed
        /// event and the global checker's both feed LoadingSatusUpdated.
        /// </summary>
        private IComponentChecker<IComponentDefinitionState> kvsChecker;
        private readonly IFiscalStateService fiscalStateService;

        public readonly string KvsName = string.Empty;
        public string ClientId = string.Empty;
        /// <summary>
        /// Recreated by every UpdateInfo call; AbortProcessing cancels the current source, which
        /// stops command tasks and the routing-info polling loop.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        private CancellationToken cancellationToken;
        private readonly ISettingsKvs settingsPlugin;
        private readonly IEventViewerHelper eventViewerHelper;

        private readonly IOperationService operationService;
        private Timer debugDTRunnerChangeKvsTimer;
        /// <summary>
        /// Gate for start-up evaluation: while false, LoadingSatusUpdated re-runs the activation
        /// logic on each checker change; Activated sets it once activation completes,
        /// GetRoutingInfo sets it when it hands off to the runner terminal, and UpdateInfo resets
        /// it.
        /// </summary>
        private bool firstOrdersSended;
        private RemoteClient remoteClient;
        private IDTRunnerService dTRunnerService;
        /// <summary>
        /// Last terminal status received from the balancer for this screen's name; null until
        /// routing info has been read, which Activated uses to decide whether polling must start.
        /// </summary>
        private ResponseForTerminal terminalStatus;
        /// <summary>
        /// Loading statuses reported back by the screen; written by the LoadingStatus command,
        /// cleared on every checker change, and read by GetTerminalLoadingStatusAsync. Access from
        /// commands and checker events goes through terminalLoadingStatusesLocker.
        /// </summary>
        private List<TerminalLoadingStatus> terminalLoadingStatuses;
        private RemoteOperationsProvider operationsProvider;
        /// <summary>
        /// Ensures kvsChecker.StartProcessing is called only once per checker; reset by UpdateInfo
        /// together with the new checker.
        /// </summary>
        private bool isKvsCheckerStarted;
        /// <summary>
        /// Ensures CreateRemoteControllerClient builds the remote client only once until UpdateInfo
        /// clears this flag.
        /// </summary>
        private bool isRemoteControlInited;
        private readonly object checkerLocker = new object();
        /// <summary>
        /// Status of the drive-thru runner terminal named in DriveThru.DTRunner.TerminalCode, read
        /// by SetTerminalInfoForDtRunner and used to pick the runner flag in AddTerminalInfo.
        /// </summary>
        private ResponseForTerminal terminalInfoForChange;
        private readonly IStorageService storageService;
        /// <summary>
        /// Non-empty after a failed runner-terminal lookup. While it holds a message,
        /// SetTerminalInfoForDtRunner does nothing, so callers clear it first to force a new
        /// lookup. GetRoutingInfo turns it into a Warning state.
        /// </summary>
        private string errorMessageDtRunnerTerminalInfoGetted = string.Empty;
        /// <summary>
        /// Routing-error flag produced by IsHaveErrorCheckerStatesWithoutOrders; a true-to-false
        /// transition moves a Warning Connecting back to Waiting, and while true Activated
        /// will not start routing polling.
        /// </summary>
        private bool isErrorRouting;
        /// <summary>
        /// Prevents a second polling task from being started; only UpdateInfo resets it.
        /// </summary>
        private bool isCheckRoutingStarted;
        private readonly object terminalLoadingStatusesLocker = new object();
        /// <summary>
        /// Background polling task started by GetRoutingInfo; Dispose waits for it after
        /// cancellation.
        /// </summary>
        private Task taskGetRoutingInfo;

        /// <summary>
        /// Initialize kvsPlugin by info from KVS
        /// </summary>
        public LightningKVSPluginInstance(string name, string clientId, string settingsKvs,
            ISettingsKvs settingsPlugin, IBalancerPluginService routePluginService,
            Brarovo.Communication.Interfaces.ICommunicatorServer communicator,
            ILog logger, IOperationService operationService, IExternalDataService externalDataHelper,
            IKitchenMapperService kitchenMapper, IStorageService storageService, IFiscalStateService fiscalStateService,
            IOwnerInstance ownerInstance,
            IComponentChecker<IComponentDefinitionState> globalChecker,
            IEventViewerHelper eventViewerHelper)
        {
            // The constructor stores its dependencies, then builds an error parser, a history
            // service and the instance service from the deserialized screen settings. Serve is
            // handed to the instance service as a callback, so bumps can be triggered from there
            // too.
            this.globalChecker = globalChecker;
            this.logger = logger;
            this.externalDataHelper = externalDataHelper;
            KvsName = name;
            this.routePluginService = routePluginService;
            this.logger.Info("init KVS = " + KvsName);

            this.settingsPlugin = settingsPlugin;
            this.communicator = communicator;
            this.kitchenMapper = kitchenMapper;
            this.eventViewerHelper = eventViewerHelper;
            this.fiscalStateService = fiscalStateService;
            this.operationService = operationService;
            this.storageService = storageService;

            // Deserialized before the helpers below because the parser, history service and
            // instance service all take these settings; a null result reaches them as null.
            settingsFrontKvs = SerializeHelper.Deserialize<SettingsFrontKvs>(settingsKvs);
            errorParser = new ErrorParser(settingsFrontKvs?.ExceptionSettings);
            historyHelper = new HistoryService(settingsPlugin, logger, operationService, routePluginService,
                externalDataHelper, kitchenMapper, settingsFrontKvs, storageService);
            kvsInstanceService = new KVSInstanceService(KvsName, clientId, communicator, settingsFrontKvs, settingsPlugin,
                                           logger, operationService, kitchenMapper,
                                           externalDataHelper, historyHelper, storageService, fiscalStateService, errorParser, eventViewerHelper, Serve);

            this.ownerInstance = ownerInstance;
            // Registering the instance service here means Dispose releases it together with any
            // other pushed disposables.
            this.subscriptions.Push((IDisposable)kvsInstanceService);

            // Subscribed before UpdateInfo so that global checker changes raised during
            // initialisation also reach the start-up logic.
            this.globalChecker.Changed += LoadingSatusUpdated;

            if (settingsPlugin.DebugFiscalStateUpdateTime > 0)
            {
                isOnlyLocalFiscalState = true;
            }

            // Passing isInit true skips the settings comparison, since the settings were just
            // deserialized, but still creates the cancellation source, sets ClientId and builds
            // and evaluates the instance checker.
            UpdateInfo(settingsKvs, clientId, true);
        }

        public void FiscalStateUpdated(FiscalState state)
        {
            kvsInstanceService.FiscalStateUpdated(state);
        }

        /// <summary>
        /// Waits for a response from KVS to a remote command
        /// </summary>
        /// <param name="message">Remote command text</param>
        public void WaitForCommand(string message)
        {
            // Parses a command of the form "Name payload", where Name must match an IdOperations
            // member and everything after the first space is the payload. For example,
            // "ServeCurrent <order id>" serves one order, and ParkOrder carries a JSON body. The
            // work runs on a task that is waited for, so the caller blocks until the command, its
            // retries and the cache pruning are done. If the token is already cancelled, the wait
            // throws and the outer catch only logs it.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                Task.Factory.StartNew(() =>
                {
                    // Thread.Abort is gone from .NET: cancelling interrupts the command's waits.
                    var cancelToken = cancellationSource.Token.Register(Thread.CurrentThread.Interrupt);
                    try
                    {
                        var command = message;
                        logger.Info("Get command: " + command);

                        string result;
                        var commandName = string.Empty;
                        // A command without a space uses the whole text as its name;
                        // payload-reading cases then take Substring(0), so the payload equals the
                        // name itself.
                        var indexFirstSpace = command.IndexOf(' ');
                        var commandArray = command.Split(' ');
                        if (indexFirstSpace > 0)
                        {
                            commandName = command.Substring(0, indexFirstSpace);
                        }
                        else
                        {
                            commandName = command;
                        }

                        result = string.Empty;
                        var isShowError = false;
                        var tryCount = 0;

                        try
                        {
                            // A configured maximum of zero or less, or none, makes the retry loop
                            // below run without limit; a positive value stops it after that many
                            // failed attempts.
                            var serveMaxCount = settingsFrontKvs != null
                                ? settingsFrontKvs.ExceptionSettings?.MaxRetryGetDataFromBraratro
                                : 0;
                            // Values under 1000 are taken as seconds and scaled to milliseconds.
                            // For example, 10 becomes 10000 ms and 1500 stays 1500 ms. A missing
                            // value falls back to 10000 ms at the delay call.
                            var tryingTime = settingsFrontKvs != null
                                ? settingsFrontKvs.ExceptionSettings?.TimeSleepWithException
                                : 10;
                            if (tryingTime < 1000)
                            {
                                tryingTime *= 1000;
                            }

                            // Unknown command names are dropped silently: no reply is sent and the
                            // pruning and result logging at the end of the task are skipped.
                            if (!Enum.TryParse(commandName, out IdOperations idOperation))
                            {
                                return;
                            }

                            // Limits the event viewer entry to the first failure of this command,
                            // while every attempt is still logged and reported to the screen.
                            var isErrorShowInEventViewer = false;

                            // Each pass runs the command once. A pass that leaves isShowError
                            // false exits through the break after the switch, while an exception
                            // sets it true, reports the error, sleeps and tries again.
                            while ((serveMaxCount ?? 0) <= 0 || tryCount < serveMaxCount)
                            {
                                try
                                {
                                    switch (idOperation)
                                    {
                                        // ожидание
                                        case IdOperations.ParkOrder:
                                            // The payload is everything after the first space and
                                            // is expected to be a serialized OrdersForParkingInfo.
                                            var pkCommand = message.Substring(indexFirstSpace + 1, message.Length - (indexFirstSpace + 1));
                                            if (!string.IsNullOrWhiteSpace(pkCommand))
                                            {
                                                var parkingInfo =
                                                    SerializeHelper.Deserialize<OrdersForParkingInfo>(pkCommand);

                                                if (parkingInfo?.OrderParkingInfo != null && parkingInfo.OrderParkingInfo.Any())
                                                {
                                                    // Parking proceeds only when no entry already
                                                    // carries a parking time; if even one entry has
                                                    // ParkingTime set, nothing is parked or served and
                                                    // the command is still acknowledged.
                                                    var dontParkingIds = parkingInfo.OrderParkingInfo.Where(t => t.ParkingTime != null);
                                                    if (dontParkingIds?.Any() != true)
                                                    {
                                                        // Ids that no longer resolve to a kitchen order are
                                                        // dropped here, so later steps work only on orders
                                                        // that still exist.
                                                        List<IKitchenOrder> ordersInfo = new List<IKitchenOrder>();
                                                        foreach (var info in parkingInfo.OrderParkingInfo)
                                                        {
                                                            var order = PluginContext.Operations
                                                                .TryGetKitchenOrderById(info.Id);

                                                            if (order != null)
                                                            {
                                                                ordersInfo.Add(order);
                                                            }
                                                        }

                                                        //Для DTRExpo нужно получить данные по skipForward для всех ордеров и проверить что все равны одновременно true
                                                        bool serve = true;
                                                        // On a DTREXPO terminal every collected order must
                                                        // have SkipForward set to true. For example, with
                                                        // three orders where the second has no SkipForward
                                                        // value, serve becomes false at the second and
                                                        // nothing is parked.
                                                        if (kvsInstanceService.GetTerminalRole() == "DTREXPO")
                                                        {
                                                            foreach (var info in ordersInfo)
                                                            {
                                                                var skipForward = externalDataHelper.GetKitchenOrderBoolValue(info, "SkipForward");
                                                                serve = skipForward != null && (bool)skipForward;
                                                                logger.Info($"ParkOrderServe serving: \"{serve}\"");
                                                                if (!serve) break;
                                                            }
                                                        }

                                                        //Если нужно обрабатывать ордер, то обрабатываем его
                                                        if (serve)
                                                        {
                                                            // Every order gets a parking time, but only the
                                                            // first one is served; Serve forwards that single id
                                                            // to the balancer.
                                                            foreach (var info in ordersInfo)
                                                            {
                                                                externalDataHelper.AddOrUpdateParkingTime(info);
                                                            }

                                                            var firstOrderId = ordersInfo.FirstOrDefault()?.Id;
                                                            if (firstOrderId != null)
                                                            {
                                                                try
                                                                {
                                                                    // A missing order is removed from the screen instead
                                                                    // of failing the command, so the acknowledgement
                                                                    // below is still sent.
                                                                    Serve((Guid)firstOrderId);
                                                                }
                                                                catch (EntityNotFoundException ex)
                                                                {
                                                                    logger?.Info(
                                                                        $"ParkOrderServe: error found order with id \"{firstOrderId}\". Ex = {ex}");
                                                                    kvsInstanceService.DeleteOrder((Guid)firstOrderId);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Successful cases reply "Name OK", clear the screen's
                                            // error state and leave isShowError false so the retry
                                            // loop ends.
                                            result = commandName + " OK";
                                            isShowError = false;
                                            ClearError();
                                            communicator.Send(ClientId, result);

                                            break;
                                        case IdOperations.SkipForwardOrders:
                                            // The payload is a serialized OrdersForSkipingInfo
                                            // listing the order ids to toggle.
                                            var sfCommand = message.Substring(indexFirstSpace + 1, message.Length - (indexFirstSpace + 1));
                                            if (!string.IsNullOrWhiteSpace(sfCommand))
                                            {
                                                var skipForwardInfo =
                                                    SerializeHelper.Deserialize<OrdersForSkipingInfo>(sfCommand);

                                                if (skipForwardInfo?.OrderIds != null && skipForwardInfo.OrderIds.Any())
                                                {
                                                    foreach (var currOrderId in skipForwardInfo.OrderIds)
                                                    {
                                                        var orderForSkipping = PluginContext.Operations
                                                                .TryGetKitchenOrderById(currOrderId);

                                                        if (orderForSkipping != null)
                                                        {
                                                            var skipForward = externalDataHelper.GetKitchenOrderBoolValue(orderForSkipping, "SkipForward");
                                                            // Toggles the flag: an order already marked
                                                            // SkipForward true loses the mark, and any other
                                                            // order gets it added or updated through
                                                            // AddOrUpdateSkipForward.
                                                            if(skipForward != null && (bool)skipForward)
                                                            {
                                                                logger.Info($"Remove skip forward for order {orderForSkipping.Id}");
                                                                externalDataHelper.DeleteKitchenOrderExternalData(orderForSkipping, "SkipForward");
                                                            }
                                                            else
                                                            {
                                                                var skipForwardResult = externalDataHelper.AddOrUpdateSkipForward(orderForSkipping);
                                                                logger.Info($"SkipForward is {skipForwardResult}");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            logger.Error($"Order {currOrderId} not found for SkipForward");
                                                        }
                                                    }
                                                }
                                            }
                                            result = commandName + " OK";
                                            isShowError = false;
                                            ClearError();
                                            communicator.Send(ClientId, result);

                                            break;
                                        case IdOperations.ServeCurrent:
                                        case IdOperations.ServeHeld:
                                            // The order id is the second space-separated token; if
                                            // it does not parse as a Guid, nothing is served but
                                            // the command is still acknowledged.
                                            if (commandArray.Length > 1 && Guid.TryParse(commandArray[1], out var orderId))
                                            {
                                                logger.Info($"ServeHeld||ServeCurrent: kitchen order id = {orderId}");
                                                try
                                                {
                                                    Serve(orderId);
                                                }
                                                catch (EntityNotFoundException ex)
                                                {
                                                    logger.Info(
                                                        $"ServeHeld||ServeCurrent: error found order with id \"{orderId}\". Ex = {ex}");
                                                    kvsInstanceService.DeleteOrder(orderId);
                                                }
                                            }

                                            result = commandName + " OK";
                                            isShowError = false;
                                            ClearError();
                                            communicator.Send(ClientId, result);
                                            break;
                                        case IdOperations.ChangeStatus:
                                            // The second token is the requested active flag; if it
                                            // is not a boolean, nothing is sent and the loop ends
                                            // because isShowError is still false.
                                            if (commandArray.Length > 1 && bool.TryParse(commandArray[1], out var isActive))
                                            {
                                                var cTerminalInfo = routePluginService.GetTerminalStatus(KvsName);
                                                // A balancer error response is turned into an
                                                // exception so the retry loop reports it and tries
                                                // again.
                                                if (cTerminalInfo != null && cTerminalInfo.error)
                                                {
                                                    throw new Exception(cTerminalInfo.message ?? "");
                                                }

                                                // The status change is requested only when the
                                                // balancer's current flag differs from the requested
                                                // one, and the returned flag is copied back so the
                                                // reply reports the balancer's value.
                                                if (cTerminalInfo != null && cTerminalInfo.isActive != isActive)
                                                {
                                                    var terminalStatus = routePluginService.ChangeTerminalStatus(KvsName, isActive);
                                                    if (terminalStatus != null && terminalStatus.error)
                                                    {
                                                        throw new Exception(terminalStatus.message ?? "");
                                                    }
                                                    if (terminalStatus != null)
                                                    {
                                                        cTerminalInfo.isActive = terminalStatus.isActive;
                                                    }
                                                }

                                                // Clearing the stored runner error forces
                                                // SetTerminalInfoForDtRunner to query the runner
                                                // terminal again instead of short-circuiting.
                                                errorMessageDtRunnerTerminalInfoGetted = string.Empty;
                                                if (cTerminalInfo.IsDtMode)
                                                {
                                                    SetTerminalInfoForDtRunner();
                                                }

                                                // Stores the refreshed status as terminalStatus and
                                                // passes it to the instance service together with
                                                // the runner flag.
                                                AddTerminalInfo(cTerminalInfo);

                                                // This reply uses a name different from the incoming
                                                // command and reports the resulting active flag, for
                                                // example "ChangeTerminalStatus True OK".
                                                result = $"ChangeTerminalStatus {cTerminalInfo.isActive} OK";
                                                communicator.Send(ClientId, result);

                                                isShowError = false;
                                            }
                                            break;
                                        case IdOperations.UnParkOrder:
                                            // The payload is a serialized OrdersForParkingInfo, as
                                            // for ParkOrder. Here an entry's ParkingTime decides
                                            // its direction: entries with a time are unparked and
                                            // entries without one are parked.
                                            var picCommand = message.Substring(indexFirstSpace + 1, message.Length - (indexFirstSpace + 1));
                                            if (!string.IsNullOrWhiteSpace(picCommand))
                                            {
                                                var unParkingInfo =
                                                    SerializeHelper.Deserialize<OrdersForParkingInfo>(picCommand);

                                                if (unParkingInfo?.OrderParkingInfo != null && unParkingInfo.OrderParkingInfo.Any())
                                                {
                                                    bool? isDtExpoSkipOrder = null;
                                                    Guid? processOrderId = null;
                                                    foreach (var info in unParkingInfo.OrderParkingInfo)
                                                    {
                                                        var order = PluginContext.Operations
                                                            .TryGetKitchenOrderById(info.Id);
                                                        if (order != null)
                                                        {
                                                            if (info.ParkingTime != null)
                                                            {
                                                                // Entries that already carry a parking time have
                                                                // their parking data removed from the order.
                                                                kvsInstanceService.DeleteParkingData(order);
                                                            }
                                                            else
                                                            {
                                                                //Если мы на дтрэкспо точке и хоть один ордер скип форвард, то для всех нужно выполнять бамп,
                                                                //не известно какой ордер будет первый, поэтому нужно перебрать все и сохранить его
                                                                if (kvsInstanceService.GetTerminalRole() == "DTREXPO")
                                                                {
                                                                    //Прверяем является ли текущий заказ скипом, если да, то нужно выполнить контекст
                                                                    if (isDtExpoSkipOrder == null)
                                                                    {
                                                                        // On DTREXPO only the first order without a parking
                                                                        // time is checked, and its SkipForward value decides
                                                                        // for the rest; a missing value counts as false.
                                                                        isDtExpoSkipOrder = externalDataHelper.GetKitchenOrderBoolValue(order, "SkipForward") ?? false;
                                                                    }

                                                                    if (!(bool)isDtExpoSkipOrder)
                                                                    {
                                                                        // This leaves the whole foreach when the deciding
                                                                        // order is not skip-forward, so any later entries
                                                                        // are not processed, including unparking ones.
                                                                        break;
                                                                    }

                                                                    if (processOrderId == null)
                                                                    {
                                                                        // Only the first skip-forward order parked on
                                                                        // DTREXPO is remembered for the bump after the loop;
                                                                        // on other roles nothing is served.
                                                                        processOrderId = order.Id;
                                                                    }
                                                                    externalDataHelper.AddOrUpdateParkingTime(order);
                                                                }
                                                                else
                                                                {
                                                                    externalDataHelper.AddOrUpdateParkingTime(order);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (processOrderId != null)
                                                    {
                                                        try
                                                        {
                                                            Serve((Guid)processOrderId);
                                                        }
                                                        catch (EntityNotFoundException ex)
                                                        {
                                                            logger?.Info(
                                                                $"ParkOrder bump: error found order with id \"{processOrderId}\". Ex = {ex}");
                                                            kvsInstanceService.DeleteOrder((Guid)processOrderId);
                                                        }
                                                    }
                                                }
                                            }
                                            result = commandName + " OK";
                                            communicator.Send(ClientId, result);
                                            isShowError = false;
                                            ClearError();
                                            break;
                                        case IdOperations.ChangeZoom:
                                            // Zoom changes and history requests are delegated to
                                            // the instance service and acknowledged with "Name
                                            // OK".
                                            kvsInstanceService.ChangeZoom();

                                            result = commandName + " OK";
                                            communicator.Send(ClientId, result);
                                            isShowError = false;
                                            ClearError();
                                            break;
                                        case IdOperations.GetHistoryOrders:
                                            kvsInstanceService.SendHistoryOrders();

                                            isShowError = false;
                                            result = commandName + " OK";
                                            communicator.Send(ClientId, result);
                                            ClearError();
                                            break;
                                        case IdOperations.PreviousHistoryOrders:
                                            // Previous history moves the history position by +1
                                            // and next by -1; neither sends an acknowledgement to
                                            // the screen.
                                            kvsInstanceService.ChangeCurrentHistory(1);

                                            isShowError = false;
                                            ClearError();
                                            break;
                                        case IdOperations.NextHistoryOrders:
                                            kvsInstanceService.ChangeCurrentHistory(-1);

                                            isShowError = false;
                                            ClearError();
                                            break;
                                        case IdOperations.LoadingStatus:
                                            // The screen answers a LoadingStatus request with a
                                            // serialized PluginStatusDto; converting it fills
                                            // terminalLoadingStatuses, which
                                            // GetTerminalLoadingStatusAsync is polling for. No
                                            // reply is sent.
                                            var requestMessage = message.Substring(indexFirstSpace + 1, message.Length - (indexFirstSpace + 1));
                                            if (!string.IsNullOrWhiteSpace(requestMessage))
                                            {
                                                var pluginStatusDto = SerializeHelper.Deserialize<PluginStatusDto>(requestMessage);
                                                lock (terminalLoadingStatusesLocker)
                                                {
                                                    logger.Info($"[WaitForCommand] get lock for terminalLoadingStatusesLocker. Trying to add value terminalLoadingStatuses");
                                                    terminalLoadingStatuses = TerminalLoadingStatusHelper.GetTerminalLoadingStatus(pluginStatusDto);
                                                }
                                            }
                                            break;
                                        case IdOperations.ServeAll:
                                            logger.Info("ServeAll: kitchen orders");
                                            // Orders are served group by group: take the first
                                            // remaining order, remove it and every order that
                                            // currOrder.IsMulti reports, then serve only the first
                                            // order's id. For example, with A, B and C, where
                                            // A.IsMulti(B) is true, A and B are removed and A is
                                            // served, then C is served.
                                            var orders = kvsInstanceService.GetOrders();
                                            if (orders != null)
                                            {
                                                while (orders.Any())
                                                {
                                                    var currOrder = orders.First();
                                                    foreach (var order in orders
                                                        .Where(o => o.Id == currOrder.Id ||
                                                                    currOrder.IsMulti(o))
                                                        .ToList())
                                                    {
                                                        orders.Remove(order);
                                                    }

                                                    logger.Info($"ServeAll: kitchen order id = {currOrder.Id}");
                                                    try
                                                    {
                                                        Serve(currOrder.Id);
                                                    }
                                                    catch (EntityNotFoundException ex)
                                                    {
                                                        logger.Info(
                                                            $"ServeAll: error found order with id \"{currOrder.Id}\". Ex = {ex}");
                                                        kvsInstanceService.DeleteOrder(currOrder.Id);
                                                    }
                                                }
                                            }

                                            result = commandName + " OK";
                                            isShowError = false;
                                            ClearError();
                                            communicator.Send(ClientId, result);
                                            break;
                                        case IdOperations.ViewDTHeldOrders:
                                        case IdOperations.BecomeActive:
                                        case IdOperations.ShowOrders:
                                        case IdOperations.HideOrders:
                                        case IdOperations.MoveOrders:
                                        case IdOperations.ChangeWaiter:
                                        case IdOperations.ViewCurrentDTOrder:
                                        case IdOperations.AddOrder:
                                            // These commands need no action here; isShowError is
                                            // still false, so the loop ends without a reply.
                                            break;
                                    }

                                    if (!isShowError)
                                    {
                                        break;
                                    }
                                }
                                // Исключения, связанные с сетью или открытием или закрытием смен.
                                catch (Exception ex)
                                {
                                    // Marks this attempt as failed so the loop repeats and the
                                    // final-failure branch below runs if the attempt limit runs
                                    // out.
                                    isShowError = true;

                                    logger.Error(ex.ToString());

                                    // Known terminal-not-found codes map to internal texts and all
                                    // other messages to external texts; see ParseError.
                                    result = ParseError(ex.Message);
                                    if (!isErrorShowInEventViewer)
                                    {
                                        isErrorShowInEventViewer = true;
                                        eventViewerHelper.WriteError(result + "\r\n" + ex.Message);
                                    }

                                    // The attempt number is sent with the error so the screen can
                                    // show how many retries have occurred.
                                    SendError(result, tryCount);

                                    //Если в текущем циклe надо пережидать засыпаем.
                                    var delayTask = Task.Delay(tryingTime.GetValueOrDefault(10000));
                                    delayTask.Wait();

                                    tryCount++;
                                }
                            }
                        }
                        catch (EntityAlreadyInUseException ex)
                        {
                            // EntityAlreadyInUseException escaping the retry loop makes the result
                            // "Name Error 4"; it is only logged, not sent.
                            result = commandName + string.Format(" Error {0}", 4);
                            logger.Error(ex.ToString());
                        }
                        catch (Exception ex)
                        {
                            result = ParseError(ex.Message);
                            eventViewerHelper.WriteError(result + "\r\n" + ex.Message);
                            logger.Error(ex.ToString());
                        }

                        // After success, RestoreState resends orders if the instance service was
                        // left in an error state by earlier failures. After the attempts run out,
                        // the parser's final retry text is written to the event viewer and sent to
                        // the screen.
                        if (!isShowError)
                        {
                            RestoreState();
                        }
                        else
                        {
                            var errorText = errorParser.GetRetryText(0, 0, true);

                            eventViewerHelper.WriteError(errorText);
                            SendError(errorText, tryCount);
                            logger.Error("LightningKVSPluginInstance:WaitForCommand Failed to get data from braratro. " +
                                        errorText + " " +
                                        Environment.NewLine +
                                        " End retry.");
                        }

                        //удаление записей ордеров из кэша
                        var maxTimeSecondsGetted = settingsFrontKvs?.FrontSettings?.ManualResetTimeoutInSeconds;
                        var maxTimeSeconds = maxTimeSecondsGetted ?? 15;

                        foreach (var key in sendedToBumpOrders?.Keys)
                        {
                            if (sendedToBumpOrders.ContainsKey(key))
                            {
                                if (Math.Abs((DateTime.Now - sendedToBumpOrders[key]).TotalSeconds) > maxTimeSeconds)
                                {
                                    sendedToBumpOrders.TryRemove(key, out var time);
                                    logger.Info($"For order {key} delete cash data, too old value = {time:O}.");
                                }
                            }
                        }
                        logger.Info("Result: " + result);
                    }
                    finally
                    {
                        cancelToken.Dispose();
                    }
                }, cancellationToken).Wait();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public string GetClientId() => ClientId;

        /// <summary>
        /// Does nothing unless the instance service reports an error; otherwise it clears the error
        /// and resends all orders so the screen again shows the current state.
        /// </summary>
        private void RestoreState()
        {
            if (!kvsInstanceService.HasError())
            {
                return;
            }

            ClearError();
            kvsInstanceService.SendOrders();
        }

        /// <summary>
        /// Handles the Changed event of the globalChecker control
        /// </summary>
        /// <param name="sender"></param>
        private void LoadingSatusUpdated(IComponentChecker<IComponentDefinitionState> sender)
        {
            // Runs on changes of both checkers and from UpdateInfo. The lock keeps concurrent
            // events from evaluating start-up twice, and all activation work is skipped once
            // firstOrdersSended is true.
            lock (checkerLocker)
            {
                if (!firstOrdersSended)
                {
                    var states = new List<IComponentDefinitionState>();
                    states.AddRange(globalChecker.ComponentStates);

                    // The instance checker starts processing only after the global settings
                    // component reaches Success or Warning, and only once per checker.
                    var gcd = CheckerHelper.GetComponentDefinitionById(globalChecker, ComponentDefinitionStateId.Settings);
                    var gcdState = gcd?.State;
                    if (gcdState?.Status == Status.Success || gcdState?.Status == Status.Warning)
                    {
                        if (!isKvsCheckerStarted)
                        {
                            isKvsCheckerStarted = true;
                            kvsChecker.StartProcessing();
                        }
                    }

                    // ошибка по роутингу
                    var oldErrorRouting = isErrorRouting;
                    // Also sets isErrorRouting; errorExists tells Activated to set up remote
                    // control only.
                    var errorExists = ComponentDefinitionStateHelper.IsHaveErrorCheckerStatesWithoutOrders(kvsChecker, gcdState, out isErrorRouting);
                    // When a routing error has just cleared, a Connecting still showing
                    // Warning is moved back to Waiting so it can be evaluated again.
                    if (oldErrorRouting && isErrorRouting == false)
                    {
                        var routingOrderStatus = CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.Connecting);
                        if (routingOrderStatus?.State?.Status == Status.Warning)
                        {
                            var routingOrderStatusCd = CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.Connecting);
                            if (routingOrderStatusCd != null)
                            {
                                ComponentDefinitionHelper.Waiting(routingOrderStatusCd);
                            }
                        }
                    }

                    if(kvsChecker != null)
                    {
                        states.AddRange(kvsChecker.ComponentStates);
                    }

                    // The screen receives the combined global and instance states on every
                    // evaluation, whether or not activation follows.
                    kvsInstanceService.SendPluginStatus(ComponentDefinitionStateHelper.FillPluginStatusDto(states.ToArray()));

                    try
                    {
                        Activated(states, errorExists);
                    }
                    catch (Exception ex)
                    {
                        // On an activation failure the flag is reset so the next checker change
                        // retries activation, and remote control is still made available. The
                        // early return skips clearing the loading statuses below.
                        logger?.Error(ex.Message);
                        logger?.Error(ex.StackTrace);
                        firstOrdersSended = false;
                        CreateRemoteControllerClient(terminalStatus);
                        return;
                    }
                }
            }

            // Cached loading statuses are discarded after every checker change so the next remote
            // request asks the screen for fresh ones.
            lock (terminalLoadingStatusesLocker)
            {
                logger.Info($"[LoadingSatusUpdated] get lock for terminalLoadingStatusesLocker. Trying to clear terminalLoadingStatuses");
                if (terminalLoadingStatuses != null)
                {
                    terminalLoadingStatuses = null;
                }
            }
        }

        /// <summary>
        /// The finalizer path calls Dispose(false), which only marks the object disposed; managed
        /// resources are released only through Dispose().
        /// </summary>
        ~LightningKVSPluginInstance()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool isDisposed = false;

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            logger?.Info("LightingKVSPluginInstance dispose");

            // Repeated calls return after logging, so the teardown runs at most once.
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                AbortProcessing();

                cancellationSource?.Dispose();

                while (subscriptions.Any())
                {
                    var s = subscriptions.Pop();
                    try { s.Dispose(); }
                    catch (Exception ex) { logger?.Error(ex.Message); }
                }

                globalChecker.Changed -= LoadingSatusUpdated;
                (globalChecker as IDisposable)?.Dispose();

                kvsChecker.Changed -= LoadingSatusUpdated;
                (kvsChecker as IDisposable)?.Dispose();

                ClearRemoteControllerClient();

                taskGetRoutingInfo?.Wait();
                taskGetRoutingInfo?.Dispose();
            }

            isDisposed = true;
        }

        /// <summary>
        /// Update instance info by new settings
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="client"></param>
        /// <param name="isInit"></param>
        public void UpdateInfo(string settings, string client, bool isInit = false)
        {
            // Any command task or polling loop tied to the previous token is cancelled before a
            // new source replaces it; all later work uses the new token.
            AbortProcessing();

            cancellationSource?.Dispose();
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;



            // Client ids are compared ignoring case. When the id really changes and the debug flag
            // is set, the still-active terminal is sent an error before the new id is stored.
            if (string.Equals(client, ClientId, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                if (settingsPlugin.PluginSettings.DebugTerminalIsUnaviable &&
                    kvsInstanceService?.IsActiveTerminal() == true)
                {
                    SendError("Терминал был выключен", 0);
                }

                ClientId = client;
            }

            // On updates after initialisation, an unchanged settings string, equal to the
            // re-serialized current settings ignoring case, only switches the client id and
            // reapplies zoom. A different string is deserialized and pushed to the history
            // service, the instance service and the error parser.
            if (isInit == false)
            {
                //Если только изменился клиент плагина, то удаляем все конфенги и меняем только данные плагина.
                var settingsSerialize = SerializeHelper.Serialize<SettingsFrontKvs>(settingsFrontKvs as SettingsFrontKvs);
                if (settingsSerialize != null && string.Equals(settingsSerialize, settings,
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    kvsInstanceService.ChangeClientId(client);
                    kvsInstanceService.SetZoomFromSettings();
                }
                else
                {
                    settingsFrontKvs = SerializeHelper.Deserialize<SettingsFrontKvs>(settings);

                    historyHelper?.ChangeSettingsKvs(settingsFrontKvs);
                    kvsInstanceService?.ChangeSettingsKvs(settingsFrontKvs, client);
                    errorParser?.ChangeExceptionSettings(settingsFrontKvs?.ExceptionSettings);
                }
            }

            // The old checker is detached before it is aborted and disposed, so it can no longer
            // trigger LoadingSatusUpdated for this instance.
            if(kvsChecker != null)
            {
                kvsChecker.Changed -= LoadingSatusUpdated;
                kvsChecker.AbortProcessing();
                (kvsChecker as IDisposable)?.Dispose();
            }    

            isRemoteControlInited = false;
            isKvsCheckerStarted = false;

            // A fresh checker is handed to the instance service so both use the same component
            // states.
            kvsChecker = LoadingStatusConfiguration.BuildInstanceChecker(KvsName, fiscalStateService, settingsPlugin, logger, eventViewerHelper);
            kvsInstanceService?.ChangeInstanceChecker(kvsChecker);

            // Resetting these fields makes the next evaluation behave like a first start: routing
            // info is read again, remote control is rebuilt and activation runs again.
            firstOrdersSended = false;
            terminalStatus = null;
            terminalInfoForChange = null;
            isCheckRoutingStarted = false;
            errorMessageDtRunnerTerminalInfoGetted = string.Empty;

            // The explicit call evaluates the new checker's initial states at once instead of
            // waiting for its first Changed event.
            kvsChecker.Changed += LoadingSatusUpdated;
            LoadingSatusUpdated(kvsChecker);
        }

        /// <summary>
        /// Cancel all kvs operations
        /// </summary>
        public void AbortProcessing() => cancellationSource?.Cancel();

        /// <summary>
        /// Evaluates the combined states in a fixed order, and the first rule that applies wins. A
        /// reported error only sets up remote control. When every state is Success or Warning,
        /// nothing more is done. A Waiting query status without terminal info starts routing
        /// polling. An inactive drive-thru terminal whose runner terminal is active only gets
        /// remote control. Once every state except Connecting is Success or Warning, remote
        /// control, the runner service and the instance service are activated.
        /// </summary>
        private void Activated(List<IComponentDefinitionState> states, bool errorExists)
        {
            if (kvsChecker == null)
            {
                return;
            }

            if (errorExists)
            {
                CreateRemoteControllerClient(terminalStatus);
                return;
            }

            // ожидается, когда работаем
            if (states.All(s => s.Status == Status.Success || s.Status == Status.Warning))
            {
                return;
            }

            var queryStatus = CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.WaitingToConnect);
            // Polling starts only when no routing error is flagged and no terminal status has been
            // read yet; GetRoutingInfo itself also refuses to start twice.
            if (!isErrorRouting
                && terminalStatus == null
                && queryStatus != null
                && queryStatus.State.Status == Status.Default)
            {
                GetRoutingInfo(queryStatus);
                return;
            }

            if (terminalStatus != null && terminalStatus.isActive == false
                && terminalStatus.IsDtMode && terminalInfoForChange != null && terminalInfoForChange.isActive == true)
            {
                CreateRemoteControllerClient(terminalStatus);
                return;
            }

            // Connecting is ignored here, so activation can proceed while that state is
            // still Waiting or Error.
            if(!states.Where(s => s.Id != ComponentDefinitionStateId.Connecting).All(s => s.Status == Status.Success || s.Status == Status.Warning))
            {
                return;
            }

            terminalLoadingStatuses = null;
            CreateRemoteControllerClient(terminalStatus);
            // In drive-thru mode a DTRunnerService reports status changes of this terminal through
            // OnTerminalStatusChanged.
            if (terminalStatus.IsDtMode)
            {
                dTRunnerService = new DTRunnerService(logger, KvsName, eventViewerHelper);
                dTRunnerService.OnTerminalStatusChanged += OnTerminalStatusChanged;
            }

            ClearError();

            try
            {
                // Any activation failure is logged and rethrown; LoadingSatusUpdated catches it,
                // resets firstOrdersSended and retries on the next checker change.
                kvsInstanceService.Activated(isOnlyLocalFiscalState);
                if (debugDTRunnerChangeKvsTimer != null)
                {
                    debugDTRunnerChangeKvsTimer.Stop();
                    debugDTRunnerChangeKvsTimer = null;
                }
                // The debug timer is replaced on every activation and started only when
                // DebugChangeTerminal is on and a runner terminal code is configured.
                if (settingsFrontKvs.FrontSettings.DebugChangeTerminal && settingsFrontKvs.DriveThru != null &&
                    settingsFrontKvs.DriveThru.DTRunner != null &&
                    !string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
                {
                    StartDebugDTRunnerChangeKvsTimer();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                throw;
            }

            // Set only after activation succeeds, which stops further start-up evaluation in
            // LoadingSatusUpdated.
            firstOrdersSended = true;
        }

        /// <summary>
        /// Asks the balancer for a terminal's status by code; an error response becomes a
        /// BalancerTerminalStatusException, and a null response is returned as is.
        /// </summary>
        private ResponseForTerminal GetTerminalInfo(string terminalCode)
        {
            var terminalInfo = routePluginService.GetTerminalStatus(terminalCode);
            if (terminalInfo != null && terminalInfo.error)
            {
                throw new BalancerTerminalStatusException(terminalInfo.message ?? "");
            }

            return terminalInfo;
        }

        /// <summary>
        /// Reads the runner terminal's status into terminalInfoForChange. Without a configured
        /// runner terminal code it returns early and leaves the field as it was. Any failure is
        /// logged, written to the event viewer and stored as the parsed error text, which blocks
        /// further lookups until a caller clears it.
        /// </summary>
        private void SetTerminalInfoForDtRunner()
        {
            if (string.IsNullOrWhiteSpace(errorMessageDtRunnerTerminalInfoGetted) == false)
            {
                return;
            }
            try
            {
                if (settingsFrontKvs.DriveThru == null || settingsFrontKvs.DriveThru.DTRunner == null ||
                    string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
                {
                    return;
                }

                terminalInfoForChange = GetTerminalInfo(settingsFrontKvs.DriveThru.DTRunner.TerminalCode);
                if (terminalInfoForChange != null && terminalInfoForChange.error)
                {
                    throw new BalancerTerminalStatusException(terminalInfoForChange.message ?? "");
                }
            }
            catch (Exception ex)
            {
                logger.Error($"[{nameof(LightningKVSPluginInstance)}|{nameof(SetTerminalInfoForDtRunner)}] Get error when trying to get terminal settings for dt runner {settingsFrontKvs?.DriveThru?.DTRunner?.TerminalCode}: {ex}");

                var errorDtRunnerInformation = ParseError(ex.Message);
                eventViewerHelper.WriteError($"{errorDtRunnerInformation}");
                errorMessageDtRunnerTerminalInfoGetted = errorDtRunnerInformation;
            }
        }

        /// <summary>
        /// Stores the status and tells the instance service whether the runner flag applies. It is
        /// true only in drive-thru mode, with a runner terminal code configured and runner info
        /// read without error whose terminalMode is "DTRUNNER"; every other path passes false.
        /// </summary>
        private void AddTerminalInfo(ResponseForTerminal terminalInfo)
        {
            terminalStatus = terminalInfo;
            if (terminalInfo.IsDtMode == false)
            {
                kvsInstanceService.AddTerminalInfo(terminalStatus, false);
                return;
            }

            if (settingsFrontKvs.DriveThru == null || settingsFrontKvs.DriveThru.DTRunner == null ||
                String.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
            {
                kvsInstanceService.AddTerminalInfo(terminalStatus, false);
                return;
            }

            if (terminalInfoForChange != null && !terminalInfoForChange.error)
            {
                kvsInstanceService.AddTerminalInfo(terminalStatus,
                    string.Equals(terminalInfoForChange.terminalMode, "DTRUNNER"));
            }
            else
            {
                kvsInstanceService.AddTerminalInfo(terminalStatus, false);
            }
        }

        /// <summary>
        /// Fires after 30 seconds; the callback stops and drops the timer on its first run, so the
        /// switch command is sent once per activation.
        /// </summary>
        private void StartDebugDTRunnerChangeKvsTimer()
        {
            debugDTRunnerChangeKvsTimer = new Timer {AutoReset = true, Enabled = true, Interval = 30000};
            debugDTRunnerChangeKvsTimer.Start();
            debugDTRunnerChangeKvsTimer.Elapsed += DebugDTRunnerChangeKvsTimer_Callback;
        }

        private void DebugDTRunnerChangeKvsTimer_Callback(Object sender, ElapsedEventArgs e)
        {
            // Tells the screen to switch to the configured runner terminal, using the
            // ChangeKvsTerminal command name followed by the terminal code.
            if (!string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
            {
                communicator.Send(ClientId, $"{nameof(CommandFromComputerToKvs.ChangeKvsTerminal)} {settingsFrontKvs.DriveThru.DTRunner.TerminalCode}");
            }

            debugDTRunnerChangeKvsTimer.Stop();
            debugDTRunnerChangeKvsTimer = null;
        }

        /// <summary>
        /// Receives the new active flag from DTRunnerService. When an active drive-thru terminal
        /// reports inactive, the screen is first told to switch to the runner terminal. Whenever
        /// the flag differs, the stored status is updated, runner info is re-read, and the result
        /// is pushed to the instance service.
        /// </summary>
        private void OnTerminalStatusChanged(object sender, bool terminalStatusChanged)
        {
            if (terminalStatus != null && terminalStatus.IsDtMode && terminalStatus.isActive && !terminalStatusChanged)
            {
                SendChangeKvsTerminal();
            }

            if (terminalStatus != null && terminalStatus.isActive != terminalStatusChanged)
            {
                terminalStatus.isActive = terminalStatusChanged;

                errorMessageDtRunnerTerminalInfoGetted = string.Empty;
                if (terminalStatus.IsDtMode)
                {
                    SetTerminalInfoForDtRunner();
                }
                AddTerminalInfo(terminalStatus);
            }
        }

        private void SendChangeKvsTerminal()
        {
            communicator.Send(ClientId, $"{nameof(CommandFromComputerToKvs.ChangeKvsTerminal)} {settingsFrontKvs.DriveThru.DTRunner.TerminalCode}");
        }

        /// <summary>
        /// Handles the RemoteOperationEvent event of the RemoteOperationsProvider control
        /// </summary>
        private void RemoteOperationEventHandler(object sender, RemoteOperationEventArgs e)
        {
            // Handles commands that arrive through remote control. History paging is run locally
            // only when history orders exist, otherwise it is forwarded to the screen. Zoom,
            // status change, history fetch and ServeAll run locally through WaitForCommand.
            // Everything else is forwarded to the screen as a RemoteOperation with the original
            // command text.
            if (e == null)
            {
                return;
            }

            logger.Info("MessageProcessor:RemoteOperationEventHandler " + e.Command + ".");
            var command = e.Command;
            logger.Info("Get command: " + command);
            var commandName = string.Empty;
            var indexFirstSpace = command.IndexOf(' ');
            if (indexFirstSpace > 0)
            {
                commandName = command.Substring(0, indexFirstSpace);
            }
            else
            {
                commandName = command;
            }

            try
            {
                // Names that do not match an IdOperations member are ignored without a reply.
                if (!Enum.TryParse(commandName, out IdOperations idOperation))
                {
                    return;
                }

                switch (idOperation)
                {
                    case IdOperations.NextHistoryOrders:
                    case IdOperations.PreviousHistoryOrders:
                        if (kvsInstanceService.IsExistHistoryOrders())
                        {
                            WaitForCommand(e.Command);
                        }
                        else
                        {
                            communicator.Send(ClientId, $"{nameof(CommandFromComputerToKvs.RemoteOperation)} {command}");
                        }
                        break;
                    case IdOperations.ChangeZoom:
                    case IdOperations.ChangeStatus:
                    case IdOperations.GetHistoryOrders:
                        WaitForCommand(e.Command);
                        break;
                    default:
                        if (idOperation == IdOperations.ServeAll)
                        {
                            WaitForCommand(e.Command);
                        }
                        else
                        {
                            if (idOperation == IdOperations.ServeHeld ||
                            idOperation == IdOperations.ViewDTHeldOrders ||
                            idOperation == IdOperations.UnParkOrder)
                            {
                                // Held-order and unpark commands are dropped when drive-thru
                                // settings exist with parking disabled; without drive-thru
                                // settings they are forwarded.
                                if (settingsFrontKvs != null && settingsFrontKvs.DriveThru != null &&
                                    !settingsFrontKvs.DriveThru.ParkingEnable)
                                {
                                    return;
                                }
                            }

                            communicator.Send(ClientId, $"{nameof(CommandFromComputerToKvs.RemoteOperation)} {command}");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MessageReceivedEventHandler:RemoteOperationEventHandler " + ex.Message);
            }
        }

        /// <summary>
        /// The attempt number travels with the error text to the instance service, which reports it
        /// to the screen.
        /// </summary>
        private void SendError(string error, int attempt)
        {
            kvsInstanceService.SendWithError(error, attempt);
        }

        private void ClearError()
        {
            kvsInstanceService.ClearError();
        }

        /// <summary>
        /// These members pass order updates, deletions and main-terminal data straight to the
        /// instance service.
        /// </summary>
        public void UpdateOrder(KvsOrderDto orderDto)
        {
            kvsInstanceService.UpdateOrderCollection(orderDto);
        }

        public void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false)
        {
            kvsInstanceService.DeleteIfNeedOrder(order, routingDataDto, isHideOperation);
        }

        public string GetInstanceName() => KvsName;

        public void MainTerminalConnected(MainTerminalDto mainTerminalDto)
        {
            kvsInstanceService.SendMainTerminalDto(mainTerminalDto);
        }

        /// <summary>
        /// Deactivates the instance service without disposing this instance.
        /// </summary>
        public void ClearInstanceService()
        {
            kvsInstanceService.Deactivated();
        }

        /// <summary>
        /// Serve kitchen order
        /// </summary>
        private void Serve(Guid orderId)
        {
            // Bumps one kitchen order through the balancer. An empty id is rejected. A bump
            // recorded within ManualResetTimeoutInSeconds is ignored. A missing order is removed
            // from the screen, and a DTREXPO skip-forward order can be skipped. Otherwise bump
            // info is stored locally, the balancer is called, the bump time is recorded and the
            // order may be auto-hidden.
            if (orderId == Guid.Empty)
            {
                logger.Info($"[Serve] OrderId was empty");
                return;
            }

            logger.Trace($"[{nameof(Serve)}] Start get data from {nameof(sendedToBumpOrders)} for orderId {orderId}");

            var currentDate = DateTime.Now;
            // Repeated bumps are suppressed inside the timeout window. For example, with a
            // 15-second timeout, a bump recorded at 10:00:00 blocks a second one at 10:00:10,
            // where the difference of 10 is at most 15, but not one at 10:00:20. With no timeout
            // configured the comparison is false and the bump goes ahead.
            if (sendedToBumpOrders.ContainsKey(orderId))
            {
                var dateSend = sendedToBumpOrders[orderId];
                double timeToCompare = Math.Abs((currentDate - dateSend).TotalSeconds);
                logger.Info($"BUMPED ORDER ID = {orderId} IS FOUND timeToCompare = {timeToCompare} " +
                    $"ManualResetTimeoutInSeconds = {settingsFrontKvs.FrontSettings?.ManualResetTimeoutInSeconds}");
                if (timeToCompare <= settingsFrontKvs.FrontSettings?.ManualResetTimeoutInSeconds)
                {
                    logger.Info($"Can't bump bumped order from {sendedToBumpOrders[orderId]:O} for current time = {currentDate:O}");
                    logger.StructureLoggingInfo("Can't {Action} order {OrderId}, order was bumped earlier for terminal {Terminal}.",
                        IdOperations.ServeCurrent.ToString(), orderId.ToString(), KvsName);
                    return;
                }

                logger.Info($"NEED TO SEND NEW BUMP FOR ORDER = {orderId}");
            }

            logger.Trace($"[{nameof(Serve)}] End get data from {nameof(sendedToBumpOrders)} for orderId {orderId}");

            logger.Trace($"[{nameof(Serve)}] Start {nameof(PluginContext.Operations.TryGetKitchenOrderById)} for orderId {orderId}");
            // The order is re-read from the front; if it is gone, it is removed from this screen
            // and nothing is sent to the balancer.
            var order = PluginContext.Operations.TryGetKitchenOrderById(orderId);
            if (order == null)
            {
                logger.Error($"Order {orderId} not found. Remove");
                kvsInstanceService.DeleteOrder(orderId);
                return;
            }
            logger.Trace($"[{nameof(Serve)}] End {nameof(PluginContext.Operations.TryGetKitchenOrderById)} for orderId {orderId}");

            logger.Trace($"[{nameof(Serve)}] Start {nameof(externalDataHelper)}.{nameof(externalDataHelper.GetKitchenOrderDataSerialized)} for orderId {orderId}");
            // External data is read once and reused for the skip check, the routing data and the
            // creation time below.
            var extData = externalDataHelper.GetAllOrderExternalData(order);

            if (IsNeedSkipBumpForSkipOrder(orderId, extData))
            {
                logger.Info($"[{nameof(Serve)}] Current order {orderId} is skip forward. Current terminal role {terminalStatus.terminalMode}. EnableBumpSkipOrder is false. Skip bump");
                return;
            }

            // Routing data is stored in the order's external data under the balancer plugin's data
            // key and mapped to a DTO for storage and hiding.
            var orderDataSql = externalDataHelper
                .GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, extData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
            logger.Trace($"[{nameof(Serve)}] End {nameof(externalDataHelper)}.{nameof(externalDataHelper.GetKitchenOrderDataSerialized)} for orderId {orderId}");

            var orderData = kitchenMapper.RoutingDataMapToDto(orderDataSql);

            Response response = null;

            if (order != null)
            {
                Stopwatch timer = null;
                if (logger.IsTraceEnabled)
                {
                    timer = Stopwatch.StartNew();
                }
                // Local bump info is written before the balancer call; a new record uses the
                // order's CreateTime external value, or the current time when that is missing.
                var orderBumpInfo = storageService.GetBumpInfo(order.Id);
                timer?.Stop();
                logger.Trace($"[{nameof(Serve)}] {nameof(storageService)}.{nameof(storageService.GetBumpInfo)} execution for order {order.Id} took {timer?.Elapsed.TotalMilliseconds}");

                if (orderBumpInfo == null)
                {
                    storageService.InsertBumpInfo(order, orderData, externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, extData, "CreateTime") ?? DateTime.Now);
                }
                else
                {
                    storageService.UpdateBumpInfo(order, orderData);
                }
                logger.Trace($"[{nameof(Serve)}] {nameof(storageService)} bump info update execution for order {order.Id} took {timer?.Elapsed.TotalMilliseconds}");

                if (order != null)
                {
                    response = routePluginService.Bump(order, KvsName, orderDataSql);
                }
            }

            logger.StructureLoggingInfo("Action status {ActionStatus} {Action} for order {OrderId} for terminal {Terminal}. SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
                ActionStatuses.Success.ToString(), IdOperations.ServeCurrent.ToString(), orderId.ToString(), KvsName, Convert.ToString(order?.OriginName), Convert.ToString(orderDataSql?.Status));

            // A balancer error makes the instance service decide, with the routing data, whether
            // the order must leave the screen.
            if (response != null && response.error)
            {
                logger?.Error("Serve Error " + response.message);
                DeleteIfNeedOrder(order, orderData);
            }

            if (response != null)
            {
                // The bump time is recorded unless the response flags a screen-side error. On
                // conflict the later time is kept, so the timeout window runs from the most recent
                // bump.
                if (!response.IsKvsError)
                {
                    logger.Trace($"[{nameof(Serve)}] Start {nameof(sendedToBumpOrders)}.AddOrUpdate for orderId {orderId}");
                    sendedToBumpOrders.AddOrUpdate(orderId, currentDate,
                        (guid, time) =>
                            (currentDate > time) ? currentDate : time);
                    logger.Trace($"[{nameof(Serve)}] End {nameof(sendedToBumpOrders)}.AddOrUpdate for orderId {orderId}");
                }

                // авто скрытие заказа после бампа
                if (!response.error && settingsFrontKvs.AutoHideBumpedOrder)
                {
                    logger.Info($"[{nameof(Serve)}] Auto hide bumped order {orderId}");
                    DeleteIfNeedOrder(order, null, true);
                    ownerInstance.HideRecentBumpedOrder(order, orderData, KvsName, kvsInstanceService.GetTerminalRole());
                    logger.Info($"[{nameof(Serve)}] End auto hide bumped order {orderId}");
                }
            }
        }

        /// <summary>
        /// Returns true only on a DTREXPO terminal with EnableBumpSkipOrderDTRExpo off and a
        /// SkipForward external value that parses as true. For example, "True" skips the bump; an
        /// unparsable value logs a warning and allows it.
        /// </summary>
        private bool IsNeedSkipBumpForSkipOrder(Guid orderId, Dictionary<string, string> externalData)
        {
            if (terminalStatus.terminalMode != "DTREXPO")
            {
                return false;
            }

            // При EnableBumpSkipOrderDTRExpo == true - выполнение результата черещ balancer требуется всегда
            if (settingsFrontKvs.DriveThru.DTRunner.EnableBumpSkipOrderDTRExpo)
            {
                return false;
            }

            if (!externalData.TryGetValue("SkipForward", out string stringSkipForward))
            {
                return false;
            }

            if (!bool.TryParse(stringSkipForward, out bool boolSkipForward))
            {
                logger.Warn($"[{nameof(IsNeedSkipBumpForSkipOrder)}] Wrong data in external data key SkipForward for order {orderId} vakue is {stringSkipForward}");
                return false;
            }

            return boolSkipForward;
        }

        /// <summary>
        /// Обработка удаление заказа на кухнею
        /// </summary>
        /// <param name="orderId"></param>
        public void DeleteOrderById(Guid orderId)
        {
            kvsInstanceService.DeleteOrder(orderId);
        }

        /// <summary>
        /// Returns the cached loading statuses at once if present. Otherwise it asks the screen for
        /// them and polls once a second until the LoadingStatus command fills the cache, the token
        /// is cancelled or the timeout passes, then falls back to a serialized error entry.
        /// </summary>
        public async Task<string> GetTerminalLoadingStatusAsync(int timeout)
        {
            if (terminalLoadingStatuses != null)
            {
                return SerializeHelper.Serialize(terminalLoadingStatuses);
            }

            if (terminalLoadingStatuses == null)
            {
                communicator.Send(ClientId, $"{nameof(CommandFromComputerToKvs.RemoteOperation)} {(IdOperations.LoadingStatus)}");
            }

            // Values under 1000 are read as seconds. For example, 5 becomes 5000 ms, and the loop
            // keeps checking after each one-second delay until the running total exceeds 5000.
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

                if (waitToken.IsCancellationRequested)
                {
                    break;
                }
            }

            return GetTerminalLoadingStatusError();
        }

        /// <summary>
        /// Builds a one-item list shaped like real statuses, using the Error status's color and
        /// text and fixed messages saying the loading statuses could not be obtained.
        /// </summary>
        private string GetTerminalLoadingStatusError()
        {
            var errorData = Status.Error.GetAttributeOfType<StatusValueAttribute>();
            return SerializeHelper.Serialize(
                new List<TerminalLoadingStatus>
                {
                    new TerminalLoadingStatus
                    {
                        Message = new string[] { "Ошибка получения данных" },
                        StepColor = errorData.Color,
                        StepName = "Статусы загрузки не были получены",
                        StepText = errorData.Text
                    }
                });
        }

        /// <summary>
        /// Builds the remote client once per instance cycle; UpdateInfo clears
        /// isRemoteControlInited so a new client is built after settings change. Any previous
        /// client is torn down first, and the operations provider gets
        /// GetTerminalLoadingStatusAsync to answer loading-status requests and the terminal name if
        /// known.
        /// </summary>
        private void CreateRemoteControllerClient(ResponseForTerminal terminalInfo = null)
        {
            if (isRemoteControlInited)
            {
                return;
            }

            ClearRemoteControllerClient();

            remoteClient = new RemoteClient(PluginType.Kvs, KvsName);

            operationsProvider = new RemoteOperationsProvider(operationService, settingsPlugin, PluginContext.Log, KvsName,
                terminalInfo?.name, 21051601, GetTerminalLoadingStatusAsync);

            remoteClient.RegisterOperations(operationsProvider);
            operationsProvider.RemoteOperationEvent += RemoteOperationEventHandler;

            isRemoteControlInited = true;
        }

        /// <summary>
        /// Disposes the remote client and detaches the command handler, so the old provider's
        /// events no longer reach this instance.
        /// </summary>
        private void ClearRemoteControllerClient()
        {
            if (remoteClient == null && operationsProvider == null)
            {
                return;
            }

            if (remoteClient != null)
            {
                remoteClient.Dispose();
                remoteClient = null;
            }

            if (operationsProvider == null)
            {
                return;
            }

            operationsProvider.RemoteOperationEvent -= RemoteOperationEventHandler;
        }

        /// <summary>
        /// Polls the balancer in the background until terminal info is read without error, a
        /// runner-terminal error turns the component into a Warning, or the token is cancelled. The
        /// component stays Waiting until PluginRoutingHealthChecksTimeout seconds, 60 by default,
        /// have passed since the start, and reports Error after that.
        /// </summary>
        public void GetRoutingInfo(IComponentDefinition<IComponentDefinitionState> cd)
        {
            if (isCheckRoutingStarted)
            {
                return;
            }

            // Set before the task starts and reset only by UpdateInfo, so one cycle never runs two
            // polling loops.
            isCheckRoutingStarted = true;
            var timeout = 1000;
            var checksTimeout = settingsPlugin?.PluginSettings?.PluginRoutingHealthChecksTimeout ?? 60;
            var checkTimeMilliseconds = checksTimeout * 1000;
            var startTime = DateTime.Now;

            ComponentDefinitionHelper.Waiting(cd);

            var sumTimeouts = 0;
            var eventWasWritten = false;
            var knownErrorWasWritten = false;
            var routingToken = cancellationToken;

            try
            {
                taskGetRoutingInfo = Task.Run(() =>
                   {
                       while (true)
                       {
                           if (routingToken.IsCancellationRequested)
                           {
                               return;
                           }

                           Exception exc = null;
                           try
                           {
                               ResponseForTerminal terminalInfo = GetTerminalInfo(KvsName);
                               if (terminalInfo.IsDtMode)
                               {
                                   SetTerminalInfoForDtRunner();
                               }

                               AddTerminalInfo(terminalInfo);

                               // When this drive-thru terminal is inactive but its runner terminal
                               // is active, the screen is told to switch terminals and
                               // firstOrdersSended is set, which stops further activation attempts
                               // in LoadingSatusUpdated.
                               if (terminalStatus != null && terminalStatus.IsDtMode && !terminalStatus.isActive && terminalInfoForChange != null && terminalInfoForChange.isActive)
                               {
                                   SendChangeKvsTerminal();
                                   firstOrdersSended = true;
                               }

                               if (string.IsNullOrWhiteSpace(errorMessageDtRunnerTerminalInfoGetted) == false)
                               {
                                   ComponentDefinitionHelper.Warning(cd, errorMessageDtRunnerTerminalInfoGetted);
                                   break;
                               }
                           }
                           catch (Exception ex)
                           {
                               exc = ex;
                           }

                           if (terminalStatus != null && !terminalStatus.error && exc == null)
                           {
                               ComponentDefinitionHelper.Success(cd);
                               break;
                           }
                           else if (DateTime.Now.Subtract(startTime).TotalSeconds >= checksTimeout)
                           {
                               // Both the exception text and the terminal's message go through the
                               // external error parser. A message that is still
                               // TerminalNotFoundError is replaced with a fixed text saying the
                               // routing plugin is unavailable.
                               var message = exc?.Message ?? string.Empty;
                               var terminalMessage = terminalStatus?.message ?? string.Empty;
                               message = errorParser?.GetExternalErrorText(message) ?? message;
                               terminalMessage = errorParser?.GetExternalErrorText(terminalMessage) ?? terminalMessage;
                               if (message == "TerminalNotFoundError")
                               {
                                   message = "Плагин роутинга недоступен.";
                               }

                               // When both texts exist they are joined with a line break, terminal
                               // message first. Otherwise the non-empty one is used. Each kind is
                               // written to the event viewer once per polling run but logged on
                               // every pass.
                               if (!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(terminalMessage))
                               {
                                   if (!knownErrorWasWritten)
                                   {
                                       knownErrorWasWritten = true;
                                       eventViewerHelper?.WriteError(string.Join("\r\n", terminalMessage, message));
                                   }
                                   logger?.Error(string.Join("\r\n", terminalMessage, message));
                               }
                               else
                               {
                                   if(string.IsNullOrEmpty(message))
                                   {
                                       message = terminalMessage;
                                       terminalMessage = string.Empty;
                                   }

                                   if (!eventWasWritten)
                                   {
                                       eventWasWritten = true;
                                       eventViewerHelper?.WriteError(message);
                                   }
                                   logger?.Error(message);
                               }

                               var finalMessage = !string.IsNullOrEmpty(terminalMessage)
                                   ? string.Join("\r\n", terminalMessage, message)
                                   : message;

                               ComponentDefinitionHelper.Error(cd, finalMessage);
                           }
                           else
                           {
                               ComponentDefinitionHelper.Waiting(cd);
                           }

                           if (routingToken.IsCancellationRequested)
                           {
                               return;
                           }

                           // Waits grow by doubling until their sum reaches the check period and
                           // then stay at that period. With 60 seconds, the waits are 1, 2, 4, 8,
                           // 16 and then 29 seconds, which is capped so the sum is exactly 60
                           // seconds. After that each wait is 60 seconds.
                           Thread.Sleep(timeout);
                           if (timeout != checkTimeMilliseconds)
                           {
                               sumTimeouts += timeout;
                               if (sumTimeouts < checkTimeMilliseconds)
                               {
                                   timeout *= 2;
                                   if (sumTimeouts + timeout > checkTimeMilliseconds)
                                   {
                                       timeout = checkTimeMilliseconds - sumTimeouts;
                                   }
                               }
                               else
                                   timeout = checkTimeMilliseconds;
                           }
                       }
                   }, routingToken);
                }
                catch (OperationCanceledException)
                {
                    logger.Error($"[{nameof(LightningKVSPluginInstance)}|{nameof(GetRoutingInfo)}] Get operation cancelled exception");
                }
            }

        /// <summary>
        /// The two terminal-not-found codes, compared ignoring case, use the parser's internal
        /// texts; every other message goes through the external texts.
        /// </summary>
        private string ParseError(string message)
        {
            if (string.Equals(message, "TerminalNotFoundError", StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(message, "StatusTerminalNotFound", StringComparison.CurrentCultureIgnoreCase))
            {
                return errorParser.GetInternalErrorText(message);
            }

            return errorParser.GetExternalErrorText(message);
        }
    }
}
