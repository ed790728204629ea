/*
 * Facade over an SQLite-backed cache of kitchen order data: order info, bump states, bump info and
 * the fiscal state. The constructor only validates and stores its settings and creates one
 * DBOperationsQueue. Connect builds a connection string from the database name, creates a
 * repository and a service for each of the four kinds of data, all sharing that queue, and pushes
 * the cached fiscal date into the two bump services. Every other method forwards to one of those
 * services and, when trace logging is on, times the call with a Stopwatch. Connect must succeed
 * before the forwarding methods are used, and Dispose releases the shared queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Entities.RemoteOperation;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Interfaces;
    using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

    /// <inheritdoc cref="IStorageService"/>
    public class StorageService : IStorageService, IDisposable
    {
        /// <summary>
        /// Period for deleting obsolete orders, passed only to OrderInfoService; the constructor
        /// rejects zero.
        /// </summary>
        private readonly int timespanWhenRecordObsolete;
        private readonly IStorageHelper storageHelper;
        private readonly string dbName;

        private readonly ILog logger;

        /// <summary>
        /// Применяется для получения данных о заказе из пу
        /// </summary>
        private readonly IOperationService operationService;

        /// <summary>
        /// The four services below stay null until Connect assigns them. Most forwarding methods
        /// dereference them without a check, while GetFiscalState and ClearData use
        /// null-conditional access.
        /// </summary>
        private IOrderInfoService orderInfoService;

        private IBumpStatesService bumpStateService;

        private IBumpInfoService bumpInfoService;

        private IFiscalStateCashService fiscalStateCashService;

        /// <summary>
        /// One queue is shared by all four services created in Connect. It is built in the
        /// constructor so it exists before Connect and can be released by Dispose.
        /// </summary>
        private readonly DBOperationsQueue dbOperationsQueue;

        /// <inheritdoc />
        public bool IsInited { get; private set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dbName">имя базы, с которой должен работать плагин</param>
        /// <param name="timespanWhenRecordObsolete">период времени для удаления устаревших заказов</param>
        public StorageService(string dbName, int timespanWhenRecordObsolete, IStorageHelper storageHelper, ILog logger, IOperationService operationService)
        {
            // A null or empty name fails here, before any queue or connection is created.
            if (string.IsNullOrEmpty(dbName))
            {
                throw new ArgumentNullException(nameof(dbName));
            }

            // Only zero is rejected; a negative period passes this check.
            if (timespanWhenRecordObsolete == 0)
            {
                throw new ArgumentNullException(nameof(timespanWhenRecordObsolete));
            }

            this.timespanWhenRecordObsolete = timespanWhenRecordObsolete;
            this.storageHelper = storageHelper;
            this.dbName = dbName;
            this.logger = logger;
            this.operationService = operationService;
            // The queue receives only the logger; no database is touched until Connect.
            this.dbOperationsQueue = new DBOperationsQueue(logger);
        }

        /// <inheritdoc />
        public void InsertBumpState(Guid orderId, KitchenOrderStates state)
        {
            // The Stopwatch exists only when trace logging is enabled. When it is null, sw?.Stop()
            // is skipped and the elapsed value in the message is null, so timing adds nothing
            // beyond building the message strings. The same pattern repeats in every forwarding
            // method below.
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(InsertBumpState)}] start write info for order {orderId}");
            // bumpStateService is assigned in Connect, so calling this beforehand throws a
            // NullReferenceException.
            bumpStateService.Insert(orderId, state);
            sw?.Stop();
            logger.Trace($"[{nameof(InsertBumpState)}] insert info took {sw?.ElapsedMilliseconds} for order {orderId}");
        }

        /// <inheritdoc />
        public void InsertOrderInfo(IKitchenOrder orderInfo)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(InsertOrderInfo)}] start write info for order {orderInfo.Id}");
            orderInfoService.Insert(orderInfo);
            sw?.Stop();
            logger.Trace($"[{nameof(InsertOrderInfo)}] insert info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void InsertBumpInfo(IKitchenOrder order, KitchenOrderDataDto data)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(InsertBumpInfo)}] start write info for order {order.Id}");
            bumpInfoService.Insert(order, data);
            sw?.Stop();
            logger.Trace($"[{nameof(InsertBumpInfo)}] insert info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public BumpStates GetBumpStates(Guid orderId)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(GetBumpStates)}] get info for order {orderId}");
            var result = bumpStateService.Get(orderId);
            sw?.Stop();
            logger.Trace($"[{nameof(GetBumpStates)}] get info took {sw?.ElapsedMilliseconds}");
            return result;
        }

        /// <inheritdoc />
        public OrderInfoCashed GetOrderInfo(Guid orderId)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(GetOrderInfo)}] get info for order {orderId}");
            var result = orderInfoService.Get(orderId);
            sw?.Stop();
            logger.Trace($"[{nameof(GetOrderInfo)}] get info took {sw?.ElapsedMilliseconds}");
            return result;
        }

        /// <inheritdoc />
        public BumpInfoData GetBumpInfo(Guid orderId)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(GetBumpInfo)}] get info for order {orderId}");
            var result = bumpInfoService.Get(orderId);
            sw?.Stop();
            logger.Trace($"[{nameof(GetBumpInfo)}] get info took {sw?.ElapsedMilliseconds}");
            return result;
        }

        /// <inheritdoc />
        public FiscalState GetFiscalState()
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(GetFiscalState)}] get info for fiscal state");
            // The only reader that runs without a connected store: before Connect it returns null
            // instead of throwing.
            var result = fiscalStateCashService?.State;
            sw?.Stop();
            logger.Trace($"[{nameof(GetFiscalState)}] get info took {sw?.ElapsedMilliseconds}");
            return result;
        }

        /// <inheritdoc />
        public List<BumpInfoData> GetAllBumpInfo()
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(GetAllBumpInfo)}] get info for orders");
            var result = bumpInfoService.GetAllBumpInfo();
            sw?.Stop();
            logger.Trace($"[{nameof(GetAllBumpInfo)}] get info took {sw?.ElapsedMilliseconds}");
            return result;
        }

        /// <inheritdoc />
        public void UpdateBumpStates(BumpStates state, KitchenOrderStates routingState)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateBumpStates)}] update info for order {state.Id}");
            bumpStateService.Update(state, routingState);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateBumpStates)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateOrderInfo(KvsOrderDto orderDto, IKitchenOrder order = null, bool isClearBackgroundColor = false)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateOrderInfo)}] update info for order {orderDto.Id}");
            // order and isClearBackgroundColor are optional and passed through as given; how a
            // null order is handled is left to OrderInfoService.
            orderInfoService.Update(orderDto, order, isClearBackgroundColor);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateOrderInfo)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateDeletedPositions)}] update info for order {order.Id}");
            orderInfoService.UpdateForDeletedPosition(order, orderInfo);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateDeletedPositions)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateOrderInfoBackgroundColor(OrderInfoCashed orderInfoCashed, string backgroundColor)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateOrderInfoBackgroundColor)}] update info for order {orderInfoCashed.Id}");
            orderInfoService.UpdateBackgroundColor(orderInfoCashed, backgroundColor);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateOrderInfoBackgroundColor)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateOrderInfoOutOfTurn(
            OrderInfoCashed orderInfoCashed,
            KvsOrderDto orderDto,
            string terminalCode)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateOrderInfoOutOfTurn)}] update info for order {orderInfoCashed.Id}");
            orderInfoService.UpdateOutOfTurnInfo(orderInfoCashed, orderDto, terminalCode);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateOrderInfoOutOfTurn)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateBumpInfoByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateBumpInfoByKvsOrderDto)}] update info for order {orderDto.Id}");
            bumpInfoService.UpdateByKvsOrderDto(orderDto, bumpInfo);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateBumpInfoByKvsOrderDto)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateBumpInfo(IKitchenOrder order, IBumpActionInfo info)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateBumpInfo)}] update info for order {order.Id}");
            bumpInfoService.Update(order, info);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateBumpInfo)}] update info took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc />
        public void UpdateFiscalState(FiscalState fiscalState)
        {
            Stopwatch sw = null;
            if (logger.IsTraceEnabled)
            {
                sw = Stopwatch.StartNew();
            }

            logger.Trace($"[{nameof(UpdateFiscalState)}] update info for fiscal state");
            // Order matters here. The cache is updated first, so the date read below comes from
            // the new state; both bump services then receive that date, and only after that is
            // stored data cleared.
            fiscalStateCashService.Update(fiscalState);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateFiscalState)}] update {nameof(fiscalStateCashService)} took {sw?.ElapsedMilliseconds}");

            logger.Trace($"[{nameof(UpdateFiscalState)}] update info for {nameof(bumpInfoService)}");
            // Restart resets the single Stopwatch, so each trace line reports the time of its own
            // step only.
            sw?.Restart();
            // State?.date passes null to the bump services if the cache holds no state after the
            // update.
            bumpInfoService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateFiscalState)}] update {nameof(bumpInfoService)} took {sw?.ElapsedMilliseconds}");

            logger.Trace($"[{nameof(UpdateFiscalState)}] update info for {nameof(bumpStateService)}");
            sw?.Restart();
            bumpStateService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateFiscalState)}] update {nameof(bumpStateService)} took {sw?.ElapsedMilliseconds}");

            logger.Trace($"[{nameof(UpdateFiscalState)}] {nameof(ClearData)}");
            sw?.Restart();
            // ClearData runs after the date propagation and calls ClearData on all four services,
            // including the fiscal cache just updated; what each one removes is decided by that
            // service.
            ClearData();
            sw?.Stop();
            logger.Trace($"[{nameof(UpdateFiscalState)}] {nameof(ClearData)} took {sw?.ElapsedMilliseconds}");
        }

        /// <inheritdoc cref="IStorageService"/>
        public void Connect()
        {
            // A call after a successful Connect does nothing. IsInited is set to true before the
            // services are built and reset to false on failure, so after an exception a later call
            // tries again.
            if (IsInited)
            {
                return;
            }

            try
            {
                IsInited = true;
                // One connection string is shared by all four repositories.
                var connectionString = SqliteHelper.BuildConnectionString(this.dbName);

                var orderInfoRepository = new OrderInfoRepository(connectionString, logger);
                // Only the order-info service receives the operation service and the
                // obsolete-record period; all four services share dbOperationsQueue.
                this.orderInfoService = new OrderInfoService(orderInfoRepository, storageHelper, logger, operationService, timespanWhenRecordObsolete, dbOperationsQueue);
                
                var fiscalStateRepository = new FiscalStateRepository(connectionString, logger);
                fiscalStateCashService = new FiscalStateCashService(fiscalStateRepository, logger, dbOperationsQueue);

                var bumpStateRepository = new BumpStatesRepository(connectionString, logger);
                this.bumpStateService = new BumpStatesService(bumpStateRepository, this.storageHelper, this.logger, dbOperationsQueue);

                var bumpInfoRepository = new BumpInfoRepository(connectionString, logger);
                this.bumpInfoService = new BumpInfoService(bumpInfoRepository, storageHelper, logger, dbOperationsQueue);

                // Once all four services exist, the cached fiscal date is handed to both bump
                // services, or null if no state is stored. UpdateFiscalState repeats the same step
                // later.
                bumpStateService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
                bumpInfoService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers must check IsInited rather than
                // expect an exception. Services assigned before the failure keep their values.
                logger.Error($"StorageService:Connect {ex}");
                IsInited = false;
            }
        }

        /// <inheritdoc />
        public void ClearData()
        {
            // Null-conditional calls let this run before Connect, or after a partial one, without
            // throwing; services not yet created are skipped.
            orderInfoService?.ClearData();
            fiscalStateCashService?.ClearData();
            bumpInfoService?.ClearData();
            bumpStateService?.ClearData();
        }

        /// <inheritdoc />
        public void Dispose() => dbOperationsQueue?.Dispose();
    }
}
