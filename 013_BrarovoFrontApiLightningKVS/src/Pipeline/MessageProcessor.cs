/*
 * Runs a named-pipe server that front-end clients connect to and routes their messages to
 * per-terminal plugin instances. A message whose first token matches kvs or orb followed by digits
 * creates or reinitializes the instance stored under that token, and the client gets a reply. Any
 * other message is forwarded to the instance currently bound to the sending client id. The
 * constructor builds the shared services and connects storage before the pipe starts, and the
 * first accepted client connection initializes the terminal, fiscal and kitchen order services
 * once. Order-level calls fan out over the instance dictionary, and disconnects or send failures
 * clear an instance's services while keeping it registered under its name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Timers;
using LoadingStatus.Checker;
using NLog;
using Brarovo;
using Brarovo.Communication;
using Brarovo.Communication.Interfaces;
using Brarovo.Communication.NetFramework;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.LoadingStatus;
using Brarovo.Front.Api.LightningKVS.MiniOrb;
using Brarovo.Front.Api.LightningKVS.Services;
using Brarovo.Front.Api.LightningKVS.Services.DataBase;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Instance;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;
using Brarovo.MessageChannel.NamedPipeServerStreamFactory;
using Brarovo.MessageChannel.Server.Server;

namespace Brarovo.Front.Api.LightningKVS.Pipeline
{
    /// <summary>
    /// The message processor.
    /// </summary>
    public class MessageProcessor : IOwnerInstance, IRemoverOrderInstance, IDisposable
    {
        /// <summary>
        /// The communicator.
        /// </summary>
        private readonly ICommunicatorServer communicator;
        /// <summary>
        /// Plugin settings; passed to every created instance and read here for storage, balancer
        /// and debug timer options.
        /// </summary>
        private readonly ISettingsKvs settingsPlugin;
        /// <summary>
        /// Balancer plugin service; HideRecentBumpedOrder asks it which terminals should hide a
        /// bumped order, and every instance receives it.
        /// </summary>
        private readonly IBalancerPluginService routePluginService;
        private readonly IExternalDataService externalDataHelper;
        private readonly IOperationService operationService;
        private readonly ILog logger;
        private readonly IKitchenMapperService kitchenMapper;
        private readonly IStorageService storageService;
        private readonly IKitchenOrderService kitchenOrderService;
        private readonly IExternalOperationService externalOperationService;
        private readonly IFiscalStateService fiscalStateService;
        /// <summary>
        /// Global loading-status checker, started in the constructor before the pipe server exists
        /// and shared by all instances.
        /// </summary>
        private readonly IComponentChecker<Brarovo.LoadingStatus.Common.Interfaces.IComponentDefinitionState> globalChecker;
        private readonly IEventViewerHelper eventViewerHelper;
        
        /// <summary>
        /// Debug timers; they stay null unless the matching debug setting enables them, and Dispose
        /// stops and disposes them when present.
        /// </summary>
        private Timer updateFiscalStateTimer;
        private Timer pluginConnectionDisableTimer;
        
        private readonly IBalancerNotificationService balancerNotificationService;

        /// <summary>
        /// Set once, under initLocker, by the first accepted client connection, so service
        /// initialization runs a single time per processor.
        /// </summary>
        private bool initServices;
        private readonly IMainTerminalService mainTerminalService;

        /// <summary>
        /// Used as a concurrent set of connected client ids; the byte value is ignored. A duplicate
        /// id on connect is logged and ends the connect handling early.
        /// </summary>
        private ConcurrentDictionary<string, byte> namePipeClientsMap = new ConcurrentDictionary<string, byte>();
        //регулярка для распознавания сообщений инициализации экземпляров вида "kvs111" или "orb111"
        private readonly Regex regex = new Regex(@"(?i)(kvs|orb)(?-i)\d+");
        /// <summary>
        /// These two pick the instance type after the combined regex has matched; none of the three
        /// is anchored, so the token only has to contain the pattern.
        /// </summary>
        private readonly Regex kvsRegex = new Regex(@"(?i)kvs(?-i)\d+");
        private readonly Regex minOrbRegex = new Regex(@"(?i)orb(?-i)\d+");
        /// <summary>
        /// Instances keyed by the name token of their init message, such as kvs1; nothing here
        /// removes entries, so a reconnecting terminal with the same name reuses its instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, IPluginInstance> instances = new ConcurrentDictionary<string, IPluginInstance>();
        /// <summary>
        /// Guards the one-time service initialization in ConnectedHandler.
        /// </summary>
        private readonly object initLocker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageProcessor"/> class.
        /// </summary>
        /// <param name="settingsPlugin">
        /// The settings client lightning. 
        /// </param>
        public MessageProcessor(ISettingsKvs settingsPlugin, IEventViewerHelper eventViewerHelper, ILog logger)
        {
            this.settingsPlugin = settingsPlugin;
            // Operations and notifications are read from the static PluginContext at construction
            // time.
            operationService = PluginContext.Operations;
            var notificationService = PluginContext.Notifications;

            this.eventViewerHelper = eventViewerHelper;
            this.logger = logger;

            var pathToAssembly = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            logger.Info($"pathToAssembly = \"{pathToAssembly}\"");

            // The main terminal service is created first because the external operation service,
            // the balancer plugin service and the loading-status checker below all take it.
            mainTerminalService = new MainTerminalService(settingsPlugin.MainTerminalSettings, logger);
            externalOperationService = new ExternalOperationService(mainTerminalService, logger);
            fiscalStateService = new FiscalStateService(settingsPlugin.CloseFiscalSessionModuleId, externalOperationService, logger, eventViewerHelper);
            routePluginService = new BalancerPluginService(this.settingsPlugin.BalancerSettings.BalancerModuleId, externalOperationService, logger, mainTerminalService);
            globalChecker = LoadingStatusConfiguration.BuildGlobalChecker(mainTerminalService, settingsPlugin, 
                                                                         eventViewerHelper, logger.CurrentLogger);
            globalChecker.StartProcessing();
            // The notification service receives this processor as its owner argument, and the
            // external data service created next receives it in turn.
            balancerNotificationService = new BalancerNotificationService(this, eventViewerHelper, logger);

            externalDataHelper = new ExternalDataService(logger, operationService, balancerNotificationService);

            var swatch = new Stopwatch();

            // Storage is connected and ClearData is run before the kitchen mapper and kitchen
            // order service are built on it; both steps are timed for the log.
            storageService = new StorageService(settingsPlugin.KvsDbAbsolutePath, settingsPlugin.PluginSettings.TimespanWhenRecordObsolete, logger, operationService);
            swatch.Start();
            storageService.Connect();
            swatch.Stop();
            logger.Info($"storageService.Connect() end took {swatch.ElapsedMilliseconds}");
            swatch.Restart();
            storageService.ClearData();
            swatch.Stop();
            logger.Info($"storageService.ClearData() end took {swatch.ElapsedMilliseconds}");

            kitchenMapper = new KitchenMapperService(operationService, logger, externalDataHelper, settingsPlugin, storageService, notificationService);
            kitchenOrderService = new KitchenOrderService(logger, notificationService, kitchenMapper, storageService, this, externalDataHelper); 

            // The pipe server writes to its own named logger, separate from the plugin logger.
            var pipeLogger = LogManager.GetLogger("LightningPipesServer");
            pipeLogger.Info($"Create logger at \"{DateTime.Now}\"");
            
            var server = new PipeServer("VitMessageKvsFromFront", ServerStreamFactory.CreateNamedPipeServer, pipeLogger);

            // The communicator starts only after every service above exists, since its four
            // callbacks (commands, connect, disconnect, send error) use them.
            communicator = new CommunicatorServer(WaitForCommand, ConnectedHandler, DisconnectedHandler, SendMessageErrorHandler, server, logger.CurrentLogger);
            communicator.Start();

            if (balancerNotificationService != null)
            {
                // Balancer kitchen order changes go straight to the kitchen order service; Dispose
                // detaches this same handler.
                balancerNotificationService.KitchenOrderChanged += kitchenOrderService.Update;
            }

            // The debug value is in minutes; zero or a negative value leaves the local fiscal
            // state timer off.
            if (settingsPlugin.DebugFiscalStateUpdateTime > 0)
            {
                StartUpdateFiscalStateLocal(settingsPlugin.DebugFiscalStateUpdateTime);
            }

            // Debug option that drops the pipe communicator once, two minutes after start.
            if (settingsPlugin.DebugPluginConnection)
            {
                logger.Info("Start debugging plugin connection disable");
                StartDisablePluginTimer();
            }
        }

        private void SendMessageErrorHandler(object sender, string clienId, Exception e)
        {
            logger?.Error(e.Message);
            // A failed send drops the services of the client's instance (instances are keyed by
            // name) but keeps the instance registered for a later reconnect.
            foreach (var instance in instances.Values.Where(i => i.GetClientId() == clienId))
            {
                instance.ClearInstanceService();
            }

        }

        /// <summary>
        /// Forgets the client id and detaches the bound KVS instance from fiscal state and main
        /// terminal events, so it gets no pushes while disconnected. The instance stays in the
        /// dictionary and is subscribed again when an init message for its name arrives. Only the
        /// first instance bound to this client id is handled.
        /// </summary>
        private void DisconnectedHandler(object sender, string clientId)
        {
            logger.Info("MessageProcessor:PipeServer_ClientDisconnectedEvent.");
            // A missing id is only logged; the instance cleanup below still runs.
            if (!namePipeClientsMap.TryRemove(clientId, out var _))
            {
                logger.Error($@"Failed to remove ClientId {clientId} from the client list.");
            }

            // FirstOrDefault over the dictionary yields a default pair with a null Value when no
            // instance is bound to this client.
            var pluginInstance = instances.FirstOrDefault(inst => inst.Value.GetClientId() == clientId);
            if (pluginInstance.Value != null)
            {
                var kVSInstance = pluginInstance.Value as IKvsPluginInstance;
                if (kVSInstance != null)
                {
                    fiscalStateService.FiscalStateUpdated -= kVSInstance.FiscalStateUpdated;
                    mainTerminalService.MainTerminalConnected -= kVSInstance.MainTerminalConnected;
                }


                // ClearInstanceService runs for any instance type, KVS or mini orb, while event
                // unsubscription applies only to KVS instances.
                pluginInstance.Value.ClearInstanceService();
            }
        }

        /// <summary>
        /// Registers the client and, on the first successful connection only, initializes the main
        /// terminal service, the fiscal state service and the kitchen order service, in that order.
        /// </summary>
        private void ConnectedHandler(object sender, string clientId)
        {
            logger.Info($@"MessageProcessor:PipeServer_ClientConnectedEvent ClientId: {clientId}.");
            if (!namePipeClientsMap.TryAdd(clientId, 0))
            {
                logger.Error($@"Failed to add ClientId {clientId} to the client list.");
                return;
            }
            // Double-checked lock: the outer test skips locking once initialization is done, and
            // the inner test stops a thread that waited on the lock from initializing a second
            // time.
            if (!initServices)
            {
                lock (initLocker)
                {
                    if (!initServices)
                    {
                        // The flag is set before the calls, so if one of them throws,
                        // initialization is not attempted again on later connections.
                        initServices = true;
                        var swatch = new Stopwatch();

                        swatch.Restart();
                        logger.Info("externalOperationService.Init() start");
                        mainTerminalService.Init();
                        swatch.Stop();
                        logger.Info($"externalOperationService.Init() took {swatch.ElapsedMilliseconds}");
                        swatch.Restart();
                        logger.Info("fiscalStateService.Init() end start");
                        fiscalStateService.Init();
                        swatch.Stop();
                        logger.Info($"fiscalStateService.Init() end took {swatch.ElapsedMilliseconds}");
                        swatch.Restart();
                        logger.Info("kitchenOrderService.Activated() end start");
                        kitchenOrderService.Activated();
                        swatch.Stop();
                        logger.Info($"kitchenOrderService.Activated() end took {swatch.ElapsedMilliseconds}");
                    }
                }
            }
        }

        /// <summary>
        /// The wait for command.
        /// </summary>
        private void WaitForCommand(string clientId, string message)
        {
            if(string.IsNullOrEmpty(message))
            {
                return;
            }
            logger.Trace("Get message: " + message);

            // Example: "kvs12 {cfg}" gives index 5 and name "kvs12". With no space the index is
            // -1, and with a leading space it is 0; in both cases name is the whole message.
            var index = message.IndexOf(' ');
            string name = (index > 0) ? message.Substring(0, index) : message;

            if (!regex.IsMatch(name))
            {
                // Если сообщение не является инициализацией экземпляра, оно передаётся экземпляру,
                // связанному с клиентом; для команд Cmd_Tran и Cmd_MoneyTran в лог пишется номер заказа
                var instance = instances.ToArray().FirstOrDefault(inst => inst.Value.GetClientId() == clientId);
                if (instance.Key != null)
                {
                    // Cmd_Tran and Cmd_MoneyTran are matched by prefix, and the second
                    // space-separated part is logged as the order id; the message itself is
                    // forwarded unchanged below.
                    if (message.StartsWith(IdOperations.Cmd_Tran.ToString()))
                    {
                        var messageParts = message.Split(' ');
                        if (messageParts.Length > 1)
                        {
                            logger?.StructureLoggingInfo("Get {Action} for order {OrderId} for terminal {Terminal}",
                                IdOperations.Cmd_Tran.ToString(), messageParts[1], instance.Key);
                        }
                    }
                    else if (message.StartsWith(IdOperations.Cmd_MoneyTran.ToString()))
                    {
                        var messageParts = message.Split(' ');
                        if (messageParts.Length > 1)
                        {
                            logger?.StructureLoggingInfo("Get {Action} for order {OrderId} for terminal {Terminal}",
                                IdOperations.Cmd_MoneyTran.ToString(), messageParts[1], instance.Key);
                        }
                    }
                }

                // With no instance bound to the client, Value is null and the message is dropped
                // without a reply.
                instance.Value?.WaitForCommand(message);

                return;
            }

            // взятие параметров инициализации для экземпляра
            var instanceName = message.Substring(index + 1, message.Length - (index + 1));
            // The reply stays empty if initialization throws; the client is still answered below.
            var result = string.Empty;

            try
            {
                // проверка, что пришло сообщение и установления соединения
                if (!string.IsNullOrEmpty(message))
                {
                    Stopwatch swatch = null;
                    // The stopwatch exists only when trace logging is on; the null-conditional
                    // calls skip timing otherwise.
                    if (logger.IsTraceEnabled)
                    {
                        swatch = new Stopwatch();
                    }

                    if (kvsRegex.IsMatch(name))
                    {
                        swatch?.Restart();
                        logger.Trace("InitializeKvsInstance start");
                        CreateOrInitializeKvsInstance(name, clientId, instanceName);
                        swatch?.Stop();
                        logger.Trace($"InitializeKvsInstance took {swatch?.ElapsedMilliseconds}");
                    }
                    else if (minOrbRegex.IsMatch(name))
                    {
                        swatch?.Restart();
                        logger.Trace("InitializeKvsInstance start");
                        CreateOrInitializeMiniOrbInstance(name, clientId, instanceName);
                        swatch?.Stop();
                        logger.Trace($"InitializeMinOrbInstance took {swatch?.ElapsedMilliseconds}");
                    }
                    else
                    {
                        logger.Error($"Unknown instance type: {name}");
                    }

                    // Reached after either branch or the unknown-type log, so any init that does
                    // not throw replies "Init OK".
                    result = "Init OK";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            logger.Info("Result: " + result);
            // Each init message is answered to the sending client with either "Init OK" or an
            // empty string.
            communicator.Send(clientId, result);
        }

        #region IDisposable Support
        /// <summary>
        /// Disposes all instances first, then storage and the pipe communicator, then detaches the
        /// balancer handler before disposing that service, and finally the remaining services and
        /// the debug timers.
        /// </summary>
        public void Dispose()
        {
            logger.Info("My dispose");
            foreach (var pair in instances)
            {
                pair.Value.Dispose();
            }

            storageService?.Dispose();
            communicator?.Dispose();

            if (balancerNotificationService != null)
            {
                balancerNotificationService.KitchenOrderChanged -= kitchenOrderService.Update;
                balancerNotificationService.Dispose();
            }

            kitchenOrderService?.Dispose();
            kitchenMapper?.Dispose();
            updateFiscalStateTimer?.Stop();
            updateFiscalStateTimer?.Dispose();
            pluginConnectionDisableTimer?.Stop();
            pluginConnectionDisableTimer?.Dispose();
            mainTerminalService?.Dispose();
            fiscalStateService?.Dispose();
        }
        #endregion

        #region IOwnerInstance realisation

        /// <summary>
        /// Lets every KVS instance decide whether to drop the order (flag false). It then removes
        /// the balancer's order data when routing data is present and lists no actions; null
        /// routing data skips the removal.
        /// </summary>
        public void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto)
        {
            foreach (var pair in instances)
            {
                var kvsInstance = pair.Value as IKvsPluginInstance;
                if (kvsInstance != null)
                {
                    kvsInstance.DeleteIfNeedOrder(order, routingDataDto, false);
                }
            }

            if(routingDataDto != null &&!routingDataDto.actions.Any())
            {
                RemoveKitchenOrderData(order.Id, routingDataDto);
            }
        }
        #endregion

        #region IRemoverInstance realisation

        /// <summary>
        /// Pushes the order only to KVS instances that the mapper says should show it, judged by
        /// the order's routing data and the instance name; mini orb instances are skipped.
        /// </summary>
        public void UpdateOrder(Lightning.KVS.Domain.Dto.KitchenOrder.KvsOrderDto orderDto)
        {
            foreach (var pair in instances)
            {
                if (pair.Value is IKvsPluginInstance kvsInstance && kitchenMapper.IsTerminalForShowOrder(orderDto.RoutingData, kvsInstance.GetInstanceName()))
                {
                    kvsInstance.UpdateOrder(orderDto);
                }
            }
        }

        public void HideRecentBumpedOrder(IKitchenOrder order, KitchenOrderDataDto data, string terminalCode,
            string role)
        {
            // The balancer plugin service chooses the terminal codes from the routing data, the
            // bumping terminal and its role.
            var terminalsToHide = routePluginService.GetTerminalsToHide(data, terminalCode, role);
            foreach (var terminal in terminalsToHide)
            {
                // Each code that names a registered KVS instance gets DeleteIfNeedOrder with no
                // routing data and the flag true; unknown codes and mini orb instances are
                // ignored.
                if (instances.ContainsKey(terminal))
                {
                    var instance = instances[terminal] as IKvsPluginInstance;
                    instance?.DeleteIfNeedOrder(order, null, true);
                }
            }
        }


        #endregion

        #region Creating instances

        /// <summary>
        /// Creates or reinitializes the KVS instance.
        /// </summary>
        /// <param name="instanceName">
        /// The instance name.
        /// </param>
        /// <param name="clientId">
        /// The client id.
        /// </param>
        /// <param name="settings">
        /// The settings.
        /// </param>
        private void CreateOrInitializeKvsInstance(string instanceName, string clientId, string settings)
        {
            var isNewInstance = false;
            // isNewInstance is set inside the factory, which GetOrAdd calls only when the name is
            // not yet present.
            var instance =  instances.GetOrAdd(instanceName, _ =>
            {
                isNewInstance = true;
                return new LightningKVSPluginInstance(
                    instanceName,
                    clientId,
                    settings,
                    settingsPlugin,
                    routePluginService,
                    communicator,
                    logger,
                    operationService,
                    externalDataHelper,
                    kitchenMapper,
                    storageService,
                    fiscalStateService,
                    this,
                    globalChecker,
                eventViewerHelper);
            })  as IKvsPluginInstance;

            if (!isNewInstance)
            {
                fiscalStateService.FiscalStateUpdated -= instance.FiscalStateUpdated;
                mainTerminalService.MainTerminalConnected -= instance.MainTerminalConnected;
                // The existing instance is reused and given the settings and client id from this
                // message.
                instance.UpdateInfo(settings, clientId);
            }

            fiscalStateService.FiscalStateUpdated += instance.FiscalStateUpdated;
            mainTerminalService.MainTerminalConnected += instance.MainTerminalConnected;
        }


        /// <summary>
        /// Same registration by name as for KVS, but no events are subscribed here; the mini orb
        /// instance is handed the services it uses directly, and an existing one only gets the new
        /// settings and client id.
        /// </summary>
        private void CreateOrInitializeMiniOrbInstance(string instanceName, string clientId, string settings)
        {
            var isNewInstance = false;
            var instance = instances.GetOrAdd(instanceName, _ =>
            {
                isNewInstance = true;
                return new LightningMiniOrbPluginInstance(
                    instanceName,
                    clientId,
                    settings,
                    this.settingsPlugin,
                    this.communicator,
                    this.routePluginService,
                    this.logger,
                    this.operationService,
                    this.externalOperationService,
                    this.eventViewerHelper,
                    this.fiscalStateService,
                    this.globalChecker,
                    this.balancerNotificationService,
                    this);
            });

            if (!isNewInstance)
            {
                instance.UpdateInfo(settings, clientId);
            }
        }

        #endregion

        /// <summary>
        /// Unlike the order updates above, this reaches every instance, KVS and mini orb alike.
        /// </summary>
        public void DeleteOrderById(Guid orderId)
        {
            foreach (var pair in instances)
            {
                pair.Value.DeleteOrderById(orderId);
            }
        }

        /// <summary>
        /// Создание таймера локального обновления состояния фискального процесса, 
        /// Предназначен для локальных тестов, в случае если в настройках указан DebugFiscalStateUpdateTime
        /// Под единицей времени - минута
        /// </summary>
        /// <param name="updateTime">Единица времени (минута)</param>
        private void StartUpdateFiscalStateLocal(int updateTime)
        {
            updateFiscalStateTimer = new Timer();
            updateFiscalStateTimer.AutoReset = true;
            updateFiscalStateTimer.Enabled = true;
            // Minutes to milliseconds: a setting of 5 gives 5 * 60 * 1000 = 300000 ms. AutoReset
            // keeps the timer firing at that interval until Dispose stops it.
            updateFiscalStateTimer.Interval = updateTime * 60 * 1000;
            updateFiscalStateTimer.Start();
            updateFiscalStateTimer.Elapsed += TimerUpdateCallback;
        }

        /// <summary>
        /// Создание таймера имитации отключения плагина
        /// </summary>
        private void StartDisablePluginTimer()
        {
            pluginConnectionDisableTimer = new Timer();
            pluginConnectionDisableTimer.AutoReset = true;
            pluginConnectionDisableTimer.Enabled = true;
            // Fixed at 120000 ms, two minutes; the callback stops the timer, so the connection is
            // dropped only once despite AutoReset.
            pluginConnectionDisableTimer.Interval = 60 * 2 * 1000;
            pluginConnectionDisableTimer.Start();
            pluginConnectionDisableTimer.Elapsed += TimerDisablePluginCallback;
        }

        /// <summary>
        /// Отключение плагина иммитация проблемы с коннекшаном
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerDisablePluginCallback(object sender, ElapsedEventArgs e)
        {
            logger.Info("Disable plugin connection");
            // The communicator is disposed here, and nothing in this class creates a new one
            // afterwards.
            communicator?.Dispose();
            pluginConnectionDisableTimer.Stop();
        }

        /// <summary>
        /// Обновление статуса фискального процесса
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerUpdateCallback(object sender, ElapsedEventArgs e)
        {
            logger.Info("Update fiscal state local");
            // Runs on a thread-pool thread at each timer interval, separate from the pipe
            // callbacks.
            fiscalStateService.FiscalStateUpdateForTests();
        }

        /// <summary>
        /// Removes the balancer's data for the order unless one of its actions targets a terminal
        /// code registered here. Example: actions for kvs1 with kvs1 registered keep the data, and
        /// with only kvs2 registered it is removed. Null order data or null actions always lead to
        /// removal.
        /// </summary>
        public void RemoveKitchenOrderData(Guid orderId, KitchenOrderDataDto orderData)
        {
            if (orderData == null)
            {
                balancerNotificationService?.RemoveKitchenOrderData(orderId);
                return;
            }
            var needRemove = false;
            foreach (var instance in instances)
            {
                if (orderData.actions?.Any(action => action.terminalCode == instance.Key) == true)
                {
                    needRemove = true;
                }
            }
            if (!needRemove)
            {
                balancerNotificationService?.RemoveKitchenOrderData(orderId);
            }
        }
    }
}
