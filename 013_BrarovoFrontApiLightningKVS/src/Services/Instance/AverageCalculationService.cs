/*
 * Keeps running averages of how long orders, or single items, take to finish on one terminal, both
 * for the current clock hour and for the open fiscal business day. Callers push bumped orders into
 * a blocking queue through UpdateData. A background worker started by StartUpdateAverageTime takes
 * them one at a time, refreshes the stored bump info and states, and adds the elapsed seconds to
 * one shared AverageItemsResult. The roles DRKDES and MFY average per item, while every other role
 * averages whole orders. A one-second timer resets the hourly figures when the clock hour changes,
 * fiscal open and close reset both periods, and every change is pushed to AverageChanged
 * subscribers.
 */
namespace Brarovo.Front.Api.LightningKVS.Services.Instance
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.Lightning.Domain;
    using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;
    using Brarovo.Front.Api.Lightning.Domain.Interfaces;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
    using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
    using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

    using Timer = System.Timers.Timer;

    public class AverageCalculationService : IAverageCalculationService, IDisposable
    {
        /// <summary>
        /// Raised with currentAverageResult after every change to the averages and after every
        /// hourly or fiscal reset.
        /// </summary>
        public event EventHandler<AverageResult> AverageChanged;

        private bool _disposed;

        /// <summary>
        /// Minutes an entry may stay in lastAveragedOrders, measured from its CreateTime, before
        /// ClearOldLastUpdated removes it.
        /// </summary>
        private const int ClearTimeout = 60;

        private readonly ILog logger;

        private readonly CancellationToken cancellationToken;

        private readonly CancellationTokenSource cancellationSource;

        private readonly IExternalDataService externalDataHelper;

        /// <summary>
        /// Hand-off queue between UpdateData, which may be called from any thread, and the single
        /// AverageWorker consumer; Take blocks until an order arrives or the token is cancelled.
        /// </summary>
        private readonly BlockingCollection<IKitchenOrder> ordersToAverage = new BlockingCollection<IKitchenOrder>();

        /// <summary>
        /// Orders already added to the averages, keyed by order id, and for item roles also the ids
        /// of the items counted. These entries are checked before counting so that a re-bumped
        /// order or item is not counted twice.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderShortInfo> lastAveragedOrders = new ConcurrentDictionary<Guid, OrderShortInfo>();

        /// <summary>
        /// Guards StartUpdateAverageTime so that only one worker task and one timer are created.
        /// </summary>
        private bool isAverageWorkerStarted;

        /// <summary>
        /// The one result object that the worker, the timer thread and FiscalStateUpdated all
        /// change in place. The hourly fields (OrdersCount, TimeSum, TotalItems,
        /// ResultAverageByHour) and the business-day fields are reset independently.
        /// </summary>
        private readonly AverageItemsResult currentAverageResult;

        private readonly object averageLock = new object();

        private Timer averageCalculationTimer;

        private TerminalSettings terminalSettings;

        private readonly IKitchenMapperService kitchenMapper;

        private readonly IStorageService storageService;

        /// <summary>
        /// Opening time of the current fiscal shift; only work bumped strictly after it is counted.
        /// It is null while the shift is closed.
        /// </summary>
        private DateTime? fiscalStateDate;

        private bool fiscalStateOpened = false;

        /// <summary>
        /// Set by the first FiscalStateUpdated call; until then the worker keeps re-reading fiscal
        /// state and takes nothing from the queue.
        /// </summary>
        private bool fiscalStateInited = false;

        private readonly IFiscalStateService fiscalStateService;

        private bool debugEnabled;

        /// <summary>
        /// When true, fiscal state is read only from local storage instead of from the fiscal state
        /// service.
        /// </summary>
        private bool onlyLocalFiscalDate;

        public AverageCalculationService(
            ILog logger, 
            IExternalDataService externalDataHelper, 
            IKitchenMapperService kitchenMapper,
            IStorageService storageService,
            IFiscalStateService fiscalStateService,
            bool isDebugEnabled,
            bool isOnlyLocalFiscalState)
        {
            this.logger = logger;
            this.cancellationSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationSource.Token;
            this.externalDataHelper = externalDataHelper;
            this.kitchenMapper = kitchenMapper;
            this.storageService = storageService;
            this.fiscalStateService = fiscalStateService;
            // The hourly bucket starts as the hour in which the service was created.
            this.currentAverageResult = new AverageItemsResult
            {
                CurrentPeriodTime = DateTime.Now
            };
            this.debugEnabled = isDebugEnabled;
            this.onlyLocalFiscalDate = isOnlyLocalFiscalState;
        }

        public void ChangeAverageDebug(bool isDebugEnabled)
        {
            this.debugEnabled = isDebugEnabled;
        }

        private List<ExcludeCalculationAverage> excludeCalculationAverageList = new List<ExcludeCalculationAverage>();

        /// <summary>
        /// Replaces the exclusion list with a new list. A null or empty argument leaves
        /// the list empty, so no write-off type is excluded. CalculateAverage matches the entries
        /// against BumpInfoData.WriteOffData, ignoring case.
        /// </summary>
        public void ChangeAllowedWriteOffToAverage(List<ExcludeCalculationAverage> newExcludeCalculationAverageList)
        {
            if (this.excludeCalculationAverageList == null)
            {
                this.excludeCalculationAverageList = new List<ExcludeCalculationAverage>();
            }

            this.excludeCalculationAverageList = new List<ExcludeCalculationAverage>();
            if (!(newExcludeCalculationAverageList?.Any() ?? false))
            {
                return;
            }

            this.excludeCalculationAverageList = new List<ExcludeCalculationAverage>(newExcludeCalculationAverageList);
        }

        /// <summary>
        /// Applies a new fiscal state. With needSaveState the state comes from outside and is
        /// stored first. A state dated DateTime.MinValue is not stored; GetFiscalState reloads the
        /// state instead and comes back here with needSaveState false. A type other than open or
        /// close leaves the flag and the date unchanged but still resets both periods and notifies
        /// subscribers.
        /// </summary>
        public void FiscalStateUpdated(FiscalState state, bool needSaveState = false)
        {
            if (needSaveState)
            {
                this.logger.Info($"Get new fiscal state {state.type} {state.Id}");
                if (state.date == DateTime.MinValue)
                {
                    this.GetFiscalState();
                    return;
                }

                this.storageService.UpdateFiscalState(state);
            }

            if (!this.fiscalStateInited)
            {
                this.fiscalStateInited = true;
            }

            // The comparison ignores case, so "Open" also opens the shift; the state's date
            // becomes the lower bound that both calculation paths compare bump times against.
            if (string.Equals(state.type, "open", StringComparison.CurrentCultureIgnoreCase))
            {
                this.fiscalStateOpened = true;
                this.fiscalStateDate = state.date;
            }
            else if (string.Equals(state.type, "close", StringComparison.CurrentCultureIgnoreCase))
            {
                this.fiscalStateOpened = false;
                this.fiscalStateDate = null;
            }

            // Both periods restart on every fiscal change, so totals from an earlier shift never
            // mix with the new one.
            this.ClearCurrentAverageResultByBusinessDay();
            this.ClearCurrentAverageResultByHour();
            this.SendCurrentAverage();
        }

        /// <summary>
        /// Resets only the hourly bucket and stamps it with the current time;
        /// SyncCurrentAverageResult compares the hour of CurrentPeriodTime to decide when the next
        /// reset is due.
        /// </summary>
        private void ClearCurrentAverageResultByHour()
        {
            lock (this.averageLock)
            {
                this.currentAverageResult.OrdersCount = 0;
                this.currentAverageResult.CurrentPeriodTime = DateTime.Now;
                this.currentAverageResult.ResultAverageByHour = 0;
                this.currentAverageResult.TimeSum = 0;
                this.currentAverageResult.TotalItems = 0;
            }
        }

        /// <summary>
        /// Leaves the hourly fields and CurrentPeriodTime untouched.
        /// </summary>
        private void ClearCurrentAverageResultByBusinessDay()
        {
            lock (this.averageLock)
            {
                this.currentAverageResult.TotalItemsByBusinessDay = 0;
                this.currentAverageResult.TimeSumByBusinessDay = 0;
                this.currentAverageResult.OrdersCountByBusinessDay = 0;
                this.currentAverageResult.ResultAverageByBusinessDay = 0;
            }
        }

        /// <summary>
        /// Only enqueues the order; the calculation runs later on the worker thread. Once adding is
        /// completed or the token is cancelled, Add throws, and the exception is logged, not passed
        /// on.
        /// </summary>
        public void UpdateData(IKitchenOrder order)
        {
            if (order == null)
            {
                return;
            }

            this.logger.Info($"Get bumped order {order.Id} from terminal {this.terminalSettings?.Code}");
            try
            {
                this.ordersToAverage.Add(order, this.cancellationToken);
            }
            catch (Exception ex)
            {
                this.logger.Error($"[AverageCalculationService.UpdateData] ordersToAverage.Add(order) return error {ex}");
            }
        }

        /// <summary>
        /// The argument must not be null, because its Code is read right away; the code is copied
        /// onto the shared result so that subscribers know which terminal it belongs to.
        /// </summary>
        public void ChangeTerminalSettings(TerminalSettings newTerminalSettings)
        {
            terminalSettings = newTerminalSettings;

            if (!string.Equals(this.currentAverageResult.Terminal, this.terminalSettings.Code, StringComparison.CurrentCultureIgnoreCase))
            {
                this.currentAverageResult.Terminal = this.terminalSettings.Code;
            }
        }

        /// <summary>
        /// Re-sends the current figures without changing them.
        /// </summary>
        public void RecentExistingData()
        {
            this.SendCurrentAverage();
        }

        /// <summary>
        /// Returns the same object that the worker keeps changing, not a snapshot.
        /// </summary>
        public AverageItemsResult GetCurrentAverageResult()
        {
            return this.currentAverageResult;
        }

        /// <summary>
        /// Startup order: fiscal state is read first so that the worker can count at once, then the
        /// worker task starts, then the one-second timer that watches for the hour change. Repeated
        /// calls do nothing.
        /// </summary>
        public void StartUpdateAverageTime()
        {
            if (this.isAverageWorkerStarted)
            {
                return;
            }

            this.GetFiscalState();
            this.isAverageWorkerStarted = true;

            // The token only stops the task from starting if it is already cancelled; after that
            // the loop itself watches the token.
            this.averageWorkerTask = new TaskFactory().StartNew(this.AverageWorker, this.cancellationToken);

            this.averageCalculationTimer = new Timer
            {
                AutoReset = true,
                Enabled = true,
                Interval = 1000
            };
            this.averageCalculationTimer.Start();
            this.averageCalculationTimer.Elapsed += this.TimerCallback;
        }

        private Task averageWorkerTask = null;

        /// <summary>
        /// Loads fiscal state from local storage only, or from the fiscal state service with the
        /// result saved locally. If the service throws, it falls back to local storage. A state
        /// that is found goes through FiscalStateUpdated without being saved again; a null state
        /// changes nothing, so fiscalStateInited stays false and the worker keeps retrying.
        /// </summary>
        private void GetFiscalState()
        {
            FiscalState state = null;
            try
            {
                if (this.onlyLocalFiscalDate)
                {
                    state = this.storageService.GetFiscalState();
                    if (state == null)
                    {
                        this.logger.Info($"[AverageCalculationService:GetFiscalState] Update fiscal state local");
                        // In local-only mode with nothing stored, the service is asked to produce
                        // a state; state stays null, so nothing is applied in this call.
                        this.fiscalStateService.FiscalStateUpdateForTests();
                    }
                }
                else
                {
                    state = this.fiscalStateService.GetFiscalState(this.terminalSettings?.Code);
                    if (state != null)
                    {
                        this.storageService.UpdateFiscalState(state);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"[AverageCalculationService.StartUpdateAverageTime] fiscalStateService.GetFiscalState return error {ex.Message}.");
                this.logger.Error($"[AverageCalculationService.StartUpdateAverageTime] set fiscal state from db");
                state = this.storageService.GetFiscalState();
            }

            if (state != null)
            {
                this.FiscalStateUpdated(state);
            }
        }

        /// <summary>
        /// Runs every second on a thread-pool thread.
        /// </summary>
        private void TimerCallback(object o, ElapsedEventArgs e)
        {
            this.SyncCurrentAverageResult();
        }

        /// <summary>
        /// Resets the hourly bucket once the current hour differs from the hour of
        /// CurrentPeriodTime. With CurrentPeriodTime at 14:05 and the clock at 15:00, 14 and 15
        /// differ, so the bucket clears and subscribers are notified; at 14:59 nothing happens.
        /// </summary>
        private void SyncCurrentAverageResult()
        {
            if (DateTime.Now.TimeOfDay.Hours == this.currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours)
            {
                return;
            }

            this.ClearCurrentAverageResultByHour();
            this.SendCurrentAverage();
        }

        /// <summary>
        /// Single consumer loop. It first adds all stored bump info to the averages, then waits for
        /// fiscal state, takes one order at a time, reads its plugin states and recalculates. Each
        /// exception is logged and the loop goes on until the token is cancelled.
        /// </summary>
        private void AverageWorker()
        {
            int timeSleepIfFiscalStateWasNotGetted = 0;
            this.logger.Info("[AverageCalculationService.AverageWorker] starting...");
            try
            {
                this.AverageOldBumpInfo();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"[AverageCalculationService.AverageWorker] AverageOldBumpInfo get error {ex.Message}");
            }

            while (!this.cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Until fiscal state is known nothing is taken from the queue; orders wait
                    // there while this check sleeps with a growing delay.
                    if (!this.IsTerminalInited(ref timeSleepIfFiscalStateWasNotGetted))
                    {
                        continue;
                    }

                    // Blocks until an order is queued; cancellation during the wait raises
                    // OperationCanceledException, which is caught below.
                    var order = this.ordersToAverage.Take(this.cancellationToken);
                    if (order == null)
                    {
                        continue;
                    }

                    // Old dedup entries are pruned before each order, so an order bumped again
                    // more than ClearTimeout minutes after it was first counted is counted again.
                    this.ClearOldLastUpdated();
                    var allExternalData = this.externalDataHelper.GetAllOrderExternalData(order);
                    var state = this.externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderStates>(order.Id, allExternalData, "Brarovo.Front.Api.KDSBalancePlugin.States");
                    // Orders with no plugin states under the states key are dropped, not requeued.
                    if (state == null)
                    {
                        continue;
                    }

                    // Without terminal settings the order goes back to the end of the queue and is
                    // tried again later.
                    if (this.terminalSettings == null)
                    {
                        this.ordersToAverage.Add(order, this.cancellationToken);
                        continue;
                    }

                    this.logger.Info($"[AverageCalculationService.AverageWorker] start update order = {order.Id} for terminal {this.terminalSettings?.Code}");
                    // Subscribers are notified only when the order actually changed the averages.
                    if (this.CalculateAverageByKitchenOrder(order, state, allExternalData))
                    {
                        this.SendCurrentAverage();
                    }
                }
                catch (EntityNotFoundException ex)
                {
                    this.logger.Error(ex, $"[AverageCalculationService.AverageWorker] average worker get EntityNotFoundException {ex.Message}");
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation of Take is only logged; the loop condition then ends the
                    // worker.
                    this.logger.Warn($"[AverageCalculationService.AverageWorker] Take method has been canceled: {ex}.");
                }
                catch (Exception ex)
                {
                    this.logger.Error($"[AverageCalculationService.AverageWorker] average worker get error {ex}");
                }
            }
        }

        /// <summary>
        /// Adds every stored bump info to the averages through CalculateAverage and sends one
        /// notification at the end; nothing is sent when storage holds none or storageService is
        /// null.
        /// </summary>
        private void AverageOldBumpInfo()
        {
            var bumpInfos = this.storageService?.GetAllBumpInfo();
            if (!bumpInfos?.Any() ?? true)
            {
                return;
            }

            this.CalculateAverageByOldValue(bumpInfos);
            this.SendCurrentAverage();
        }

        /// <summary>
        /// Stops early on cancellation and skips entries that have no stored states. No order is
        /// passed, so GetShortItemsBumpInfo does not write bump info back to storage on this path.
        /// </summary>
        private void CalculateAverageByOldValue(List<BumpInfoData> bumps)
        {
            foreach (var bumpInfoData in bumps)
            {
                if (this.cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var states = this.storageService.GetBumpStates(bumpInfoData.Id);
                if (states == null)
                {
                    continue;
                }

                this.logger.Info($"[AverageCalculationService.CalculateAverageByOldValue] start update old bump info = {bumpInfoData.Id} for terminal {this.terminalSettings?.Code}");
                this.CalculateAverage(bumpInfoData, states);
            }
        }

        /// <summary>
        /// Compares minutes elapsed since CreateTime. An entry created at 10:00 is removed at 11:01
        /// (61 minutes &gt; 60) but stays at 11:00 (exactly 60).
        /// </summary>
        private void ClearOldLastUpdated()
        {
            var time = DateTime.Now;
            var idsToClear = new HashSet<Guid>(this.lastAveragedOrders
                .Where(value => (time - value.Value.CreateTime).TotalMinutes > ClearTimeout).Select(value => value.Key));
            foreach (var orderId in idsToClear)
            {
                this.lastAveragedOrders.TryRemove(orderId, out _);
            }
        }

        /// <summary>
        /// Backoff while fiscal state is missing: the delay grows by one second on each failed pass
        /// up to 30, so the sleeps are 1 s, 2 s and so on to 30 s, then 30 s each time. Fiscal
        /// state is re-read after every sleep. The first pass with fiscal state present resets the
        /// counter to zero.
        /// </summary>
        private bool IsTerminalInited(ref int timeSleepIfFiscalStateWasNotGetted)
        {
            if (!this.fiscalStateInited)
            {
                if (timeSleepIfFiscalStateWasNotGetted < 30)
                {
                    timeSleepIfFiscalStateWasNotGetted += 1;
                }

                Thread.Sleep(1000 * timeSleepIfFiscalStateWasNotGetted);
                this.GetFiscalState();
                this.logger.Info($"[AverageCalculationService.IsTerminalInited] fiscalStateInited not init for terminal {this.terminalSettings.Code}");
                return false;
            }

            if (timeSleepIfFiscalStateWasNotGetted != 0)
            {
                timeSleepIfFiscalStateWasNotGetted = 0;
            }

            return true;
        }

        /// <summary>
        /// Refreshes stored data for a bumped order, then averages it. It needs items, the plugin
        /// data entry, stored bump info and the plugin states; if any is missing it returns false
        /// and leaves the averages alone. The order is mapped to a dto to get the start date, the
        /// skip-car flag and the write-off name, and bump info is saved before CalculateAverage
        /// runs. It returns true only when the averages changed.
        /// </summary>
        public bool CalculateAverageByKitchenOrder(IKitchenOrder order, KitchenOrderStates state, Dictionary<string, string> allExternalData)
        {
            if (!order.Items?.Any() ?? true)
            {
                return false;
            }

            var orderData = this.externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, allExternalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
            if (orderData == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] data is null for order = {order.Id} for terminal {this.terminalSettings?.Code}");
                return false;
            }

            var bumpInfo = this.storageService.GetBumpInfo(order.Id);
            if (bumpInfo == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] bumpInfo is null for order = {order.Id} for terminal {this.terminalSettings?.Code}");
                return false;
            }

            if (state == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] state is null for order = {order.Id} for terminal {this.terminalSettings?.Code}");
                return false;
            }

            // Stored states are inserted the first time and merged with the new states on later
            // bumps; the stored copy is what CalculateAverage reads.
            var states = this.storageService.GetBumpStates(order.Id);
            if (states == null)
            {
                this.storageService.InsertBumpState(order.Id, state);
                states = this.storageService.GetBumpStates(order.Id);
            }
            else
            {
                this.storageService.UpdateBumpStates(states, state);
            }

            var orderCashed = this.storageService.GetOrderInfo(order.Id);
            var orderDto = this.kitchenMapper.KitchenOrderMapToDto(order, orderCashed, terminalSettings: this.terminalSettings);
            if (orderDto == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverageByKitchenOrder] orderDto is null for order = {order.Id} for terminal {this.terminalSettings?.Code}");
                return false;
            }

            this.kitchenMapper.SetOriginName(order, orderDto, terminalSettings: this.terminalSettings);
            orderDto.AllExternalData = allExternalData;
            orderDto.DateShown = this.externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, orderDto.AllExternalData, "DATE_SHOWN");
            this.kitchenMapper.SetOrderDateTimeToShownByRole(orderDto, order, this.terminalSettings.TerminalRole);
            orderDto.IsSkipCar = this.externalDataHelper.IsSkipCarOrder(order.Id, orderDto.AllExternalData);
            // The write-off name is copied only when the external data has that key; it is then
            // saved with the bump info and checked against the exclusion list.
            if (orderDto.AllExternalData.ContainsKey("WriteOffPaymentTypeName"))
            {
                orderDto.WriteOffName = orderDto.AllExternalData["WriteOffPaymentTypeName"];
            }

            // The clear and deleted flags follow the latest plugin data.
            if (orderData.clear != bumpInfo.Clear)
            {
                bumpInfo.Clear = orderData.clear;
            }

            if (orderData.deleted != bumpInfo.Deleted)
            {
                bumpInfo.Deleted = orderData.deleted;
            }

            // The start date must be set before the save below, because CalculateByOrder reads it
            // from bumpInfo.
            this.GetStartAverageDate(orderDto, bumpInfo);
            // The first bump time defaults to now; the fiscal shift check compares it with the
            // shift date.
            if (bumpInfo.BumpTime == DateTime.MinValue)
            {
                bumpInfo.BumpTime = DateTime.Now;
            }

            this.storageService.UpdateBumpInfoByKvsOrderDto(orderDto, bumpInfo);
            // The hour change is applied before counting, so this order lands in the current hour
            // and not in the one that just ended.
            this.SyncCurrentAverageResult();
            return this.CalculateAverage(bumpInfo, states, order);
        }

        /// <summary>
        /// Filters out orders that must not be averaged, then chooses the calculation by terminal
        /// role. DRKDES and MFY average per item. Every other role averages the whole order once,
        /// and only after some terminal state has reached ready, or served in DT mode; delivery
        /// orders are skipped unless they are mobile. Returns true only when something was added to
        /// the averages.
        /// </summary>
        private bool CalculateAverage(BumpInfoData bumpInfo, BumpStates states, IKitchenOrder order = null)
        {
            if (this.debugEnabled)
            {
                var serialize = SerializeHelper.Serialize(bumpInfo);
                this.logger.Info($"current order info {serialize} for {this.terminalSettings.Code}");
                var serializeState = SerializeHelper.Serialize(states);
                this.logger.Info($"current order states {serializeState} for {this.terminalSettings.Code}");
            }

            if (bumpInfo == null || states == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverage] update order not found bumpInfo or states for terminal {this.terminalSettings.Code}");
                return false;
            }

            this.logger.Info($"[AverageCalculationService.CalculateAverage] started update order {bumpInfo.Id} for terminal {this.terminalSettings.Code}");
            // Only kitchen terminals go on without a start date, because GetStartAverageDate never
            // sets one for them.
            if (!bumpInfo.StartAverageDate.HasValue && !this.terminalSettings.IsKitchen)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverage] order {bumpInfo.Id} bumpInfo.StartAverageDate is empty for terminal {this.terminalSettings.Code}");
                return false;
            }

            if (bumpInfo.IsSkipCar)
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverage] order {bumpInfo.Id} is skip car for terminal {this.terminalSettings.Code}");
                return false;
            }

            // Write-off types on the exclusion list are never averaged; the match ignores case.
            if (!string.IsNullOrWhiteSpace(bumpInfo.WriteOffData) && this.excludeCalculationAverageList.Any(value => string.Equals(value.Value, bumpInfo.WriteOffData, StringComparison.CurrentCultureIgnoreCase)))
            {
                this.logger.Info($"[AverageCalculationService.CalculateAverage] bumpInfo.WriteOffData is {bumpInfo.WriteOffData} for order {bumpInfo.Id} for terminal {this.terminalSettings.Code}");
                return false;
            }

            switch (this.terminalSettings.TerminalRole)
            {
                case "DRKDES":
                case "MFY":
                    if (!this.CalculateByPositions(bumpInfo, states, order)) return false;
                    break;
                default:
                    // Whole-order roles count an order at most once while its dedup entry lasts.
                    if (this.lastAveragedOrders.ContainsKey(bumpInfo.Id)) return false;
                    if (bumpInfo.IsDelivery && !bumpInfo.IsMobile) return false;
                    var stateValue = this.terminalSettings.IsDtMode
                        ? KitchenOrderStatus.OrderIsServed
                        : KitchenOrderStatus.OrderIsReady;
                    // With null states this check does not reject the order; CalculateByOrder then
                    // returns false because it finds no states.
                    if (states.states?.All(stateByTerminal => stateByTerminal.state != stateValue) ?? false) return false;
                    if (!this.CalculateByOrder(bumpInfo, states)) return false;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Chooses where timing starts for non-kitchen terminals: DateForTimer if present,
        /// otherwise DateShown. A start date that is already stored is kept, unless
        /// DateForTimerPriority is set and EqualsDateTimeWithoutMilliseconds reports that it
        /// differs from the new date. With priority set but no DateForTimer nothing changes, so
        /// DateShown is not used as a fallback then.
        /// </summary>
        private void GetStartAverageDate(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            if (this.terminalSettings.IsKitchen)
            {
                return;
            }

            if (!orderDto.DateForTimer.HasValue && orderDto.DateForTimerPriority)
            {
                return;
            }

            DateTime? date;
            if (orderDto.DateForTimer.HasValue)
            {
                if (this.debugEnabled)
                {
                    this.logger.Info($"For order {bumpInfo.Id} set totalSecondsCurrentItem with closeDateTime.Value {orderDto.DateForTimer.Value:O} for terminal {this.terminalSettings.Code}");
                }

                date = orderDto.DateForTimer.Value;
            }
            else if (orderDto.DateShown.HasValue)
            {
                if (this.debugEnabled)
                {
                    this.logger.Info($"For order {bumpInfo.Id} set totalSecondsCurrentItem with dateShown.Value {orderDto.DateShown.Value:O} for terminal {this.terminalSettings.Code}");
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

            if (orderDto.DateForTimerPriority && !bumpInfo.StartAverageDate.EqualsDateTimeWithoutMilliseconds(date))
            {
                bumpInfo.StartAverageDate = date;
            }
        }

        /// <summary>
        /// Усреднение данных по позициям используется для ролей позиционного сборочного и детального табло
        /// </summary>
        private bool CalculateByPositions(BumpInfoData data, BumpStates states, IKitchenOrder order = null)
        {
            // Both the bump items and the per-item states are needed; without either nothing is
            // averaged.
            if ((!data.Items?.Any() ?? true)
                || (!states.item_states?.Any() ?? true))
            {
                return false;
            }

            // Items already counted for this order are left out here, and bump info is written
            // back when an order is supplied.
            var itemsInfoForAverage = this.GetShortItemsBumpInfo(data, states, order);
            if (!itemsInfoForAverage?.Any() ?? true)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] not found items for average for order {data.Id} for terminal {this.terminalSettings.Code}");
                return false;
            }

            if (this.debugEnabled)
            {
                var serializeItemsForAverage = SerializeHelper.Serialize(itemsInfoForAverage.Values.ToList());
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} items to average {serializeItemsForAverage} for terminal {this.terminalSettings.Code}");
            }


            // When CompareItems reports that the new set matches what was recorded for this order,
            // nothing is counted again.
            if (this.CompareOrderItemsInfoWithRecent(itemsInfoForAverage, data.Id))
            {
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] order {data.Id} {data.OrderNumber} not changed for terminal {this.terminalSettings.Code}");
                return false;
            }

            // Items bumped at the same moment are merged into one entry with a combined amount and
            // one duration.
            var itemInfosGroupedByBumpTime = this.GetShortItemBumpInfosGroupedByBumpTime(itemsInfoForAverage, data.DateShown);
            if (!itemInfosGroupedByBumpTime?.Any() ?? true)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] order {data.Id} {data.OrderNumber} items bumped not found for terminal {this.terminalSettings.Code}");
                return false;
            }

            if (this.debugEnabled)
            {
                var serializeItemsForAverage = SerializeHelper.Serialize(itemInfosGroupedByBumpTime.Values.ToList());
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} items to average separated {serializeItemsForAverage} for terminal {this.terminalSettings.Code}");
            }

            double totalTime = 0;
            double totalTimeByBusinessDay = 0;
            var hourItemInfos = new List<ShortItemBumpInfo>();
            var dayItemInfos = new List<ShortItemBumpInfo>();
            // Loops over a copy made by ToList, because entries are removed from the dictionary
            // inside the loop.
            foreach (var itemInfo in itemInfosGroupedByBumpTime.Values.ToList())
            {
                // Items already counted are removed, so CalculateAverageByItems does not add their
                // amounts again.
                if (this.lastAveragedOrders.ContainsKey(data.Id) && this.lastAveragedOrders[data.Id].Items.ContainsKey(itemInfo.ItemId))
                {
                    this.logger.Info($"[AverageCalculationService.CalculateByPositions] remove item {itemInfo.ItemId} because current average result contains result for item for terminal {this.terminalSettings.Code}.");
                    itemInfosGroupedByBumpTime.Remove(itemInfo.ItemId);
                    continue;
                }

                if (!this.fiscalStateOpened)
                {
                    this.logger.Info("[AverageCalculationService.CalculateByPositions] fiscal state is close");
                    continue;
                }

                if (!this.fiscalStateDate.HasValue)
                {
                    this.logger.Info("[AverageCalculationService.CalculateByPositions] fiscal state date is empty");
                    continue;
                }

                // Only items bumped strictly after the shift opened count; an item bumped exactly
                // at the shift date is skipped.
                if (this.fiscalStateDate.Value >= itemInfo.TimeBumped)
                {
                    this.logger.Info("[AverageCalculationService.CalculateByPositions] order for another fiscal date");
                    continue;
                }

                // The hourly total gets the seconds only when the status changed in the bucket's
                // clock hour. With the bucket at hour 14, an item finished at 14:50 counts for the
                // hour and the day, while one finished at 13:59 counts only for the day.
                if (itemInfo.StatusChangedTime.TimeOfDay.Hours - this.currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours == 0)
                {
                    totalTime += itemInfo.TotalSecondsCurrentItem;
                    hourItemInfos.Add(itemInfo);
                }

                totalTimeByBusinessDay += itemInfo.TotalSecondsCurrentItem;
                dayItemInfos.Add(itemInfo);
            }

            // When nothing was counted, neither the averages nor the dedup record change.
            if (totalTime == 0 && totalTimeByBusinessDay == 0)
            {
                return false;
            }

            if (this.debugEnabled)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByPositions] for order {data.Id} {data.OrderNumber} get totalSeconds = {totalTime} totalSecondsByBusinessDay = {totalTimeByBusinessDay} for terminal {this.terminalSettings.Code}");
            }

            lock (this.averageLock)
            {
                this.CalculateAverageByItems(totalTime, 0, hourItemInfos, this.currentAverageResult);
                this.CalculateAverageByItems(0, totalTimeByBusinessDay, dayItemInfos, this.currentAverageResult);
            }
            // Records the averaged item ids. For an existing entry they are merged in, so its
            // CreateTime keeps the first averaging time and the entry ages out from then.
            if (this.lastAveragedOrders.ContainsKey(data.Id))
            {
                foreach (var itemInfo in itemsInfoForAverage)
                {
                    if (!this.lastAveragedOrders[data.Id].Items.ContainsKey(itemInfo.Key))
                    {
                        this.lastAveragedOrders[data.Id].Items.Add(itemInfo.Key, itemInfo.Value);
                    }
                }
            }
            else
            {
                this.lastAveragedOrders.TryAdd(data.Id, new OrderShortInfo
                {
                    OrderId = data.Id,
                    CreateTime = DateTime.Now,
                    Items = itemsInfoForAverage
                });
            }

            return true;
        }

        /// <summary>
        /// Groups items by equal TimeBumped in ascending order and merges each group into one entry
        /// keyed by its first non-deleted item's id. The duration runs from the earliest CloseDate
        /// to the latest StatusChangedTime, or from dateShown when that is later than the earliest
        /// CloseDate. Example: items printed at 12:00:00 and 12:00:30, done at 12:04 and 12:05 and
        /// bumped together, with no dateShown, give 300 s and the sum of both amounts. Groups made
        /// only of deleted items are dropped.
        /// </summary>
        public Dictionary<Guid, ShortItemBumpInfo> GetShortItemBumpInfosGroupedByBumpTime(Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, DateTime? dateShown)
        {
            var items = itemBumpInfos?.Values?.GroupBy(info => info.TimeBumped)?.OrderBy(item => item.Key)?.ToList();
            if (!items?.Any() ?? true)
            {
                return new Dictionary<Guid, ShortItemBumpInfo>();
            }

            var result = new Dictionary<Guid, ShortItemBumpInfo>();
            foreach (var position in items)
            {
                if (!position.Any())
                {
                    continue;
                }

                var minDateTimeOfBatch = position.Min(item => item.CloseDate);
                var maxDateTimeOfBatch = position.Max(item => item.StatusChangedTime);

                double totalSeconds = 0;
                bool isDateShownExists = false;
                if (dateShown.HasValue && dateShown.Value > minDateTimeOfBatch)
                {
                    isDateShownExists = true;
                    totalSeconds = maxDateTimeOfBatch.Subtract(dateShown.Value).TotalSeconds;
                }
                else
                {
                    totalSeconds = maxDateTimeOfBatch.Subtract(minDateTimeOfBatch).TotalSeconds;
                }

                var positionInfo = position.FirstOrDefault(position => !position.Deleted);

                if (positionInfo == null)
                {
                    continue;
                }

                if (this.debugEnabled && isDateShownExists)
                {
                    this.logger.Info($"For item {positionInfo.ItemId} set totalSecondsCurrentItem with dateShown.Value {dateShown.Value:O} for terminal {this.terminalSettings.Code}");
                }

                var item = new ShortItemBumpInfo
                {
                    Amount = position.Sum(item => item.Amount),
                    BumpToStatusCode = positionInfo.BumpToStatusCode,
                    CloseDate = minDateTimeOfBatch,
                    Deleted = false,
                    ItemId = positionInfo.ItemId,
                    TimeBumped = positionInfo.TimeBumped,
                    TotalSecondsCurrentItem = totalSeconds,
                    StatusChangedTime = maxDateTimeOfBatch
                };
                // Keys cannot clash, because the input is keyed by item id and each item sits in
                // exactly one group.
                result.Add(item.ItemId, item);
            }

            return result;
        }

        /// <summary>
        /// True only when the order already has recorded items and CompareItems reports a match;
        /// whole-order entries carry no items, so they never match here.
        /// </summary>
        private bool CompareOrderItemsInfoWithRecent(Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, Guid orderId)
        {
            if (!this.lastAveragedOrders.ContainsKey(orderId))
            {
                return false;
            }

            if (this.lastAveragedOrders[orderId].Items.Any()
                && this.lastAveragedOrders[orderId].CompareItems(itemBumpInfos))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one entry for each live, not yet counted item that has an action for this
        /// terminal and whose per-item state has reached the status this terminal bumps to.
        /// CloseDate is the item's print time and StatusChangedTime is the time that state was
        /// reached. An item with no bump time gets the current time, written onto the item itself
        /// and saved with the bump info when an order is supplied.
        /// </summary>
        private Dictionary<Guid, ShortItemBumpInfo> GetShortItemsBumpInfo(BumpInfoData data, KitchenOrderStates state, IKitchenOrder order = null)
        {
            var result = new Dictionary<Guid, ShortItemBumpInfo>();
            DateTime serverTime = DateTime.Now;

            foreach (var item in data.Items)
            {
                if (item.deleted)
                {
                    continue;
                }

                if (this.lastAveragedOrders.ContainsKey(data.Id) && this.lastAveragedOrders[data.Id].Items.ContainsKey(item.id))
                {
                    continue;
                }

                var itemAction = item.actions.FirstOrDefault(action => action.terminalCode == this.terminalSettings.Code);
                if (itemAction == null)
                {
                    continue;
                }

                if (!item.TimeBumped.HasValue)
                {
                    item.TimeBumped = serverTime;
                }

                var itemState = state.item_states?.FirstOrDefault(itemStateInfo => itemStateInfo.id == item.id);
                // The action's status code is matched against the numeric value of each per-item
                // state.
                var itemStateForTerminal = itemState?.states?.FirstOrDefault(itemStateInfoForTerminal =>
                    (int) itemStateInfoForTerminal.state == itemAction.bumpToStatusCode);
                if (itemStateForTerminal == null)
                {
                    continue;
                }

                var shortItemInfo = new ShortItemBumpInfo
                {
                    ItemId = item.id,
                    BumpToStatusCode = itemAction.bumpToStatusCode,
                    Deleted = item.deleted,
                    Amount = item.Amount,
                    CloseDate = item.PrintTime,
                    StatusChangedTime = itemStateForTerminal.changed
                };
                if (!result.ContainsKey(item.id))
                {
                    result.Add(shortItemInfo.ItemId, shortItemInfo);
                }

                if (item.TimeBumped.HasValue)
                {
                    shortItemInfo.TimeBumped = item.TimeBumped.Value;
                }
            }

            if (order != null)
            {
                this.storageService.UpdateBumpInfo(order, data);
            }

            return result;
        }

        /// <summary>
        /// Averages a whole order as the seconds from StartAverageDate to the moment the order
        /// reached ready, or served in DT mode. It needs this terminal's action, that state, a
        /// start date, an open shift and a bump time strictly after the shift opened. Example:
        /// start at 12:00:00 and ready at 12:07:30 give 450 s; with the bucket at hour 12 that adds
        /// to the hour and the day, while a ready time of 13:02 adds only to the day.
        /// </summary>
        private bool CalculateByOrder(BumpInfoData bumpInfo, BumpStates states)
        {
            if (states?.states?.Any() != true)
            {
                return false;
            }

            var orderAction = bumpInfo.Actions.FirstOrDefault(action => action.terminalCode == this.terminalSettings.Code);
            if (orderAction?.bumpToStatusCode == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} not found data for terminal {this.terminalSettings.Code}");
                return false;
            }

            KitchenOrderState state = null;
            if (this.terminalSettings.IsDtMode)
            {
                state = states.states.FirstOrDefault(stateToChange => stateToChange.state == KitchenOrderStatus.OrderIsServed);
            }
            else
            {
                state = states.states.FirstOrDefault(stateToChange => stateToChange.state == KitchenOrderStatus.OrderIsReady);
            }

            if (state == null)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} not found state for terminal {this.terminalSettings.Code}");
                return false;
            }

            double totalTime = 0;
            if (!bumpInfo.StartAverageDate.HasValue)
            {
                return false;
            }

            if (!this.fiscalStateOpened)
            {
                this.logger.Info("[AverageCalculationService.CalculateByOrder] fiscal state is close");
                return false;
            }

            if (!this.fiscalStateDate.HasValue)
            {
                this.logger.Info("[AverageCalculationService.CalculateByOrder] fiscal state date is empty");
                return false;
            }

            if (this.fiscalStateDate.Value >= bumpInfo.BumpTime)
            {
                this.logger.Info("[AverageCalculationService.CalculateByOrder] order is not for current fiscal state date");
                return false;
            }

            var changed = state.changed;
            totalTime = changed.Subtract(bumpInfo.StartAverageDate.Value).TotalSeconds;
            if (this.debugEnabled)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} set totalSecondsCurrentItem with date.Value {bumpInfo.StartAverageDate:O} for terminal {this.terminalSettings.Code}");
            }

            // A duration of exactly zero is not counted.
            if (totalTime == 0)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} currentTotalSeconds = 0 {this.terminalSettings.Code}");
                return false;
            }

            double totalSeconds = 0;
            double totalSecondsByBusinessDay = 0;
            changed = state.changed;
            if (changed.TimeOfDay.Hours - this.currentAverageResult.CurrentPeriodTime.TimeOfDay.Hours == 0)
            {
                totalSeconds = totalTime;
            }

            totalSecondsByBusinessDay = totalTime;
            if (totalSeconds == 0 && totalSecondsByBusinessDay == 0)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} totalSeconds == 0 && totalSecondsByBusinessDay == 0 {this.terminalSettings.Code}");
                return false;
            }

            if (this.debugEnabled)
            {
                this.logger.Info($"[AverageCalculationService.CalculateByOrder] for order {bumpInfo.Id} {bumpInfo.OrderNumber} get totalSeconds = {totalSeconds} totalSecondsByBusinessDay = {totalSecondsByBusinessDay} for terminal {this.terminalSettings.Code}");
            }

            lock (this.averageLock)
            {
                this.CalculateAverageByOrder(totalSeconds, totalSecondsByBusinessDay, this.currentAverageResult);
            }
            // Marks the order as counted; CreateTime starts its ClearTimeout window.
            this.lastAveragedOrders.TryAdd(bumpInfo.Id, new OrderShortInfo
            {
                OrderId = bumpInfo.Id,
                CreateTime = DateTime.Now
            });
            return true;
        }

        /// <summary>
        /// Running mean per order: nonzero hourly seconds add one order to the hour and recompute
        /// the rounded mean, and nonzero day seconds do the same for the day. Example: earlier
        /// orders of 450 s and 301 s give 751 / 2 = 375.5, which rounds away from zero to 376. A
        /// call with zero hourly seconds changes only the day figures.
        /// </summary>
        public void CalculateAverageByOrder(double totalSeconds, double totalSecondsByBusinessDay, AverageResult currentResult)
        {
            if (this.debugEnabled)
            {
                if (currentResult is AverageItemsResult currentAverage)
                {
                    var currentAverageSerialize = SerializeHelper.Serialize(currentAverage);
                    this.logger.Info($"[AverageCalculationService.CalculateAverageByOrder] current average result before editing {currentAverageSerialize} for terminal {this.terminalSettings.Code}");
                    this.logger.Info($"[AverageCalculationService.CalculateAverageByOrder] current fiscal state date = {this.fiscalStateDate} status = {this.fiscalStateOpened} for terminal {this.terminalSettings.Code}");
                }
            }

            if (totalSeconds != 0)
            {
                currentResult.OrdersCount += 1;
                currentResult.TimeSum += totalSeconds;
                var roundedAverage = currentResult.TimeSum / currentResult.OrdersCount;
                currentResult.ResultAverageByHour = (int) Math.Round(roundedAverage, MidpointRounding.AwayFromZero);
            }

            if (totalSecondsByBusinessDay == 0)
            {
                return;
            }

            currentResult.OrdersCountByBusinessDay += 1;
            currentResult.TimeSumByBusinessDay += totalSecondsByBusinessDay;
            var roundedAverageByBusinessDay = currentResult.TimeSumByBusinessDay / currentResult.OrdersCountByBusinessDay;
            currentResult.ResultAverageByBusinessDay = (int) Math.Round(roundedAverageByBusinessDay, MidpointRounding.AwayFromZero);
            if (this.debugEnabled)
            {
                if (currentResult is AverageItemsResult currentAverage)
                {
                    var currentAverageSerialize = SerializeHelper.Serialize(currentAverage);
                    this.logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result after editing {currentAverageSerialize} for terminal {this.terminalSettings.Code}");
                }
            }
        }

        /// <summary>
        /// Running mean per piece: the summed Amount of the merged batches is added to the piece
        /// count and the seconds to the time sum, so the result is seconds per piece. Example:
        /// amounts 2 and 1 with 600 s give TotalItems 3 and a mean of 200. The count is rounded to
        /// even, so 2.5 becomes 2 and 3.5 becomes 4. Nothing changes when the result is not an
        /// AverageItemsResult or when the summed amount is negative.
        /// </summary>
        public void CalculateAverageByItems(double totalSeconds, double totalSecondsByBusinessDay, List<ShortItemBumpInfo> itemBumpInfos, AverageResult currentResult)
        {
            if (!(currentResult is AverageItemsResult currentAverage))
            {
                return;
            }

            if (this.debugEnabled)
            {
                var currentAverageSerialize = SerializeHelper.Serialize(currentAverage);
                this.logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result before editing {currentAverageSerialize} for terminal {this.terminalSettings.Code}");
                this.logger.Info($"[AverageCalculationService.CalculateAverageByItems] current fiscal state date = {this.fiscalStateDate} status = {this.fiscalStateOpened} for terminal {this.terminalSettings.Code}");
            }

            var countOfItems = itemBumpInfos.Sum(item => item.Amount);
            if (countOfItems < 0)
            {
                return;
            }

            if (totalSeconds > 0)
            {
                currentAverage.TotalItems += (int) Math.Round(countOfItems, MidpointRounding.ToEven);
                currentAverage.TimeSum += totalSeconds;
                if (currentAverage.TotalItems > 0)
                {
                    var roundedAverage = currentAverage.TimeSum / currentAverage.TotalItems;
                    currentAverage.ResultAverageByHour = (int) Math.Round(roundedAverage, MidpointRounding.AwayFromZero);
                }
            }

            if (totalSecondsByBusinessDay == 0)
            {
                return;
            }

            currentAverage.TotalItemsByBusinessDay += (int) Math.Round(countOfItems, MidpointRounding.ToEven);
            currentAverage.TimeSumByBusinessDay += totalSecondsByBusinessDay;
            if (currentAverage.TotalItemsByBusinessDay > 0)
            {
                var roundedAverageByBusinessDay = currentAverage.TimeSumByBusinessDay / currentAverage.TotalItemsByBusinessDay;
                currentAverage.ResultAverageByBusinessDay = (int) Math.Round(roundedAverageByBusinessDay, MidpointRounding.AwayFromZero);
            }
            if (this.debugEnabled)
            {
                var currentAverageSerialize = SerializeHelper.Serialize(currentAverage);
                this.logger.Info($"[AverageCalculationService.CalculateAverageByItems] current average result after editing {currentAverageSerialize} for terminal {this.terminalSettings.Code}");
            }
        }

        /// <summary>
        /// Subscribers run synchronously on whatever thread made the change (the worker, the timer
        /// or the caller of FiscalStateUpdated), so an exception from a subscriber reaches that
        /// caller. Timing is measured only when trace logging is on.
        /// </summary>
        private void SendCurrentAverage()
        {
            Stopwatch stopWatch = null;
            this.logger.Info($"[AverageCalculationService.SendCurrentAverage] trying to send current average result. subscriber is exists? {AverageChanged != null}");
            if (this.logger.IsTraceEnabled)
            {
                stopWatch = Stopwatch.StartNew();
            }

            this.AverageChanged?.Invoke(this, currentAverageResult);

            if (this.logger.IsTraceEnabled)
            {
                stopWatch?.Stop();
                this.logger.Trace($"[AverageCalculationService.SendCurrentAverage] end sending. took {stopWatch.ElapsedMilliseconds}");
            }
        }

        /// <summary>
        /// The finalizer only marks the object disposed; the queue, the timer and the token source
        /// are released only through Dispose().
        /// </summary>
        ~AverageCalculationService()
        {
            this.Dispose(false);
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Order matters here. CompleteAdding and Cancel wake the worker out of Take, the timer is
        /// stopped, and the worker task is waited on before the queue and the token source are
        /// disposed, so the worker does not touch disposed objects. A failure in these steps is
        /// logged, and the finally block still disposes everything.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    this.ordersToAverage?.CompleteAdding();
                    this.cancellationSource?.Cancel();
                    this.averageCalculationTimer?.Stop();
                    this.averageWorkerTask?.Wait();
                }
                catch (Exception ex)
                {
                    this.logger?.Error(ex.Message);
                }
                finally
                {
                    this.ordersToAverage?.Dispose();
                    this.cancellationSource?.Dispose();
                    this.averageCalculationTimer?.Dispose();
                }
            }

            this._disposed = true;
        }
    }
}
