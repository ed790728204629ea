/*
 * Keeps running average preparation times for one kitchen terminal, both for the current clock
 * hour and for the open fiscal day, and pushes the shared result object to subscribers through
 * AverageChanged. Bumped orders come in through UpdateData and go into a blocking queue.
 * StartUpdateAverageTime loads the fiscal state, starts a background worker that drains the queue,
 * and starts a one-second timer that clears the hourly figures when the clock hour changes. The
 * worker waits for ChangeTerminalSettings, replays stored bump records, then averages each order
 * either per item (roles DRKDES and MFY) or per whole order. A dictionary of recently averaged
 * orders, pruned after an hour, stops the same order or item from being counted twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Timer = System.Timers.Timer;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    /// <summary>
    /// Implements IDisposable so that Dispose can stop the queue, the token, the timer and the
    /// worker task in a fixed order before releasing them.
    /// </summary>
    public class AverageCalculationService : IAverageCalculationService, IDisposable
    {
        /// <summary>
        /// Filled by UpdateData and drained by AverageWorker. The worker puts an order back at the
        /// end when terminal settings are still null.
        /// </summary>
        private readonly BlockingCollection<IKitchenOrder> ordersToAverage =
            new BlockingCollection<IKitchenOrder>();

        /// <summary>
        /// Orders already averaged, keyed by order id. Per-item roles also keep the item snapshot
        /// here. ClearOldLastUpdated drops entries older than ClearTimeout before each queued order
        /// is processed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderShortInfo> lastAveragedOrders =
            new ConcurrentDictionary<Guid, OrderShortInfo>();

        private bool _disposed;
        private readonly ILog logger;
        /// <summary>
        /// Token from cancellationSource. It is passed to queue Add/Take, to the worker task and to
        /// the settings wait, so one Cancel in Dispose breaks all of them.
        /// </summary>
        private readonly CancellationToken cancellationToken;
        private readonly CancellationTokenSource cancellationSource;
        private readonly IExternalDataHelper externalDataHelper;
        private bool isAverageWorkerStarted;

        public event EventHandler<AverageResult> AverageChanged;

        /// <summary>
        /// The single result instance. GetCurrentAverageResult returns it and SendCurrentAverage
        /// passes it, so readers see later changes in place. CurrentPeriodTime marks which clock
        /// hour the hourly counters belong to.
        /// </summary>
        private readonly AverageItemsResult currentAverageResult = new AverageItemsResult
        {
            CurrentPeriodTime = DateTime.Now
        };

        private Timer averageCalculationTimer;
        private TerminalSettings terminalSettings;
        private readonly IKitchenMapper kitchenMapper;
        private readonly IStorageService storageService;
        /// <summary>
        /// Holds the open date while the fiscal day is open and null after a close. Items and
        /// orders are counted only if they were bumped after it.
        /// </summary>
        private DateTime? fiscalStateDate;
        private bool fiscalStateOpened;
        /// <summary>
        /// Set on the first FiscalStateUpdated call. Until then the worker will not take orders
        /// from the queue.
        /// </summary>
        private bool fiscalStateInited;
        private readonly IFiscalStateService fiscalStateService;
        private bool debugEnabled;
        /// <summary>
        /// Age in minutes after which an entry in lastAveragedOrders is removed. The comparison is
        /// strict, so an entry aged exactly 60 minutes stays.
        /// </summary>
        private const int ClearTimeout = 60; //in minutes
        /// <summary>
        /// When true, GetFiscalState reads only local storage and does not ask fiscalStateService
        /// for the terminal's state.
        /// </summary>
        private bool onlyLocalFiscalDate;

        /// <summary>
        /// Write-off reasons that block averaging. An order whose WriteOffData equals one of these
        /// values, ignoring case under the current culture, is not counted.
        /// </summary>
        private List<ExcludeCalculationAverage> excludeCalculationAverageList =
            new List<ExcludeCalculationAverage>();

        private Task averageWorkerTask;

        private readonly object averageResultLock = new object();

        /// <summary>
        /// Set by ChangeTerminalSettings. AverageWorker blocks on it before replaying old bump
        /// info, so the replay has a terminal code and role to work with.
        /// </summary>
        private readonly ManualResetEventSlim terminalSettingsReady = new ManualResetEventSlim(false);

        /// <summary>
        /// Only stores dependencies and flags. No worker, timer or fiscal lookup starts until
        /// StartUpdateAverageTime is called.
        /// </summary>
        public AverageCalculationService(
            ILog logger, IExternalDataHelper externalDataHelper, IKitchenMapper kitchenMapper,
            IStorageService storageService,
            IFiscalStateService fiscalStateService,
            bool isDebugEnabled, bool isOnlyLocalFiscalState)
        {
            this.logger = logger;
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
            this.externalDataHelper = externalDataHelper;
            this.kitchenMapper = kitchenMapper;
            this.storageService = storageService;
            this.fiscalStateService = fiscalStateService;
            debugEnabled = isDebugEnabled;
            onlyLocalFiscalDate = isOnlyLocalFiscalState;
        }

        public void ChangeAverageDebug(bool isDebugEnabled)
        {
            debugEnabled = isDebugEnabled;
        }

        /// <summary>
        /// Swaps in a fresh list holding the given entries instead of editing the old one. A
        /// CalculateAverage already enumerating the old list keeps working on it. Null or empty
        /// input leaves an empty list, so no order is excluded by write-off after such a call.
        /// </summary>
        public void ChangeAllowedWriteOffToAverage(List<ExcludeCalculationAverage> newExcludeCalculationAverageList)
        {
            if (excludeCalculationAverageList == null)
            {
                excludeCalculationAverageList = new List<ExcludeCalculationAverage>();
            }

            var updatedExcludeList = new List<ExcludeCalculationAverage>();
            //проверяем new list на null или пустой список
            if (newExcludeCalculationAverageList == null || !newExcludeCalculationAverageList.Any())
            {
                excludeCalculationAverageList = updatedExcludeList;
                return;
            }

            updatedExcludeList.AddRange(newExcludeCalculationAverageList);
            excludeCalculationAverageList = updatedExcludeList;
        }

        /// <summary>
        /// With needSaveState the state is stored first. A state dated DateTime.MinValue is not
        /// stored: it triggers GetFiscalState, which calls back here with needSaveState false, and
        /// this call stops. An "open" type records the open date and "close" clears it, both
        /// compared ignoring case. Any other type leaves both fields as they were. In every path
        /// that gets past the save step, both hourly and daily counters are zeroed and the zeroed
        /// result is sent.
        /// </summary>
        public void FiscalStateUpdated(FiscalState state, bool needSaveState = false)
        {
            if (needSaveState)
            {
                logger.Info($"Get new fiscal state {state.type} {state.Id}");
                if (state.date == DateTime.MinValue)
                {
                    GetFiscalState();
                    return;
                }

                storageService.UpdateFiscalState(state);
            }

            // This flag is what lets IsTerminalInited release the worker loop.
            if (!fiscalStateInited)
            {
                fiscalStateInited = true;
            }

            if (string.Equals(state.type, "open", StringComparison.CurrentCultureIgnoreCase))
            {
                fiscalStateOpened = true;
                fiscalStateDate = state.date;
            }
            else if (string.Equals(state.type, "close", StringComparison.CurrentCultureIgnoreCase))
            {
                fiscalStateOpened = false;
                fiscalStateDate = null;
            }

            ClearCurrentAverageResultByBusinessDay();
            ClearCurrentAverageResultByHour();
            SendCurrentAverage();
        }

        /// <summary>
        /// Zeroes the hourly counters and moves CurrentPeriodTime to now, so the new hour starts
        /// empty. The daily counters are left untouched.
        /// </summary>
        private void ClearCurrentAverageResultByHour()
        {
            lock (averageResultLock)
            {
                currentAverageResult.OrdersCount = 0;
                currentAverageResult.CurrentPeriodTime = DateTime.Now;
                currentAverageResult.ResultAverageByHour = 0;
                currentAverageResult.TimeSum = 0;
                currentAverageResult.TotalItems = 0;
            }
        }

        /// <summary>
        /// Zeroes only the fiscal-day counters. The hourly period time is not moved.
        /// </summary>
        private void ClearCurrentAverageResultByBusinessDay()
        {
            lock (averageResultLock)
            {
                currentAverageResult.TotalItemsByBusinessDay = 0;
                currentAverageResult.TimeSumByBusinessDay = 0;
                currentAverageResult.OrdersCountByBusinessDay = 0;
                currentAverageResult.ResultAverageByBusinessDay = 0;
            }
        }

        /// <summary>
        /// Null orders are ignored. Add throws once Dispose has called CompleteAdding or cancelled
        /// the token; that error is logged here rather than passed on to the caller.
        /// </summary>
        public void UpdateData(IKitchenOrder order)
        {
            if (order == null)
            {
                return;
            }

            logger.Info($"Get bumped order {order.Id} from terminal {terminalSettings?.Code}");
            try
            {
                ordersToAverage.Add(order, cancellationToken);
            }
            catch (Exception exception)
            {
                logger.Error($"[AverageCalculationService.UpdateData] ordersToAverage.Add(order) return error {exception}");
            }
        }

        /// <summary>
        /// newTerminalSettings must not be null, because its Code is read straight away. The event
        /// stays set after the first call, so later calls only replace the settings that the worker
        /// reads.
        /// </summary>
        public void ChangeTerminalSettings(TerminalSettings newTerminalSettings)
        {
            terminalSettings = newTerminalSettings;
            if (!string.Equals(currentAverageResult.Terminal, terminalSettings.Code,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                currentAverageResult.Terminal = terminalSettings.Code;
            }

            terminalSettingsReady.Set();
        }

        /// <summary>
        /// Resends the current result to subscribers without recalculating anything.
        /// </summary>
        public void RecentExistingData()
        {
            SendCurrentAverage();
        }

        /// <summary>
        /// Returns the live shared instance, not a copy. Its fields change under averageResultLock
        /// while callers hold it.
        /// </summary>
        public AverageItemsResult GetCurrentAverageResult()
        {
            return currentAverageResult;
        }

        /// <summary>
        /// Only the first call starts anything; later calls return at once. The fiscal state is
        /// fetched synchronously first, so the worker may find fiscalStateInited already set and
        /// skip its retry delay.
        /// </summary>
        public void StartUpdateAverageTime()
        {
            if (isAverageWorkerStarted)
            {
                return;
            }
            //запрашиваем статус фискального дня
            GetFiscalState();
            isAverageWorkerStarted = true;
            // The token here only keeps the task from starting if cancellation already happened.
            // The loop itself watches the same token.
            averageWorkerTask = Task.Factory.StartNew(AverageWorker, cancellationToken);
            // Fires every 1000 ms on a thread-pool thread, alongside the worker. Through
            // TimerCallback it clears hourly counters once the clock hour changes.
            averageCalculationTimer = new Timer
            {
                AutoReset = true,
                Enabled = true,
                Interval = 1000
            };
            averageCalculationTimer.Start();
            averageCalculationTimer.Elapsed += TimerCallback;
        }

        /// <summary>
        /// In local-only mode the stored state is read. If nothing is stored,
        /// fiscalStateService.FiscalStateUpdateForTests is called and state stays null, so nothing
        /// is applied on this call. Otherwise the service is asked for the terminal's state, with a
        /// possibly null code if settings are not set yet, and a non-null answer is saved. Any
        /// exception falls back to the stored state. A found state is applied without being saved
        /// again.
        /// </summary>
        private void GetFiscalState()
        {
            FiscalState state;
            //проверяем установлен ли флаг получения статуса фискального дня
            try
            {
                if (onlyLocalFiscalDate)
                {
                    state = storageService.GetFiscalState();
                    if (state == null)
                    {
                        logger.Info("[AverageCalculationService:GetFiscalState] Update fiscal state local");
                        fiscalStateService.FiscalStateUpdateForTests();
                    }
                }
                else
                {
                    //на случай если не успели создаться настройки терминала
                    state = fiscalStateService.GetFiscalState(terminalSettings?.Code);
                    if (state != null)
                    {
                        storageService.UpdateFiscalState(state);
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"[AverageCalculationService.StartUpdateAverageTime] fiscalStateService.GetFiscalState return error {exception.Message}.");
                logger.Error("[AverageCalculationService.StartUpdateAverageTime] set fiscal state from db");
                state = storageService.GetFiscalState();
            }

            if (state != null)
            {
                FiscalStateUpdated(state, false);
            }
        }

        /// <summary>
        /// Timer thread entry point. It can run at the same moment as the worker's averaging.
        /// </summary>
        private void TimerCallback(object o, ElapsedEventArgs e)
        {
            SyncCurrentAverageResult();
        }

        /// <summary>
        /// Compares only the hour-of-day numbers. At 14:05 with a period started at 13:59, the
        /// hours are 14 and 13, so the hourly counters are cleared and sent. At 14:05 with a period
        /// of 14:00, nothing happens. The day is not compared, so a period from 14:xx on an earlier
        /// day also counts as the same hour.
        /// </summary>
        private void SyncCurrentAverageResult()
        {
            if (DateTime.Now.TimeOfDay.Hours == currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours)
            {
                return;
            }

            ClearCurrentAverageResultByHour();
            SendCurrentAverage();
        }

        /// <summary>
        /// Waits for terminal settings, replays stored bumps, and then loops until cancelled. Each
        /// pass holds back while the fiscal state is unknown, blocks on Take, prunes old entries,
        /// reads the plugin state and averages. A failure inside one pass is logged and the loop
        /// goes on. Cancellation makes Take or the wait throw OperationCanceledException, which is
        /// logged, and then the while condition ends the loop.
        /// </summary>
        private void AverageWorker()
        {
            //счетчки попыток проверки статуса фискального дня
            var timeSleepIfFiscalStateWasNotGetted = 0;
            logger.Info("[AverageCalculationService.AverageWorker] starting...");
            try
            {
                //при запуске усредняем информацию с прошлой работы KVS по среднему времяни
                terminalSettingsReady.Wait(cancellationToken);
                // Runs once per worker start, so counters include orders bumped before a restart
                // that are still in storage.
                AverageOldBumpInfo();
            }
            catch (Exception e)
            {
                logger.Error(e, $"[AverageCalculationService.AverageWorker] AverageOldBumpInfo get error {e.Message}");
            }

            // Each pass handles at most one order. The loop also exits when cancellation happens
            // during a Take.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    //проверяем инициализирован ли терминал(задержка только не инициализированное состояние фискального дня)
                    if (!IsTerminalInited(ref timeSleepIfFiscalStateWasNotGetted))
                    {
                        // Skipping Take here leaves every queued order in place until a fiscal
                        // state has been applied.
                        continue;
                    }

                    //берем заказ из коллекции
                    var order = ordersToAverage.Take(cancellationToken);
                    // UpdateData never queues null, so this only guards the loop.
                    if (order == null)
                    {
                        continue;
                    }

                    //чистим старую коллекцию
                    ClearOldLastUpdated();
                    //получаем все плагинные даннные для заказ для текущего терминала
                    var allExternalData = externalDataHelper.GetAllOrderExternalData(order);
                    //получаем данные о состояниях заказа
                    var state = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderStates>(
                        order.Id, allExternalData,
                        "Brarovo.Front.Api.KDSBalancePlugin.States");
                    // Orders without plugin state data are dropped, not queued again.
                    if (state == null)
                    {
                        continue;
                    }

                    // Settings can be replaced at any time. The order goes to the back of the
                    // queue and is retried on a later Take.
                    if (terminalSettings == null)
                    {
                        //отправляем заказ на проверку снова
                        ordersToAverage.Add(order, cancellationToken);
                        continue;
                    }
                    // Subscribers are notified only when CalculateAverageByKitchenOrder reports
                    // that the counters changed.
                    logger.Info($"[AverageCalculationService.AverageWorker] start update order = {order.Id} for terminal {terminalSettings?.Code}");
                    //записываем информацию по заказу для последующих действий по усреднению
                    if (CalculateAverageByKitchenOrder(order, state, allExternalData))
                    {
                        //пошлем информацию клиенту
                        SendCurrentAverage();
                    }
                }
                catch (EntityNotFoundException e)
                {
                    // An order whose entity is missing is logged and not retried.
                    logger.Error(e, $"[AverageCalculationService.AverageWorker] average worker get EntityNotFoundException {e.Message}");
                }
                catch (OperationCanceledException exception)
                {
                    logger.Warn($"[AverageCalculationService.AverageWorker] Take method has been canceled: {exception}.");
                }
                catch (Exception exception)
                {
                    logger.Error($"[AverageCalculationService.AverageWorker] average worker get error {exception}");
                }
            }
        }

        /// <summary>
        /// Sends the result only when at least one stored bump record exists.
        /// </summary>
        private void AverageOldBumpInfo()
        {
            var bumps = storageService?.GetAllBumpInfo();
            if (bumps == null || !bumps.Any())
            {
                return;
            }

            CalculateAverageByOldValue(bumps);
            SendCurrentAverage();
        }

        /// <summary>
        /// Uses CalculateAverage without an order, so the per-item path does not write bump info
        /// back to storage. The fiscal checks still apply, so only records bumped after the current
        /// open date are counted. The loop stops early on cancellation.
        /// </summary>
        private void CalculateAverageByOldValue(List<BumpInfoData> bumps)
        {
            foreach (var bumpInfoData in bumps)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var states = storageService.GetBumpStates(bumpInfoData.Id);
                if (states != null)
                {
                    logger.Info($"[AverageCalculationService.CalculateAverageByOldValue] start update old bump info = {bumpInfoData.Id} for terminal {terminalSettings?.Code}");
                    //записываем информацию по заказу для последующих действий по усреднению
                    CalculateAverage(bumpInfoData, states);
                }
            }
        }

        /// <summary>
        /// Ids are collected first and removed in a second pass. Example: an entry created at 12:00
        /// is removed by the first order processed after 13:00.
        /// </summary>
        private void ClearOldLastUpdated()
        {
            var currentTime = DateTime.Now;
            var removeIds = new HashSet<Guid>();
            foreach (var keyValuePair in lastAveragedOrders)
            {
                var orderShortInfo = keyValuePair.Value;
                if ((currentTime - orderShortInfo.CreateTime).TotalMinutes >
                    ClearTimeout)
                {
                    removeIds.Add(keyValuePair.Key);
                }
            }

            foreach (var removeId in removeIds)
            {
                lastAveragedOrders.TryRemove(removeId, out _);
            }
        }

        /// <summary>
        /// Returns true once a fiscal state has been applied. Otherwise it sleeps, retries
        /// GetFiscalState and returns false. The delay grows by one second per failed pass and is
        /// capped at 30: 1 s, 2 s, … 30 s, 30 s. The counter goes back to 0 after the first
        /// success.
        /// </summary>
        private bool IsTerminalInited(ref int timeSleepIfFiscalStateWasNotGetted)
        {
            if (!fiscalStateInited)
            {
                if (timeSleepIfFiscalStateWasNotGetted < 30)
                {
                    timeSleepIfFiscalStateWasNotGetted++;
                }

                Thread.Sleep(1000 * timeSleepIfFiscalStateWasNotGetted);
                GetFiscalState();
                logger.Info($"[AverageCalculationService.IsTerminalInited] fiscalStateInited not init for terminal {terminalSettings?.Code}");
                return false;
            }

            if (timeSleepIfFiscalStateWasNotGetted != 0)
            {
                timeSleepIfFiscalStateWasNotGetted = 0;
            }

            return true;
        }

        /// <summary>
        /// Процедура получения информации по заказу и подсчета усреднения по ней
        /// </summary>
        /// <param name="order"> Заказ</param>
        /// <param name="state"> Состояние заказа</param>
        public bool CalculateAverageByKitchenOrder(IKitchenOrder order, KitchenOrderStates state,
            Dictionary<string, string> allExternalData)
        {
            // The `!= true` test treats null Items the same as an empty list.
            if (order.Items?.Any() != true)
            {
                return false;
            }

            //Получаем информацию по bump о заказе
            var data = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, allExternalData,
                "Brarovo.Front.Api.KDSBalancePlugin.Data");
            // Without the plugin data the clear and deleted flags below cannot be synced, so the
            // order is not averaged.
            if (data == null)
            {
                logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] data is null for order = {order.Id} for terminal {terminalSettings?.Code}");
                //исходя из логики плагина баланса будет ошибкой
                return false;
            }

            //Получаем информацию о bump заказа из локального хранилища
            var bumpInfo = storageService.GetBumpInfo(order.Id);
            // Bump info must already be in storage; this method updates it but never creates it.
            if (bumpInfo == null)
            {
                logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] bumpInfo is null for order = {order.Id} for terminal {terminalSettings?.Code}");
                //исходя из логики плагина баланса будет ошибкой
                return false;
            }

            if (state == null)
            {
                logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] state is null for order = {order.Id} for terminal {terminalSettings?.Code}");
                //исходя из логики плагина баланса будет ошибкой
                return false;
            }

            //Получаем информацию о снимке статусов из локального хранилища
            var states = storageService.GetBumpStates(order.Id);
            // The first snapshot for an order is inserted and then read back, so states is always
            // the stored form. Later calls merge the new state into the stored snapshot. The
            // resulting states are what CalculateAverage checks against.
            if (states == null)
            {
                //если не нашли добавляем в бд текущий статус баланса
                storageService.InsertBumpState(order.Id, state);
                states = storageService.GetBumpStates(order.Id);
            }
            else
            {
                //если нашли то обновляем в бд новым статусом
                storageService.UpdateBumpStates(states, state);
            }

            //получили данные по заказу из сторадж
            var orderInfo = storageService.GetOrderInfo(order.Id);
            // The DTO supplies DateForTimer, DateShown and the skip-car flag that decide the start
            // date and whether the order counts at all.
            var orderDto = kitchenMapper.KitchenOrderMapToDto(order, orderInfo, null, terminalSettings);
            if (orderDto == null)
            {
                logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] orderDto is null for order = {order.Id} for terminal {terminalSettings?.Code}");
                return false;
            }

            kitchenMapper.SetOriginName(order, orderDto, terminalSettings, null);
            orderDto.AllExternalData = allExternalData;
            orderDto.DateShown = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData,
                "DATE_SHOWN");
            // Runs after DateShown is read from plugin data, using the terminal role.
            kitchenMapper.SetOrderDateTimeToShownByRole(orderDto, order, terminalSettings.TerminalRole);
            orderDto.IsSkipCar =
                externalDataHelper.IsSkipCarOrder(order.Id, orderDto.AllExternalData);
            //Проверяем есть ли информация о причине списания
            if (orderDto.AllExternalData.ContainsKey("WriteOffPaymentTypeName"))
            {
                // Takes the write-off reason from plugin data only when that key is present.
                orderDto.WriteOffName =
                    orderDto.AllExternalData["WriteOffPaymentTypeName"];
            }

            //обновляем необходимые значения bumpInfo
            //обновляем Clear
            if (data.clear != bumpInfo.Clear)
            {
                // The stored flags follow the plugin data whenever they differ.
                bumpInfo.Clear = data.clear;
            }

            //обновляем Deleted
            if (data.deleted != bumpInfo.Deleted)
            {
                bumpInfo.Deleted = data.deleted;
            }

            //Обновляем StartAverageDate
            GetStartAverageDate(orderDto, bumpInfo);

            // The first processing time becomes the bump time. CalculateByOrder later compares it
            // with the fiscal open date.
            if (bumpInfo.BumpTime == DateTime.MinValue)
            {
                bumpInfo.BumpTime = DateTime.Now;
            }

            //сохраняем в базе и эмулируем агрв для kitchenOrderDto так как в каждом скрине он свой
            storageService.UpdateBumpInfoByKvsOrderDto(orderDto, bumpInfo);
            //синхронизируем текущий счетчик среднего по часу
            SyncCurrentAverageResult();

            //выполняем усреднение по полученным данным
            return CalculateAverage(bumpInfo, states, order);
        }

        /// <summary>
        /// Common gate for live and replayed bumps. It returns true only when counters changed.
        /// Checks run in order: null input, missing start date, skip-car flag, excluded write-off,
        /// then the terminal role. DRKDES and MFY average per item. Any other role averages each
        /// order id once, skips delivery orders that are not mobile, and needs some terminal state
        /// equal to Ready in drive-through mode or Cooked otherwise.
        /// </summary>
        private bool CalculateAverage(BumpInfoData bumpInfo, BumpStates states, IKitchenOrder order = null)
        {
            // Debug output serializes both inputs as XML before any check runs.
            if (debugEnabled)
            {
                //сериализуем данные для лога
                var infoXml = XmlSerializerHelper.Serialize(bumpInfo);
                logger.Info($"current order info {infoXml} for {terminalSettings.Code}");
                var statesXml = XmlSerializerHelper.Serialize(states);
                logger.Info($"current order states {statesXml} for {terminalSettings.Code}");
            }

            // Replayed records can arrive without states; such records are not counted.
            if (bumpInfo == null || states == null)
            {
                logger.Info($"[AverageCalculationService.CalculateAverage] update order not found bumpInfo or states for terminal {terminalSettings.Code}");
                return false;
            }

            logger.Info($"[AverageCalculationService.CalculateAverage] started update order {bumpInfo.Id} for terminal {terminalSettings.Code}");
            // Without a start date no duration can be computed.
            if (!bumpInfo.StartAverageDate.HasValue)
            {
                //если нету даты
                logger.Info($"[AverageCalculationService.CalculateAverage] order {bumpInfo.Id} bumpInfo.StartAverageDate is empty for terminal {terminalSettings.Code}");
                return false;
            }

            if (bumpInfo.IsSkipCar)
            {
                logger.Info($"[AverageCalculationService.CalculateAverage] order {bumpInfo.Id} is skip car for terminal {terminalSettings.Code}");
                return false;
            }

            //проверяем есть ли в конфиге такая причина списания, которая запрещает делать округление
            if (!string.IsNullOrWhiteSpace(bumpInfo.WriteOffData)
                && excludeCalculationAverageList.Any(value => string.Equals(value.Value, bumpInfo.WriteOffData,
                    StringComparison.CurrentCultureIgnoreCase)))
            {
                // Example: stored reason "staff" matches a configured "STAFF" because the
                // comparison ignores case.
                logger.Info($"[AverageCalculationService.CalculateAverage] bumpInfo.WriteOffData is {bumpInfo.WriteOffData} for order {bumpInfo.Id} for terminal {terminalSettings.Code}");
                return false;
            }

            //проверяем заказ готов для позиции
            switch (terminalSettings.TerminalRole)
            {
                // Item-level roles: the per-item path has its own dedupe through the stored item
                // snapshot.
                case "DRKDES":
                case "MFY":
                    if (!CalculateByPositions(bumpInfo, states, order))
                    {
                        return false;
                    }

                    break;
                default:
                    // In order mode any existing entry blocks the order, whatever items it holds,
                    // until the entry is pruned.
                    if (lastAveragedOrders.ContainsKey(bumpInfo.Id))
                    {
                        //если заказ уже был  усреднен ничего не делаем
                        return false;
                    }

                    if (bumpInfo.IsDelivery && !bumpInfo.IsMobile)
                    {
                        return false;
                    }

                    // The target status depends on IsDtMode: Ready in drive-through mode, Cooked
                    // otherwise.
                    var stateValue = terminalSettings.IsDtMode
                        ? KitchenOrderStatus.Ready
                        : KitchenOrderStatus.Cooked;
                    // Rejects when the list exists but no terminal reached the target status. A
                    // null list passes here and is rejected by CalculateByOrder.
                    if (states.states != null && states.states.All(
                        stateByTerminal =>
                            stateByTerminal.state != stateValue))
                    {
                        return false;
                    }

                    if (!CalculateByOrder(bumpInfo, states))
                    {
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Uses DateForTimer when present, else DateShown, else changes nothing. In priority mode
        /// without DateForTimer it returns early and does not fall back to DateShown. An empty
        /// start date is always filled. In priority mode a start date that differs from
        /// DateForTimer, by EqualsDateTimeWithoutMilliseconds, is replaced. Example: stored
        /// 10:00:00 from DateShown, later DateForTimer 10:02:00 with priority gives 10:02:00;
        /// without priority 10:00:00 stays.
        /// </summary>
        private void GetStartAverageDate(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            if (!orderDto.DateForTimer.HasValue && orderDto.DateForTimerPriority)
            {
                return;
            }

            DateTime date;
            if (orderDto.DateForTimer.HasValue)
            {
                if (debugEnabled)
                {
                    logger.Info($"For order {bumpInfo.Id} set totalSecondsCurrentItem with closeDateTime.Value {orderDto.DateForTimer.Value:O} for terminal {terminalSettings.Code}");
                }

                date = orderDto.DateForTimer.Value;
            }
            else if (orderDto.DateShown.HasValue)
            {
                if (debugEnabled)
                {
                    logger.Info($"For order {bumpInfo.Id} set totalSecondsCurrentItem with dateShown.Value {orderDto.DateShown.Value:O} for terminal {terminalSettings.Code}");
                }

                date = orderDto.DateShown.Value;
            }
            else
            {
                return;
            }

            if (!bumpInfo.StartAverageDate.HasValue)
            {
                bumpInfo.StartAverageDate = date;
            }

            //обновляем стартовую дату
            if (orderDto.DateForTimerPriority && !bumpInfo.StartAverageDate.EqualsDateTimeWithoutMilliseconds(date))
            {
                bumpInfo.StartAverageDate = date;
            }
        }

        /// <summary>
        /// Builds the snapshot of this terminal's not-yet-recorded items, stops if it matches the
        /// recorded snapshot, and merges items bumped at the same moment. It then drops items
        /// outside the open fiscal day, sums seconds into hourly and daily totals, and updates
        /// counters under the lock. Last, it records the items in lastAveragedOrders.
        /// </summary>
        private bool CalculateByPositions(BumpInfoData data, BumpStates states, IKitchenOrder order = null)
        {
            if (data.Items?.Any() != true || states.item_states?.Any() != true)
            {
                return false;
            }

            //Получаем информацию о позициях заказа, усреднение которых необходимо
            var itemBumpInfos = GetShortItemsBumpInfo(data, states, order);
            // Empty when every item is deleted, already recorded, lacks an action for this
            // terminal, or has not reached its target status.
            if (itemBumpInfos == null || !itemBumpInfos.Any())
            {
                //если нету позиций ничего не делаем
                logger.Info($"[AverageCalculationService.CalculateByPositions] not found items for average for order {data.Id} for terminal {terminalSettings.Code}");
                return false;
            }

            if (debugEnabled)
            {
                var resultXml = XmlSerializerHelper.Serialize(itemBumpInfos.Values.ToList());
                logger.Info(
                    $"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} items to average {resultXml} for terminal {terminalSettings.Code}");
            }
            //проверяем не обработана ли уже такая информация
            if (CompareOrderItemsInfoWithRecent(itemBumpInfos, data.Id))
            {
                //если информация не изменилась выходим
                logger.Info($"[AverageCalculationService.CalculateByPositions] order {data.Id} {data.OrderNumber} not changed for terminal {terminalSettings.Code}");
                // An unchanged snapshot would double-count the same items, so nothing is added.
                return false;
            }

            //Находим данные позиций сгруппированных по времени bumped
            var resultItemBumpInfos =
                GetShortItemBumpInfosGroupedByBumpTime(itemBumpInfos, data.DateShown);

            if (resultItemBumpInfos == null || !resultItemBumpInfos.Any())
            {
                logger.Info($"[AverageCalculationService.CalculateByPositions] order {data.Id} {data.OrderNumber} items bumped not found for terminal {terminalSettings.Code}");
                // Happens when every group holds only deleted items.
                return false;
            }
            if (debugEnabled)
            {
                var resultXml = XmlSerializerHelper.Serialize(resultItemBumpInfos.Values.ToList());
                logger.Info(
                    $"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} items to average separated {resultXml} for terminal {terminalSettings.Code}");
            }

            // totalSeconds covers only items whose status changed in the current period hour;
            // totalSecondsByBusinessDate covers every surviving item.
            double totalSeconds = 0;
            double totalSecondsByBusinessDate = 0;
            var hourItemBumpInfos = new List<ShortItemBumpInfo>();
            //Распределяем в соответствующие категории (за текущий час и за фскальный день)
            foreach (var itemBumpInfo in resultItemBumpInfos.Values.ToList())
            {
                // Removed items leave the dictionary that feeds the daily call below, so they add
                // neither time nor quantity.
                if (lastAveragedOrders.ContainsKey(data.Id)
                    && lastAveragedOrders[data.Id].Items.ContainsKey(itemBumpInfo.ItemId))
                {
                    logger.Info($"[AverageCalculationService.CalculateByPositions] remove item {itemBumpInfo.ItemId} because current average result contains result for item for terminal {terminalSettings.Code}.");
                    resultItemBumpInfos.Remove(itemBumpInfo.ItemId);
                    continue;
                }

                // A closed fiscal day drops every item, so nothing is counted until the next open.
                if (!fiscalStateOpened)
                {
                    //фискальный день закрыт
                    logger.Info($"[AverageCalculationService.CalculateByPositions] fiscal state is close");
                    resultItemBumpInfos.Remove(itemBumpInfo.ItemId);
                    continue;
                }

                if (!fiscalStateDate.HasValue)
                {
                    //нет информации о последнем дне
                    logger.Info($"[AverageCalculationService.CalculateByPositions] fiscal state date is empty");
                    resultItemBumpInfos.Remove(itemBumpInfo.ItemId);
                    continue;
                }

                // Items bumped at or before the open date belong to an earlier day. Example: open
                // at 08:00, bumped 07:59 is dropped, bumped 08:01 is counted.
                if (fiscalStateDate.Value >= itemBumpInfo.TimeBumped)
                {
                    //информация для другой фискальной даты
                    logger.Info($"[AverageCalculationService.CalculateByPositions] order for another fiscal date");
                    resultItemBumpInfos.Remove(itemBumpInfo.ItemId);
                    continue;
                }

                // Only hour numbers are compared. With a period started at 14:00, a status change
                // at 14:40 counts for the hour and the day, while 13:55 counts for the day only.
                if (itemBumpInfo.StatusChangedTime.TimeOfDay.Hours -
                    currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours == 0)
                {
                    //если время совпадает с текущим то можно
                    totalSeconds += itemBumpInfo.TotalSecondsCurrentItem;
                    hourItemBumpInfos.Add(itemBumpInfo);
                }

                totalSecondsByBusinessDate += itemBumpInfo.TotalSecondsCurrentItem;
            }

            // Both totals are zero when every group was removed or every duration was zero.
            if (totalSeconds == 0 && totalSecondsByBusinessDate == 0)
            {
                return false;
            }

            if (debugEnabled)
            {
                logger.Info($"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} get totalSeconds = {totalSeconds} totalSecondsByBusinessDay = {totalSecondsByBusinessDate} for terminal {terminalSettings.Code}");
            }

            //соберем весь результат в один result
            lock (averageResultLock)
            {
                // The first call adds only the hourly subset; the second adds every surviving item
                // to the daily figures. Example: A has 2 units and 120 s this hour, B has 1 unit
                // and 60 s an hour earlier. Hourly gets +2 items and +120 s; daily gets +3 items
                // and +180 s.
                CalculateAverageByItems(totalSeconds, 0, hourItemBumpInfos, currentAverageResult);
                CalculateAverageByItems(0, totalSecondsByBusinessDate, resultItemBumpInfos.Values.ToList(),
                    currentAverageResult);
            }
            // Records the ungrouped snapshot, including items dropped by the fiscal checks, so
            // those items are skipped until the entry is pruned. An existing entry keeps its
            // original CreateTime, so pruning counts from the first averaging of the order.
            if (lastAveragedOrders.ContainsKey(data.Id))
            {
                foreach (var itemBump in itemBumpInfos)
                {
                    if (!lastAveragedOrders[data.Id].Items.ContainsKey(itemBump.Key))
                    {
                        lastAveragedOrders[data.Id].Items.Add(itemBump.Key, itemBump.Value);
                    }
                }
            }
            else
            {
                lastAveragedOrders.TryAdd(data.Id,
                    new OrderShortInfo { OrderId = data.Id, CreateTime = DateTime.Now, Items = itemBumpInfos });
            }

            return true;
        }

        /// <summary>
        /// Groups items by TimeBumped in ascending order and collapses each group into one entry
        /// keyed by its first non-deleted item. Seconds are the latest StatusChangedTime minus the
        /// earliest CloseDate, or minus dateShown when dateShown is later than that CloseDate.
        /// Example: CloseDates 10:00 and 10:01, status changes 10:05 and 10:06. With dateShown
        /// 10:02 this gives 240 s; without it, 360 s. Null or empty input gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<Guid, ShortItemBumpInfo> GetShortItemBumpInfosGroupedByBumpTime(
            Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, DateTime? dateShown)
        {
            //так как в данном случае мы получили набор информации по позициям сгруппированным по DateClose
            //то отделенных блюд среди них быть не должно

            var orderedItemBumpInfos = itemBumpInfos?.Values?.GroupBy(info => info.TimeBumped)?.OrderBy(item => item.Key)
                .ToList();
            if (orderedItemBumpInfos?.Any() != true)
            {
                return new Dictionary<Guid, ShortItemBumpInfo>();
            }

            var resultDictonary = new Dictionary<Guid, ShortItemBumpInfo>();
            foreach (var itemBumpDictionarys in orderedItemBumpInfos)
            {
                if (!itemBumpDictionarys.Any())
                {
                    continue;
                }

                //ищем первого не удаленного и при этом получаем время  CloseDate как минимальной позиции в группе и 
                //время StatusChangedTime как максимум
                var minCloseDateTime = itemBumpDictionarys.Min(item => item.CloseDate);
                // Min and max are taken over the whole group, deleted items included.
                var maxStatusChangedTime = itemBumpDictionarys.Max(item => item.StatusChangedTime);
                double totalSeconds;
                var conditionForDateShown = false;
                if (dateShown.HasValue && dateShown.Value > minCloseDateTime)
                {
                    conditionForDateShown = true;
                    totalSeconds = maxStatusChangedTime.Subtract(dateShown.Value).TotalSeconds;
                }
                else
                {
                    totalSeconds = maxStatusChangedTime.Subtract(minCloseDateTime).TotalSeconds;
                }

                // Groups made only of deleted items are skipped entirely.
                var position = itemBumpDictionarys.FirstOrDefault(itemBump => !itemBump.Deleted);
                if (position == null)
                {
                    continue;
                }
                
                if (debugEnabled && conditionForDateShown)
                {
                    logger.Info($"For item {position.ItemId} set totalSecondsCurrentItem with dateShown.Value {dateShown.Value:O} for terminal {terminalSettings.Code}");
                }

                // Amount sums the whole group, deleted items included.
                var newItemBump = new ShortItemBumpInfo
                {
                    Amount = itemBumpDictionarys.Sum(item => item.Amount),
                    BumpToStatusCode = position.BumpToStatusCode,
                    CloseDate = minCloseDateTime,
                    Deleted = false,
                    ItemId = position.ItemId,
                    TimeBumped = position.TimeBumped,
                    TotalSecondsCurrentItem = totalSeconds,
                    StatusChangedTime = maxStatusChangedTime
                };
                // Each item belongs to one group and each group yields at most one entry, so keys
                // cannot repeat here.
                resultDictonary.Add(newItemBump.ItemId, newItemBump);
            }

            return resultDictonary;
        }

        /// <summary>
        /// Сравнить информацию о блюдах, чтобы понять не было ли изменений
        /// </summary>
        private bool CompareOrderItemsInfoWithRecent(Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, Guid orderId)
        {
            // Returns true only when the order has a recorded, non-empty item set and
            // OrderShortInfo.CompareItems reports a match. An order with no record, or a record
            // without items, counts as changed.
            if (!lastAveragedOrders.ContainsKey(orderId))
            {
                return false;
            }

            return lastAveragedOrders[orderId].Items.Any() && lastAveragedOrders[orderId].CompareItems(itemBumpInfos);
        }

        /// <summary>
        /// Picks non-deleted items that are not yet recorded and have an action for this terminal,
        /// and that have a state entry whose status code equals the action's bumpToStatusCode.
        /// CloseDate comes from PrintTime and StatusChangedTime from that state's change time. With
        /// an order given, the stamped items are saved so later passes reuse the same TimeBumped.
        /// </summary>
        private Dictionary<Guid, ShortItemBumpInfo> GetShortItemsBumpInfo(BumpInfoData data, KitchenOrderStates state,
            IKitchenOrder order = null)
        {
            var itemBumpInfos = new Dictionary<Guid, ShortItemBumpInfo>();
            // One timestamp for the whole pass, so items first seen together share TimeBumped and
            // later fall into one group.
            var currentTime = DateTime.Now;

            foreach (var item in data.Items)
            {
                if (item.deleted)
                {
                    //не распределяем удаленные позиции, бамп которых был добавлен отдельно
                    continue;
                }

                if (lastAveragedOrders.ContainsKey(data.Id) && lastAveragedOrders[data.Id].Items.ContainsKey(item.id))
                {
                    continue;
                }

                var itemAction =
                    item.actions.FirstOrDefault(action => action.terminalCode == terminalSettings.Code);

                if (itemAction == null)
                {
                    continue;
                }

                //для позиции задаем дату когда она была отбамплена
                if (!item.TimeBumped.HasValue)
                {
                    // Stamped only once; the saved value becomes the grouping key on every later
                    // pass.
                    item.TimeBumped = currentTime;
                }

                //ищем дату закрытия у LB.states
                var itemStateInfo = state.item_states
                    ?.FirstOrDefault(stateInfo => stateInfo.id == item.id);
                // The terminal state enum is cast to int to match the action's numeric status
                // code.
                var itemStateInfoForTerminal = itemStateInfo?.states
                    ?.FirstOrDefault(terminalState =>
                        (int)terminalState.state == itemAction.bumpToStatusCode);
                // An item that has not reached its target status is left for a later pass.
                if (itemStateInfoForTerminal == null)
                {
                    continue;
                }

                var shortItemBumpInfo = new ShortItemBumpInfo
                {
                    ItemId = item.id,
                    BumpToStatusCode = itemAction.bumpToStatusCode,
                    Deleted = item.deleted,
                    Amount = item.Amount,
                    CloseDate = item.PrintTime,
                    StatusChangedTime = itemStateInfoForTerminal.changed
                };
                // For a repeated item id the first entry is kept. TimeBumped is set after Add on
                // the same object, so the stored entry still gets it.
                if (!itemBumpInfos.ContainsKey(item.id))
                {
                    itemBumpInfos.Add(shortItemBumpInfo.ItemId, shortItemBumpInfo);
                }

                if (item.TimeBumped != null)
                {
                    shortItemBumpInfo.TimeBumped = item.TimeBumped.Value;
                }
            }

            // Only live orders write back; replayed records pass no order.
            if (order != null)
            {
                storageService.UpdateBumpInfo(order, data);
            }

            return itemBumpInfos;
        }

        /// <summary>
        /// Duration is the change time of the target state minus StartAverageDate. The target is
        /// Ready in drive-through mode and Cooked otherwise. This needs an action for this terminal
        /// with a status code, an open fiscal day and a bump time later than the open date.
        /// Example: start 12:00:00, cooked 12:03:30, which gives 210 s. That counts for the hour
        /// only when the period hour is also 12.
        /// </summary>
        private bool CalculateByOrder(BumpInfoData bumpInfo, BumpStates states)
        {
            if (states?.states?.Any() != true)
            {
                return false;
            }

            //получаем информацию по позициям текущего терминала
            var itemAction =
                bumpInfo.Actions.FirstOrDefault(action => action.terminalCode == terminalSettings.Code);

            if (itemAction == null || !itemAction.bumpToStatusCode.HasValue)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} not found data for terminal {terminalSettings.Code}");
                return false;
            }

            // The first matching entry in list order is used.
            KitchenOrderState state = null;
            if (terminalSettings.IsDtMode)
            {
                state = states.states.FirstOrDefault(
                    stateToChange => stateToChange.state == KitchenOrderStatus.Ready);
            }
            else
            {
                state = states.states.FirstOrDefault(
                    stateToChange => stateToChange.state == KitchenOrderStatus.Cooked);
            }

            if (state == null)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} not found state for terminal {terminalSettings.Code}");
                return false;
            }

            double totalSeconds = 0;
            //проверяем что дата закрытия не пустая
            if (!bumpInfo.StartAverageDate.HasValue)
            {
                return false;
            }

            if (!fiscalStateOpened)
            {
                //фискальный день закрыт
                logger.Info("[AverageCalculationService.CalculateByOrder] fiscal state is close");
                return false;
            }

            if (!fiscalStateDate.HasValue)
            {
                //нет информации о последнем дне
                logger.Info("[AverageCalculationService.CalculateByOrder] fiscal state date is empty");
                return false;
            }

            // Same rule as the per-item path, but applied to the order's BumpTime.
            if (fiscalStateDate.Value >= bumpInfo.BumpTime)
            {
                //информация для другой фискальной даты
                logger.Info("[AverageCalculationService.CalculateByOrder] order is not for current fiscal state date");
                return false;
            }

            //считаем время
            var date = state.changed;
            totalSeconds = date.Subtract(bumpInfo.StartAverageDate.Value).TotalSeconds;
            if (debugEnabled)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} set totalSecondsCurrentItem with date.Value {bumpInfo.StartAverageDate:O} for terminal {terminalSettings.Code}");
            }

            // A zero duration would still raise the order count and pull the average down, so it
            // is skipped.
            if (totalSeconds == 0)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} currentTotalSeconds = 0 {terminalSettings.Code}");
                //для данного случая если время = нулю то ничего не делаем
                return false;
            }

            double resultHourAverage = 0;
            double resultBusinessDayAverage = 0;

            //проверяем текущий час или не текущий
            if (date.TimeOfDay.Hours - currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours == 0)
            {
                //если время совпадает с текущим то можно
                resultHourAverage = totalSeconds;
            }

            // The daily total always gets the duration; the hourly total only when the hour
            // numbers match.
            resultBusinessDayAverage = totalSeconds;

            if (resultHourAverage == 0 && resultBusinessDayAverage == 0)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} totalSeconds == 0 && totalSecondsByBusinessDay == 0 {terminalSettings.Code}");
                return false;
            }

            if (debugEnabled)
            {
                logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} {bumpInfo.OrderNumber} get totalSeconds = {resultHourAverage} totalSecondsByBusinessDay = {resultBusinessDayAverage} for terminal {terminalSettings.Code}");
            }

            //соберем весь результат в один result
            lock (averageResultLock)
            {
                // The lock keeps timer resets from interleaving with this update.
                CalculateAverageByOrder(resultHourAverage, resultBusinessDayAverage, currentAverageResult);
            }
            //добавляем заказ в коллекцию обработанных
            lastAveragedOrders.TryAdd(bumpInfo.Id,
                new OrderShortInfo { OrderId = bumpInfo.Id, CreateTime = DateTime.Now });
            // The record has no Items; order mode checks only its key.
            return true;
        }

        /// <summary>
        /// Adds one order to the hourly and/or daily running averages. A zero argument means that
        /// part is skipped. Each average is the sum divided by the count, rounded half away from
        /// zero. Example: count 2 with sum 300, adding 125 gives count 3, sum 425, and 141.67
        /// rounds to 142. Callers passing the shared result should hold averageResultLock.
        /// </summary>
        public void CalculateAverageByOrder(double totalSeconds, double totalSecondsByBusinessDay,
            AverageResult currentResult)
        {
            if (debugEnabled)
            {
                //выводим информацию до изменения результата
                if (currentResult is AverageItemsResult info)
                {
                    var result = XmlSerializerHelper.Serialize(info);
                    logger.Info($"[AverageCalculationService.CalculateAverageByOrder] current average result before editing {result} for terminal {terminalSettings.Code}");
                    logger.Info($"[AverageCalculationService.CalculateAverageByOrder] current fiscal state date = {fiscalStateDate} status = {fiscalStateOpened} for terminal {terminalSettings.Code}");
                }
            }

            if (totalSeconds != 0)
            {
                currentResult.OrdersCount++;
                currentResult.TimeSum += totalSeconds;
                //вычисляем средний за час по тактику среднего времени
                var resultForHour = (currentResult.TimeSum / currentResult.OrdersCount);
                // Stored as a whole number of seconds.
                currentResult.ResultAverageByHour = (int)Math.Round(resultForHour, MidpointRounding.AwayFromZero);
            }

            if (totalSecondsByBusinessDay == 0)
            {
                return;
            }

            currentResult.OrdersCountByBusinessDay++;
            currentResult.TimeSumByBusinessDay += totalSecondsByBusinessDay;
            //вычисляем средний за фискальный день по тактику среднего времени
            var resultForBusinessDay =
                currentResult.TimeSumByBusinessDay / currentResult.OrdersCountByBusinessDay;
            currentResult.ResultAverageByBusinessDay =
                (int)Math.Round(resultForBusinessDay, MidpointRounding.AwayFromZero);
            if (debugEnabled)
            {
                //выводим информацию после 
                if (currentResult is AverageItemsResult info)
                {
                    var result = XmlSerializerHelper.Serialize(info);
                    logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result after editing {result} for terminal {terminalSettings.Code}");
                }
            }
        }

        /// <summary>
        /// Weights by quantity instead of by order. The summed Amount is rounded half to even and
        /// added to the item count, and each average is the time sum divided by that count.
        /// Example: amounts 1.5 and 1 sum to 2.5, which rounds to 2; with 240 s this gives 120.
        /// Only AverageItemsResult is updated. The hourly part needs a positive totalSeconds; the
        /// daily part needs a non-zero value.
        /// </summary>
        public void CalculateAverageByItems(double totalSeconds, double totalSecondsByBusinessDay,
            List<ShortItemBumpInfo> itemBumpInfos, AverageResult currentResult)
        {
            if (!(currentResult is AverageItemsResult itemResult))
            {
                return;
            }

            if (debugEnabled)
            {
                //выводим информацию до изменения результата
                var result = XmlSerializerHelper.Serialize(itemResult);
                logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result before editing {result} for terminal {terminalSettings.Code}");
                logger.Info($"[AverageCalculationService.CalculateAverageByItems] current fiscal state date = {fiscalStateDate} status = {fiscalStateOpened} for terminal {terminalSettings.Code}");
            }

            //считаем сумму позиций
            var amount = itemBumpInfos.Sum(item => item.Amount);
            // A negative total quantity leaves every counter unchanged.
            if (amount < 0)
            {
                return;
            }

            if (totalSeconds > 0)
            {
                itemResult.TotalItems += (int)Math.Round(amount, MidpointRounding.ToEven);
                itemResult.TimeSum += totalSeconds;
                //вычисляем средний за час по тактику среднего времени
                if (itemResult.TotalItems > 0)
                {
                    // The check above keeps this from dividing by zero when the rounded quantity
                    // is still 0.
                    var resultForHour = itemResult.TimeSum / itemResult.TotalItems;
                    itemResult.ResultAverageByHour = (int)Math.Round(resultForHour, MidpointRounding.AwayFromZero);
                }
            }

            if (totalSecondsByBusinessDay == 0)
            {
                return;
            }

            // Rounds the same way as the hourly count, so both counts grow by the same number.
            itemResult.TotalItemsByBusinessDay += (int)Math.Round(amount, MidpointRounding.ToEven);
            itemResult.TimeSumByBusinessDay += totalSecondsByBusinessDay;

            //вычисляем средний за фискальный день по тактику среднего времени
            if (itemResult.TotalItemsByBusinessDay > 0)
            {
                var resultForBusinessDay = itemResult.TimeSumByBusinessDay /
                                           itemResult.TotalItemsByBusinessDay;
                itemResult.ResultAverageByBusinessDay =
                    (int)Math.Round(resultForBusinessDay, MidpointRounding.AwayFromZero);
            }
            if (debugEnabled)
            {
                //выводим информацию после 
                var result = XmlSerializerHelper.Serialize(itemResult);
                logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result after editing {result} for terminal {terminalSettings.Code}");
            }
        }

        /// <summary>
        /// Raises AverageChanged synchronously on the calling thread, which may be the worker, the
        /// timer or an outside caller. Handlers receive the shared instance and finish before this
        /// returns. Elapsed time is traced only when trace logging is on.
        /// </summary>
        private void SendCurrentAverage()
        {
            Stopwatch measurment = null;
            logger.Info($"[AverageCalculationService.SendCurrentAverage] trying to send current average result. subscriber is exists? {AverageChanged != null}");
            if (logger.IsTraceEnabled)
            {
                measurment = Stopwatch.StartNew();
            }

            AverageChanged?.Invoke(this, currentAverageResult);
            if (logger.IsTraceEnabled)
            {
                measurment?.Stop();
                logger.Trace($"[AverageCalculationService.SendCurrentAverage] end sending. took {measurment.ElapsedMilliseconds}");
            }
        }

        /// <summary>
        /// The finalizer only marks the object disposed; managed objects are left to their own
        /// finalizers.
        /// </summary>
        ~AverageCalculationService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Suppresses finalization because the managed shutdown has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shutdown order: stop accepting orders, cancel so that Take and the settings wait return,
        /// stop the timer, wait for the worker to finish, then dispose. An error while stopping is
        /// logged and the finally block still disposes. A second call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                try
                {
                    ordersToAverage?.CompleteAdding();
                    cancellationSource?.Cancel();
                    averageCalculationTimer?.Stop();
                    averageWorkerTask?.Wait();
                }
                catch (Exception ex)
                {
                    logger?.Error(ex.Message);
                }
                finally
                {
                    ordersToAverage?.Dispose();
                    cancellationSource?.Dispose();
                    averageCalculationTimer?.Dispose();
                }
            }

            _disposed = true;
        }
    }
}
