/*
 * Keeps cached order info in an in-memory dictionary keyed by order id, backed by a repository,
 * while every database write goes onto the shared operations queue so callers only touch the
 * dictionary synchronously. The constructor preloads records younger than the configured age in
 * hours, and Get falls back to the repository on a miss and caches what it finds. Insert and the
 * update methods build new info through OrderInfoCashedHelper and skip writing when the result
 * compares equal to what is cached. Otherwise they go through UpdateInfo, which chooses Insert or
 * Update before writing the dictionary. ClearData queues deletion of records at or past the age
 * limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase
{
	/// <summary>
	/// Сервис кеширования данных для передачи на ксв
	/// Кеширует бд на локальном диске + на время приложения не выгружает данные
	/// </summary>
	public class OrderInfoService : IOrderInfoService
	{
		/// <summary>
		/// Replaced wholesale by LoadData during construction; afterwards entries are added or
		/// overwritten, never removed here.
		/// </summary>
		public ConcurrentDictionary<Guid, OrderInfoCashed> Orders { get; set; }

		private readonly IOrderInfoRepository orderInfoCashedRepository;
		private readonly ILog logger;
		private readonly IOperationService operationService;
		/// <summary>
		/// Age limit in hours, compared against TotalHours; with 24, a record created 25 hours ago
		/// is skipped at load and deleted by ClearData, while one created 23 hours ago is kept.
		/// </summary>
		private readonly int timespanWhenRecordObsolete;
		private readonly DBOperationsQueue dbOperationsQueue;

		public OrderInfoService(IOrderInfoRepository orderInfoCashedRepository, ILog logger,
			IOperationService operationService, int timespanWhenRecordObsolete, DBOperationsQueue dbOperationsQueue)
		{
			this.orderInfoCashedRepository = orderInfoCashedRepository ??
			                                 throw new ArgumentNullException(nameof(orderInfoCashedRepository));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
			this.timespanWhenRecordObsolete = timespanWhenRecordObsolete;
			this.dbOperationsQueue = dbOperationsQueue ?? throw new ArgumentNullException(nameof(dbOperationsQueue));
			Orders = new ConcurrentDictionary<Guid, OrderInfoCashed>();
			// Runs synchronously in the constructor; any repository error is logged and leaves
			// Orders empty.
			LoadData();
		}

		private void LoadData()
		{
			try
			{
				var ordersPool = orderInfoCashedRepository
					.GetAll()
					.ToList();
				if (!ordersPool.Any())
				{
					return;
				}

				var obsoleteInterval = Convert.ToDouble(timespanWhenRecordObsolete);
				var curDate = DateTime.Now;
				// Strict "<" here and ">=" in ClearData split every record into exactly one of the
				// two sets.
				var ordersPoolactual = ordersPool
					.Where(q => (curDate - q.TimeCreated).TotalHours < obsoleteInterval)
					.ToList();
				if (ordersPoolactual == null || !ordersPoolactual.Any())
				{
					return;
				}

				// ToDictionary throws on a duplicate Id, which lands in the catch below and keeps
				// the empty dictionary set by the constructor.
				this.Orders = new ConcurrentDictionary<Guid, OrderInfoCashed>(ordersPoolactual
					.ToDictionary(orderInfoCashed => orderInfoCashed.Id));
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
			}
		}

		public OrderInfoCashed Get(Guid orderId)
		{
			try
			{
				if (Orders.TryGetValue(orderId, out var result))
				{
					return result;
				}

				// A cache miss reads the repository synchronously on the caller's thread.
				var cashedOrder = GetFromDataBase(orderId);
				if (cashedOrder is null)
				{
					return null;
				}

				// If another thread added the same id first, TryAdd keeps that entry and the
				// object returned here is not the cached one.
				Orders.TryAdd(cashedOrder.Id, cashedOrder);
				return cashedOrder;
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
				return null;
			}
		}

		private OrderInfoCashed GetFromDataBase(Guid orderId)
		{
			return orderInfoCashedRepository.FindById(orderId);
		}

		public void Insert(IKitchenOrder order, DateTime timeCreated)
		{
			try
			{
				// An order already cached is left untouched, even when timeCreated differs.
				if (Orders.TryGetValue(order.Id, out var data))
				{
					return;
				}

				var orderInfo = OrderInfoCashedHelper.CreateOrderInfo(order, timeCreated);
				if (orderInfo is null)
				{
					return;
				}

				InsertInfo(orderInfo);
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
			}
		}

		private void InsertInfo(OrderInfoCashed info)
		{
			if (Orders.ContainsKey(info.Id))
			{
				return;
			}

			// A record already in the database but not in the cache is only cached; no write is
			// queued, so the stored row is not replaced.
			if (GetFromDataBase(info.Id) != null)
			{
				Orders[info.Id] = info;
				return;
			}

			Orders[info.Id] = info;
			// The dictionary is written before the queued insert runs, so Get sees the new info
			// immediately.
			dbOperationsQueue.EnqueueOperationTask(() => orderInfoCashedRepository.Insert(info));
		}

		public void Update(KvsOrderDto orderDto, string sauceMask, IKitchenOrder order = null,
			bool isClearBackgroundColor = false)
		{
			try
			{
				// If the lookup throws EntityNotFoundException, order stays null, the order.Id
				// access below throws, and the outer catch logs it with nothing updated.
				if (order is null)
				{
					try
					{
						order = operationService.TryGetKitchenOrderById(orderDto.Id);
					}
					catch (EntityNotFoundException ex)
					{
						logger.Error($"not found order {orderDto.Id} {ex}");
					}
				}

				OrderInfoCashed orderInfo = null;
				// Cached info is preferred; otherwise it is built from the DTO and order, not read
				// from the database.
				if (!Orders.TryGetValue(order.Id, out orderInfo))
				{
					orderInfo = OrderInfoCashedHelper.CreateOrderInfo(orderDto, order);
				}

				if (orderInfo is null)
				{
					return;
				}

				Update(orderDto, orderInfo, order, sauceMask, isClearBackgroundColor);
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
			}
		}

		public void UpdateForDeletedPosition(IKitchenOrder order, OrderInfoCashed orderInfo)
		{
			try
			{
				if (!Orders.ContainsKey(orderInfo.Id))
				{
					return;
				}

				var old = Orders[orderInfo.Id];
				if (old is null)
				{
					return;
				}

				var newInfo = OrderInfoCashedHelper.UpdateDeletedInfo(order, orderInfo);
				// CompareTo returning 0 means the helper changed nothing, so no write is queued.
				if (newInfo.CompareTo(orderInfo) == 0)
				{
					return;
				}

				UpdateInfo(newInfo);
			}
			catch (Exception ex)
			{
				logger.Error($"Get error when try update data for order = {order.Id}: {ex}");
			}
		}

		private void Update(KvsOrderDto orderDto, OrderInfoCashed orderInfo, IKitchenOrder order,
			string sauceMask, bool isClearBackgroundColor = false)
		{
			try
			{
				var updatedInfo =
					OrderInfoCashedHelper.UpdateOrderInfo(orderDto, orderInfo, order, isClearBackgroundColor, sauceMask);
				if (updatedInfo is null)
				{
					return;
				}

				// The write is skipped only when the new info equals both the passed info and the
				// copy currently in the cache; info not yet cached is always written.
				if (updatedInfo.CompareTo(orderInfo) == 0 && Orders.ContainsKey(orderInfo.Id))
				{
					orderInfo = Orders[orderInfo.Id];
					if (!(orderInfo is null) && orderInfo.CompareTo(updatedInfo) == 0)
					{
						return;
					}
				}

				UpdateInfo(updatedInfo);
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
			}
		}

		public void UpdateBackgroundColor(OrderInfoCashed infoCashed, string backgrounColor)
		{
			// Culture-aware case-insensitive comparison, so "Red" against "red" queues nothing.
			// The passed object is changed in place before being stored.
			if (string.Equals(infoCashed.BackgroundColor, backgrounColor, StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}

			infoCashed.BackgroundColor = backgrounColor;
			UpdateInfo(infoCashed);
		}

		public void UpdateOutOfTurnInfo(OrderInfoCashed orderInfoCashed, KvsOrderDto orderDto, string terminalCode)
		{
			if (orderInfoCashed is null)
			{
				return;
			}

			var outOfTurnInfo = new OutOfTurnInfo()
			{
				OutOfTurnIsTrueFirstChanged = orderDto.OutOfTurnIsTrueFirstChanged,
				OutOfTurnIsFalseFirstChanged = orderDto.OutOfTurnIsFalseFirstChanged,
				TerminalCode = terminalCode,
				IsOutOfTurn = orderDto.IsOutOfTurn
			};
			// The same equality check as the private Update decides whether anything is written.
			var updateInfo = OrderInfoCashedHelper.UpdateOrderInfoForOutOfTurn(orderInfoCashed, outOfTurnInfo);
			if (updateInfo.CompareTo(orderInfoCashed) == 0 && Orders.ContainsKey(orderInfoCashed.Id))
			{
				orderInfoCashed = Orders[orderInfoCashed.Id];
				if (!(orderInfoCashed is null) && orderInfoCashed.CompareTo(updateInfo) == 0)
				{
					return;
				}
			}

			UpdateInfo(updateInfo);
		}

		private void UpdateInfo(OrderInfoCashed info)
		{
			// Insert or Update is picked from cache membership and the database before the cache
			// is written. Swapping the order would always queue an Update.
			if (!Orders.ContainsKey(info.Id) && GetFromDataBase(info.Id) == null)
			{
				dbOperationsQueue.EnqueueOperationTask(() => orderInfoCashedRepository.Insert(info));
			}
			else
			{
				dbOperationsQueue.EnqueueOperationTask(() => orderInfoCashedRepository.Update(info));
			}

			// The queued closure holds the same object stored here, so in-place changes made
			// before the queued operation runs are what it writes.
			Orders[info.Id] = info;
		}

		public void ClearData()
		{
			// The whole cleanup runs on the queue and uses the time at which it runs; the Orders
			// dictionary is not pruned.
			dbOperationsQueue.EnqueueOperationTask(() =>
			{
				var curDate = DateTime.Now;
				var obsoleteInterval = Convert.ToDouble(timespanWhenRecordObsolete);
				var ordersPool = orderInfoCashedRepository.GetAll().ToList();
				if (!ordersPool.Any())
				{
					return;
				}


				var ordersPoolactual = ordersPool
					.Where(q => (curDate - q.TimeCreated).TotalHours >= obsoleteInterval);
				if (!ordersPoolactual.Any())
				{
					return;
				}

				var notActual = ordersPoolactual.Select(x => x.Id).ToList();
				logger.Info($"[{nameof(OrderInfoService)}.{nameof(ClearData)}] Starting Delete()...");
				// Deletes by the collected ids in one call; the returned count is only logged.
				var deletedCount = orderInfoCashedRepository.BulkDelete(notActual);
				logger.Info(
					$"[{nameof(OrderInfoService)}.{nameof(ClearData)}] Finished Delete(). Deleted {deletedCount} records.");
			});
		}
	}
}
