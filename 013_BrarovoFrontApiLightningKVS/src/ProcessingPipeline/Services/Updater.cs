/*
 * Turns a stored kitchen order and an optional incoming update into the order view for one kitchen
 * display terminal. Update is the entry point: it picks the working copy, drops deleted orders the
 * terminal does not show, and loads the kitchen order and its cached info from storage, inserting
 * that info first if it is absent. UpdateOrder maps the kitchen order to a DTO. GetOrdersSeparated
 * then shapes that DTO for this terminal and writes its colour and out-of-turn state back to
 * storage. Group-owner flags and background colours are then set across the related orders in the
 * shared dictionary. The terminal settings and front settings can be swapped at runtime and are
 * read on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
	public class Updater : IUpdater
	{
		private readonly ILog logger;

		private readonly IOperationService operationService;

		private readonly IKitchenMapperService kitchenMapper;

		/// <summary>
		/// Not readonly because ChangeTerminalSettings replaces it; the next Update call uses the
		/// new value.
		/// </summary>
		private TerminalSettings terminalSettings;

		private readonly IExternalDataService externalDataHelper;

		private readonly IStorageService storageService;

		/// <summary>
		/// Replaced by ChangeSettingsKvs; the drive-thru flags read in SetBackgroundColor come from
		/// whichever instance is current.
		/// </summary>
		private ISettingsFrontKvs settingsFrontKvs;

		private readonly string kvsName;

		private readonly string sauceMask;

		public Updater(string kvsName, IOperationService operationService,
			IKitchenMapperService kitchenMapper, ILog logger,
			TerminalSettings terminalSettings, ISettingsFrontKvs settingsFrontKvs,
			IExternalDataService externalDataHelper, IStorageService storageService,
			string sauceMask)
		{
			this.kvsName = kvsName;
			this.kitchenMapper = kitchenMapper;
			this.operationService = operationService;
			this.logger = logger;
			this.terminalSettings = terminalSettings;
			this.settingsFrontKvs = settingsFrontKvs;
			this.externalDataHelper = externalDataHelper;
			this.storageService = storageService;
			this.sauceMask = sauceMask;
		}

		public void ChangeSettingsKvs(ISettingsFrontKvs settingsFrontKvsToUpdate)
		{
			this.settingsFrontKvs = settingsFrontKvsToUpdate;
		}

		public void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate)
		{
			this.terminalSettings = terminalSettingsToUpdate;
		}

		/// <summary>
		/// Returns the mapped DTO, the existing order, or the update itself. When both the update
		/// and the existing order are already deleted, or both are already paid, mapping is skipped
		/// and only the existing order's routing data (and, for paid, its external data) is
		/// refreshed.
		/// </summary>
		private KvsOrderDto UpdateOrder(IKitchenOrder kitchenOrder,
			KvsOrderDto order, KvsOrderDto updateData,
			OrderInfoCashed infoCashed)
		{
			var needUpdate = updateData == null;

			if (!needUpdate)
			{
				if (updateData.RoutingData?.deleted == true)
				{
					if (order.RoutingData?.deleted == true)
					{
						UpdateRoutingDataIfNeed(order, updateData);
						return order;
					}
				}

				if (updateData.RoutingData?.paid == true)
				{
					if (order.RoutingData?.paid == true)
					{
						order.AllExternalData = updateData.AllExternalData;
						UpdateRoutingDataIfNeed(order, updateData);
						return order;
					}
				}
			}

			// The stopwatch is created only when trace logging is on; every later use goes through
			// ?. so a null timer is harmless.
			var stopWatch = logger.IsTraceEnabled ? Stopwatch.StartNew() : null;

			var ret = kitchenMapper.KitchenOrderMapToDto(kitchenOrder, infoCashed,
				updateData, terminalSettings);

			if (ret == null)
			{
				throw new Exception(string.Format("Unexpected error occured: kitchenMapper.KitchenOrderMapToDto call returned NULL. kitchenOrder.Id: {0}, kitchenOrder.Number: {1}",
					kitchenOrder?.Id, kitchenOrder?.Number));
			}

			// Routing and external data come from the update when there is one, otherwise from the
			// existing order. Out-of-turn state always comes from the existing order.
			ret.RoutingData = updateData == null ? order.RoutingData : updateData.RoutingData;
			ret.AllExternalData = updateData == null ? order.AllExternalData : updateData.AllExternalData;
			ret.IsOutOfTurn = order.IsOutOfTurn;
			ret.OutOfTurnIsTrueFirstChanged = order.OutOfTurnIsTrueFirstChanged;
			ret.OutOfTurnIsFalseFirstChanged = order.OutOfTurnIsFalseFirstChanged;

			if (updateData != null)
			{
				// The update is given the same out-of-turn values so the CompareTo below does not
				// see a difference on these fields alone.
				updateData.IsOutOfTurn = order.IsOutOfTurn;
				updateData.OutOfTurnIsTrueFirstChanged = order.OutOfTurnIsTrueFirstChanged;
				updateData.OutOfTurnIsFalseFirstChanged = order.OutOfTurnIsFalseFirstChanged;
			}

			stopWatch?.Stop();
			logger.Trace(string.Format("[Updater.UpdateOrder] kitchenMapper.KitchenOrderMapToDto for {0} took {1}",
				order.Id, stopWatch?.ElapsedMilliseconds));

			// If there is no update, or the update differs from the fresh mapping, the mapping
			// wins. If they compare equal (CompareTo returns 0), the update instance is returned
			// instead of the new one.
			return needUpdate || updateData.CompareTo(ret) != 0 ? ret : updateData;
		}

		private void UpdateRoutingDataIfNeed(KvsOrderDto order, KvsOrderDto updateData)
		{
			// Copies the update's routing data only when CompareTo reports a difference.
			// order.RoutingData is dereferenced without a null check, so callers reach here only
			// after it was seen as deleted or paid.
			if (order.RoutingData.CompareTo(updateData.RoutingData) != 0)
			{
				order.RoutingData = updateData.RoutingData;
			}
		}

		/// <summary>
		/// Returns null when the order is hidden as deleted, when its kitchen order is missing,
		/// when an EntityNotFoundException is thrown, or when separation yields nothing for an
		/// order with no GroupId.
		/// </summary>
		public KvsOrderDto Update(KvsOrderDto order,
			OrderedDictionary orders, KvsOrderDto updateData = null)
		{
			try
			{
				// The update, if given, is the object that gets cloned. Otherwise the order itself
				// is cloned.
				var routerOrder = updateData ?? order;

				// Cloning is skipped only when RoutingData is both deleted and paid. If Clone does
				// not return a KvsOrderDto, the original instance is kept.
				if (routerOrder.RoutingData?.deleted != true || routerOrder.RoutingData?.paid != true)
				{
					var cloned = routerOrder.Clone() as KvsOrderDto;
					if (cloned != null)
					{
						routerOrder = cloned;
					}
				}

				// The clone replaces whichever argument it came from, so with an update present,
				// order remains the caller's instance.
				if (updateData != null)
				{
					updateData = routerOrder;
				}
				else
				{
					order = routerOrder;
				}

				// A null RoutingData is treated as not deleted here.
				if (order.RoutingData?.deleted == true && terminalSettings.ShowCancelledOrders == false)
				{
					logger.Info(string.Format("Order {0} is deleted and not shown for {1}",
						order.Id, terminalSettings.Code));

					return null;
				}

				var originalOrder = operationService.TryGetKitchenOrderById(order.Id);

				if (originalOrder == null)
				{
					logger.Info(string.Format("Kitchen order for {0} is null. Order id {1}",
						kvsName, order.Id));
				}
				else
				{
					logger.Trace(string.Format("Kitchen order for {0}: " +
					"ExternalNumber:{1}. Order id:{2}", kvsName,
						originalOrder.ExternalNumber, order.Id));
				}

				if (originalOrder == null)
				{
					return null;
				}

				// External data is fetched from the kitchen order only when the DTO has none yet.
				if (!order.AllExternalData.Any())
				{
					order.AllExternalData = externalDataHelper.GetAllOrderExternalData(originalOrder);
				}

				Stopwatch stopWatch = null;
				if (logger.IsTraceEnabled)
				{
					stopWatch = Stopwatch.StartNew();
				}

				var infoCashed = storageService.GetOrderInfo(order.Id);

				stopWatch?.Stop();

				logger.Trace(string.Format("[Updater.UpdateOrder] " +
					"storageService.GetOrder({0}) took {1}",
					order.Id, stopWatch?.ElapsedMilliseconds));

				logger.Info("[Updater.UpdateOrder] needUpdate is false.");

				// With cached info present, only deleted positions are synced. Otherwise info is
				// inserted and read back, so infoCashed is reloaded before mapping.
				if (infoCashed != null)
				{
					stopWatch?.Restart();
					storageService.UpdateDeletedPositions(originalOrder, infoCashed);

					stopWatch?.Stop();

					logger.Trace(string.Format("[Updater.UpdateOrder] " +
						"storageService.Update({0}, infoCashed) took {1}",
						order.Id, stopWatch?.ElapsedMilliseconds));
				}
				else
				{
					stopWatch?.Restart();
					storageService.InsertOrderInfo(originalOrder,
						externalDataHelper.GetKitchenOrderDateTimeValue(order.Id,
							order.AllExternalData,
							"CreateTime") ?? DateTime.Now);
					infoCashed = storageService.GetOrderInfo(order.Id);

					stopWatch?.Stop();

					logger.Trace(string.Format("[Updater.UpdateOrder] " +
						"Insert and storageService.GetOrder({0}), infoCashed) took {1}",
						order.Id, stopWatch?.ElapsedMilliseconds));
				}

				var ret = UpdateOrder(originalOrder, order, updateData, infoCashed);

				var orderDto = GetOrdersSeparated(originalOrder, ret, order, updateData, infoCashed);

				if (orderDto != null)
				{
					var relatedOrders = GetRelatedOrders(orders, orderDto);

					// When related orders exist, the order is the group owner exactly when it has
					// no GroupId of its own.
					if (relatedOrders.Count > 0)
					{
						orderDto.IsOwnerGroup = !orderDto.GroupId.HasValue && relatedOrders.Count > 0;
					}
					else
					{
						orderDto.IsOwnerGroup = false;
					}

					if (updateData != null)
					{
						updateData.IsOwnerGroup = orderDto.IsOwnerGroup;
					}

					// Parking orders return here, before related orders are touched or any colours
					// are set.
					if (orderDto.IsParkingOrder)
					{
						return orderDto;
					}

					externalDataHelper.RemoveParkingIfNeed(relatedOrders, settingsFrontKvs);

					foreach (var dto in relatedOrders)
					{
						SetBackgroundColor(dto);
					}

					SetBackgroundColor(orderDto);

					// A non-owner order adopts the colour of the first related order when that
					// colour is green and its own differs, and the change is written to storage.
					if (relatedOrders.Count > 0 &&
						orderDto.IsOwnerGroup == false &&
						orderDto.IsParkingOrder == false &&
						relatedOrders.FirstOrDefault().OrderBackgroundColor == BackgroundColors.GreenColor &&
						orderDto.OrderBackgroundColor != relatedOrders.FirstOrDefault().OrderBackgroundColor)
					{
						orderDto.OrderBackgroundColor = relatedOrders.FirstOrDefault().OrderBackgroundColor;
						storageService?.UpdateOrderInfo(orderDto, sauceMask, originalOrder, false);
					}
				}
				else
				{
					// When separation produced nothing, the group this order belonged to may be
					// left without members. In that case the owner's flag is cleared.
					if (order.GroupId == null)
					{
						return null;
					}

					KvsOrderDto relatedOrder = null;
					var needResetRelated = true;
					// The cast assumes every dictionary value is a KvsOrderDto. The loop stops
					// early once both the owner and another member are found.
					foreach (var item in orders.Values)
					{
						if (((KvsOrderDto)item).Id == order.GroupId.Value)
						{
							relatedOrder = (KvsOrderDto)item;
						}

						// Any other order with the same GroupId means the group still has members,
						// so the owner keeps its flag.
						if (((KvsOrderDto)item).Id != order.Id &&
							((KvsOrderDto)item).GroupId == order.GroupId)
						{
							needResetRelated = false;
						}

						if ((needResetRelated == false) && (relatedOrder != null))
						{
							break;
						}
					}

					if (needResetRelated && (relatedOrder != null))
					{
						relatedOrder.IsOwnerGroup = false;
					}
				}

				return orderDto;
			}
			catch (EntityNotFoundException exception)
			{
				logger.Error(string.Format("Not found order with id {0} {1}",
					order.Id, exception.Message));

				return null;
			}
		}

		/// <summary>
		/// Two modes, chosen by ret.GroupId. Without a GroupId, ret is treated as owner and every
		/// order pointing at it is collected. With one, the owner and fellow members are collected.
		/// Example: ret Id 5 GroupId 3, orders 3 (no group), 7 (GroupId 3) and 5 give [3, 7], and
		/// order 3 gets IsOwnerGroup true.
		/// </summary>
		private List<KvsOrderDto> GetRelatedOrders(OrderedDictionary orders, KvsOrderDto ret)
		{
			var relatedOrders = new List<KvsOrderDto>();

			foreach (KvsOrderDto dto in orders.Values)
			{
				if (ret.GroupId.HasValue == false)
				{
					if (dto.GroupId == ret.Id)
					{
						relatedOrders.Add(dto);
					}

					continue;
				}

				if (dto.GroupId != ret.GroupId && dto.Id != ret.GroupId)
				{
					continue;
				}

				if (dto.Id != ret.Id)
				{
					relatedOrders.Add(dto);
				}

				if (dto.Id == ret.GroupId)
				{
					dto.IsOwnerGroup = true;
				}
			}

			return relatedOrders;
		}

		/// <summary>
		/// orderDto is the mapped result and orderRecent is the working order. The merge path is
		/// taken only when an update exists and the working order is deleted or paid; every other
		/// case goes through UpdateOrderDtoForKvsInstance.
		/// </summary>
		private KvsOrderDto GetOrdersSeparated(IKitchenOrder order, KvsOrderDto orderDto,
			KvsOrderDto orderRecent,
			KvsOrderDto updateData, OrderInfoCashed infoCashed)
		{
			if (orderDto == null)
			{
				return null;
			}

			Stopwatch stopWatch = null;
			if (logger.IsTraceEnabled)
			{
				stopWatch = Stopwatch.StartNew();
			}

			KvsOrderDto orderTemp = null;
			var isWithoutSeparation = false;

			if (updateData != null && orderRecent != null)
			{
				if (orderRecent.RoutingData?.deleted == true || orderRecent.RoutingData?.paid == true)
				{
					orderRecent.RoutingData = orderDto.RoutingData;

					// Items are rebuilt from the mapped list. A mapped item is kept if its Id was
					// already present, or if the mapper finds a matching product or sauce among
					// the previous items. Unmatched items are logged and dropped.
					if (orderRecent.Items != null && orderRecent.Items.IsEquals(orderDto.Items) == false)
					{
						var newItems = new List<KitchenItemProductDto>();
						newItems.AddRange(orderRecent.Items);

						orderRecent.Items.Clear();

						if (orderDto.Items != null)
						{
							foreach (var item in orderDto.Items)
							{
								if (newItems.Any(x => x.Id == item.Id))
								{
									orderRecent.Items.Add(item);
								}
								else
								{
									var dto = kitchenMapper.GetProductDtoLikeProductDto(newItems, item);

									if (dto == null)
									{
										dto = kitchenMapper.GetProductLikeProductForSauce(newItems, item);
									}

									if (dto != null)
									{
										orderRecent.Items.Add(item);
									}
									else
									{
										logger.Info(string.Format("[Updater.UpdateOrder] Item with id {0} not found",
												item.Id));
									}
								}
							}
						}
					}

					// A non-blank external number on the kitchen order marks the order as
					// delivery.
					if (!string.IsNullOrWhiteSpace(order.ExternalNumber))
					{
						orderRecent.ExternalNumber = order.ExternalNumber;
						orderRecent.IsDelivery = true;
					}

					if (!(orderRecent.AllExternalData.Compare(orderDto.AllExternalData)))
					{
						orderRecent.AllExternalData.Clear();
						orderRecent.AllExternalData = orderDto.AllExternalData;
					}

					orderTemp = kitchenMapper.UpdateOrderDtoWithoutSeparationItems(order,
						orderRecent, terminalSettings, settingsFrontKvs, infoCashed);
					isWithoutSeparation = true;
				}
			}

			if (!isWithoutSeparation)
			{
				orderTemp = kitchenMapper.UpdateOrderDtoForKvsInstance(order, orderDto,
					terminalSettings, infoCashed, settingsFrontKvs);
			}

			stopWatch?.Stop();

			logger.Trace(string.Format("[Updater.UpdateOrder] kitchenMapper.UpdateOrderDtoForKvsInstance" +
				" for order {0} took {1}", order.Id, stopWatch?.ElapsedMilliseconds));

			if (orderTemp == null)
			{
				return null;
			}

			// Cached info is read again because the mapper calls above take the earlier instance
			// and may have changed stored data.
			infoCashed = storageService.GetOrderInfo(order.Id);

			// The write-off view mode comes from the first routing action whose terminal code
			// matches this terminal, compared case-insensitively. It is null when routing data is
			// missing or nothing matches.
			string writeOffPath = orderDto.RoutingData?.actions.FirstOrDefault(
				a => string.Equals(a.terminalCode,
					terminalSettings.Code, StringComparison.CurrentCultureIgnoreCase))?.viewMode;

			orderTemp.WriteOffName = kitchenMapper.GetMappedWriteOffDataToDto(writeOffPath);

			SetDateShown(order, orderTemp);
			SetPresenterDateShown(order, orderTemp);
			SetBackgroundColor(orderTemp);

			// The background colour is persisted only in DT mode. Out-of-turn data is persisted
			// whenever any of its three fields is set.
			if (terminalSettings.IsDtMode)
			{
				storageService.UpdateOrderInfoBackgroundColor(infoCashed, orderTemp.OrderBackgroundColor);
			}

			if (orderTemp.OutOfTurnIsTrueFirstChanged != null ||
				orderTemp.OutOfTurnIsFalseFirstChanged != null ||
				orderTemp.IsOutOfTurn != null)
			{
				storageService.UpdateOrderInfoOutOfTurn(infoCashed, orderTemp, terminalSettings.Code);
			}

			return orderTemp;
		}

		private void SetDateShown(IKitchenOrder order, KvsOrderDto orderDto)
		{
			externalDataHelper.SetDateShown(order, orderDto);
			kitchenMapper.SetOrderDateTimeToShownByRole(orderDto, order, terminalSettings?.TerminalRole);
		}

		private void SetPresenterDateShown(IKitchenOrder order, KvsOrderDto orderDto)
		{
			// Presenter dates are set only for the exact role string "PRESENTER"; the comparison
			// is case-sensitive.
			if (terminalSettings?.TerminalRole == "PRESENTER")
			{
				externalDataHelper.SetPresenterDateShown(order, orderDto);
			}
		}

		/// <summary>
		/// Precedence: deleted orders lose any colour. Parking sets pink when parking is enabled,
		/// and a non-parking order loses pink. Payment-terminal orders that are not parking get
		/// yellow. An order with a colour already set keeps it. Only an order with no colour falls
		/// back to the stored colour.
		/// </summary>
		private void SetBackgroundColor(KvsOrderDto orderForCurrentKvs)
		{
			if (orderForCurrentKvs.RoutingData?.deleted == true)
			{
				if (string.IsNullOrWhiteSpace(orderForCurrentKvs.OrderBackgroundColor) == false)
				{
					orderForCurrentKvs.OrderBackgroundColor = null;
				}

				return;
			}

			if (settingsFrontKvs?.DriveThru?.ParkingEnable == true &&
				 orderForCurrentKvs.IsParkingOrder &&
				 orderForCurrentKvs.OrderBackgroundColor != BackgroundColors.PinkColor)
			{
				orderForCurrentKvs.OrderBackgroundColor = BackgroundColors.PinkColor;
			}
			else if (orderForCurrentKvs.IsParkingOrder == false &&
					 orderForCurrentKvs.OrderBackgroundColor == BackgroundColors.PinkColor)
			{
				orderForCurrentKvs.OrderBackgroundColor = null;
			}

			if (settingsFrontKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true &&
				orderForCurrentKvs.CreatedOnPaymentTerminal &&
				 orderForCurrentKvs.IsParkingOrder == false &&
				 orderForCurrentKvs.OrderBackgroundColor != BackgroundColors.YellowColor)
			{
				orderForCurrentKvs.OrderBackgroundColor = BackgroundColors.YellowColor;
			}

			if (string.IsNullOrWhiteSpace(orderForCurrentKvs.OrderBackgroundColor) == false)
			{
				return;
			}

			Stopwatch stopWatch = null;
			if (logger.IsTraceEnabled)
			{
				stopWatch = Stopwatch.StartNew();
			}

			var result = storageService.GetOrderInfo(orderForCurrentKvs.Id)?.BackgroundColor;

			stopWatch?.Stop();
			logger.Trace(string.Format("Get color from cash data for order {0} took {1}",
				orderForCurrentKvs.Id, stopWatch?.ElapsedMilliseconds));

			// A stored colour is applied only when its feature is still enabled. Green also
			// requires the order to have no GroupId. Otherwise the colour stays empty.
			if (result == BackgroundColors.GreenColor)
			{
				if (orderForCurrentKvs.GroupId == null &&
						(settingsFrontKvs?.DriveThru?.StoredInFrontEnable == true ||
						settingsFrontKvs?.DriveThru?.PaidInFrontEnable == true))
				{
					orderForCurrentKvs.OrderBackgroundColor = result;
					return;
				}
			}

			if (result == BackgroundColors.YellowColor)
			{
				if (settingsFrontKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true)
				{
					orderForCurrentKvs.OrderBackgroundColor = result;
					return;
				}
			}

			if (result == BackgroundColors.PinkColor)
			{
				if (settingsFrontKvs?.DriveThru?.ParkingEnable == true)
				{
					orderForCurrentKvs.OrderBackgroundColor = result;
					return;
				}
			}
		}
	}
}
