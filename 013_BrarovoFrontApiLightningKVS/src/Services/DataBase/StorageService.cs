/*
 * A facade that owns one DBOperationsQueue and, after Connect, four caching services sharing that
 * queue and one SQLite connection string built from the database name. Each public accessor
 * forwards to one of those services. It wraps the call in trace logging and, only when trace is
 * enabled, a stopwatch whose elapsed milliseconds go into the closing message. Connect must run
 * first: until then the service fields are null, so most forwards throw, GetFiscalState returns
 * null and ClearData does nothing. UpdateFiscalState pushes the new fiscal date into both bump
 * services and then triggers cleanup across all four, and Dispose disposes only the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase
{
	/// <summary>
	/// Сервис кеширования данных для передачи на ксв
	/// Кеширует бд на локальном диске + на время приложения не выгружает данные
	/// </summary>
	public class StorageService : IStorageService, IDisposable
	{
		/// <summary>
		/// Set before the services are built so a repeated Connect returns at once, and reset on
		/// failure so Connect can be retried.
		/// </summary>
		public bool IsInited { get; private set; }

		private readonly int timespanWhenRecordObsolete;
		private readonly string dbName;
		private readonly ILog logger;
		private readonly IOperationService operationService;
		/// <summary>
		/// These four are assigned only in Connect and stay null until it gets to them.
		/// </summary>
		private IOrderInfoService orderInfoService;
		private IBumpStatesService bumpStateService;
		private IBumpInfoService bumpInfoService;
		private IFiscalStateCashService fiscalStateCashService;
		/// <summary>
		/// Created in the constructor, so it exists even if Connect never succeeds. Every service
		/// receives this same instance, so their database writes share one queue.
		/// </summary>
		private readonly DBOperationsQueue dbOperationsQueue;

		public StorageService(string dbName, int timespanWhenRecordObsolete,
			ILog logger, IOperationService operationService)
		{
			if (string.IsNullOrEmpty(dbName))
			{
				throw new ArgumentNullException(nameof(dbName));
			}

			// Zero is rejected with ArgumentNullException, while negative values pass. The value
			// is later handed to OrderInfoService, which treats it as hours.
			this.timespanWhenRecordObsolete = timespanWhenRecordObsolete == default
				? throw new ArgumentNullException(nameof(timespanWhenRecordObsolete))
				: timespanWhenRecordObsolete;
			this.dbName = dbName;
			// logger and operationService are stored unchecked here; OrderInfoService rejects null
			// ones when Connect builds it.
			this.logger = logger;
			this.operationService = operationService;
			dbOperationsQueue = new DBOperationsQueue(logger);
		}

		public void InsertBumpState(Guid orderId, KitchenOrderStates state)
		{
			// The stopwatch exists only with trace on; otherwise write?.ElapsedMilliseconds is
			// null and the closing message shows an empty duration.
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(InsertBumpState)}] start write info for order {orderId}");
			bumpStateService.Insert(orderId, state);
			write?.Stop();
			logger.Trace($"[{nameof(InsertBumpState)}] insert info took {write?.ElapsedMilliseconds} for order {orderId}");
		}

		public void InsertOrderInfo(IKitchenOrder orderInfo, DateTime timeCreated)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(InsertOrderInfo)}] start write info for order {orderInfo.Id}");
			orderInfoService.Insert(orderInfo, timeCreated);
			write?.Stop();
			logger.Trace($"[{nameof(InsertOrderInfo)}] insert info took {write?.ElapsedMilliseconds}");
		}

		public void InsertBumpInfo(IKitchenOrder order, KitchenOrderDataDto data, DateTime timeCreated)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(InsertBumpInfo)}] start write info for order {order.Id}");
			bumpInfoService.Insert(order, data, timeCreated);
			write?.Stop();
			logger.Trace($"[{nameof(InsertBumpInfo)}] insert info took {write?.ElapsedMilliseconds}");
		}

		public BumpStates GetBumpStates(Guid orderId)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(GetBumpStates)}] get info for order {orderId}");
			var result = bumpStateService.Get(orderId);
			write?.Stop();
			logger.Trace($"[{nameof(GetBumpStates)}] get info took {write?.ElapsedMilliseconds}");
			return result;
		}

		public OrderInfoCashed GetOrderInfo(Guid orderId)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(GetOrderInfo)}] get info for order {orderId}");
			var result = orderInfoService.Get(orderId);
			write?.Stop();
			logger.Trace($"[{nameof(GetOrderInfo)}] get info took {write?.ElapsedMilliseconds}");
			return result;
		}

		public BumpInfoData GetBumpInfo(Guid orderId)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(GetBumpInfo)}] get info for order {orderId}");
			var result = bumpInfoService.Get(orderId);
			write?.Stop();
			logger.Trace($"[{nameof(GetBumpInfo)}] get info took {write?.ElapsedMilliseconds}");
			return result;
		}

		public FiscalState GetFiscalState()
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace( "[GetFiscalState] get info for fiscal state");
			// Returns null when Connect has not created the fiscal state service yet.
			var result = fiscalStateCashService?.State;
			write?.Stop();
			logger.Trace($"[{nameof(GetFiscalState)}] get info took {write?.ElapsedMilliseconds}");
			return result;
		}

		public List<BumpInfoData> GetAllBumpInfo()
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[GetAllBumpInfo] get info for orders");
			var result = bumpInfoService.GetAllBumpInfo();
			write?.Stop();
			logger.Trace($"[{nameof(GetAllBumpInfo)}] get info took {write?.ElapsedMilliseconds}");
			return result;
		}


		public void UpdateBumpStates(BumpStates state, KitchenOrderStates routingState)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateBumpStates)}] update info for order {state.Id}");
			bumpStateService.Update(state, routingState);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateBumpStates)}] update info took {write?.ElapsedMilliseconds}");
		}

		/// <summary>
		/// When order is null, OrderInfoService looks the order up by orderDto.Id before updating.
		/// </summary>
		public void UpdateOrderInfo(KvsOrderDto orderDto, string sauceMask, IKitchenOrder order = null,
			bool isClearBackgroundColor = false)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateOrderInfo)}] update info for order {orderDto.Id} isClearBackgroundColor {isClearBackgroundColor}");
			orderInfoService.Update(orderDto, sauceMask, order, isClearBackgroundColor);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateOrderInfo)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateDeletedPositions)}] update info for order {order.Id}");
			orderInfoService.UpdateForDeletedPosition(order, orderInfo);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateDeletedPositions)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateOrderInfoBackgroundColor(OrderInfoCashed orderInfoCashed, string backgroundColor)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			// The passed object is changed in place by the service when the colour differs, so the
			// caller's reference sees the new colour.
			logger.Trace($"[{nameof(UpdateOrderInfoBackgroundColor)}] update info for order {orderInfoCashed.Id} backgrounColor {backgroundColor}");
			orderInfoService.UpdateBackgroundColor(orderInfoCashed, backgroundColor);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateOrderInfoBackgroundColor)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateOrderInfoOutOfTurn(OrderInfoCashed orderInfoCashed, KvsOrderDto orderDto, string terminalCode)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateOrderInfoOutOfTurn)}] update info for order {orderInfoCashed.Id}");
			orderInfoService.UpdateOutOfTurnInfo(orderInfoCashed, orderDto, terminalCode);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateOrderInfoOutOfTurn)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateBumpInfoByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateBumpInfoByKvsOrderDto)}] update info for order {orderDto.Id}");
			bumpInfoService.UpdateByKvsOrderDto(orderDto, bumpInfo);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateBumpInfoByKvsOrderDto)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateBumpInfo(IKitchenOrder order, IBumpActionInfo info)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}

			logger.Trace($"[{nameof(UpdateBumpInfo)}] update info for order {order.Id}");
			bumpInfoService.Update(order, info);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateBumpInfo)}] update info took {write?.ElapsedMilliseconds}");
		}

		public void UpdateFiscalState(FiscalState fiscalState)
		{
			Stopwatch write = null;
			if (logger.IsTraceEnabled)
			{
				write = Stopwatch.StartNew();
			}
			
			logger.Trace( "[UpdateFiscalState] update info for fiscal state");
			// The steps below read the date from the cache service's State after this update,
			// passing null when State is null.
			fiscalStateCashService.Update(fiscalState);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateFiscalState)}] update fiscalStateCashService took {write?.ElapsedMilliseconds}");

			logger.Trace( "[UpdateFiscalState] update info for bumpInfoService");
			// Restart reuses one stopwatch, so each logged figure covers only its own step.
			write?.Restart();
			bumpInfoService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateFiscalState)}] update bumpInfoService took {write?.ElapsedMilliseconds}");

			logger.Trace( "[UpdateFiscalState] update info for bumpStateService");
			write?.Restart();
			bumpStateService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
			write?.Stop();
			logger.Trace($"[{nameof(UpdateFiscalState)}] update bumpStateService took {write?.ElapsedMilliseconds}");
			
			logger.Trace( "[UpdateFiscalState] ClearData");
			write?.Restart();
			// Cleanup runs last, after both bump services have the new fiscal date. For order info
			// it only queues deletion, so that part of the timing covers enqueueing.
			ClearData();
			write?.Stop();
			logger.Trace($"[{nameof(UpdateFiscalState)}] ClearData took {write?.ElapsedMilliseconds}");
		}

		#region [Settings]

		public void Connect()
		{
			if (IsInited)
			{
				return;
			}

			try
			{
				IsInited = true;
				// One connection string is shared by all four repositories.
				var connectionString = SqliteHelper.BuildConnectionString(dbName);
				var orderInfoRepository = new OrderInfoRepository(connectionString, logger);
				orderInfoService = new OrderInfoService(orderInfoRepository, logger, operationService,
					timespanWhenRecordObsolete, dbOperationsQueue);
				var fiscalStateRepository = new FiscalStateRepository(connectionString, logger);
				fiscalStateCashService = new FiscalStateCashService(fiscalStateRepository, logger, dbOperationsQueue);
				var bumpStatesRepository = new BumpStatesRepository(connectionString, logger);
				bumpStateService = new BumpStatesService(bumpStatesRepository, logger, dbOperationsQueue);
				var bumpInfoRepository = new BumpInfoRepository(connectionString, logger);
				bumpInfoService = new BumpInfoService(bumpInfoRepository, logger, dbOperationsQueue);

				// Gives both bump services the persisted fiscal date at start-up, the same step
				// UpdateFiscalState repeats later; a missing state passes null.
				bumpStateService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
				bumpInfoService.UpdateFiscalStateDate(fiscalStateCashService.State?.date);
			}
			catch(Exception exc) {
				// Services built before the exception stay assigned, so a retry replaces them.
				logger.Error($"StorageService:Connect {exc}");
				IsInited = false;
			}
		}

		public void ClearData()
		{
			// Null-conditional calls skip services not yet created, so this can be called before
			// Connect.
			orderInfoService?.ClearData();
			fiscalStateCashService?.ClearData();
			bumpInfoService?.ClearData();
			bumpStateService?.ClearData();
		}

		#endregion [Settings]

		#region [IDisposable]

		public void Dispose()
		{
			// Only the queue is disposed; the services and repositories built in Connect are not
			// disposed here.
			dbOperationsQueue?.Dispose();
		}

		#endregion [IDisposable]
	}
}
