/*
 * Drives one kitchen display terminal instance. It keeps that terminal's display data, builds a
 * three-level order processing queue when the terminal is activated, and feeds kitchen orders into
 * it for the Sender to deliver to the display client. Orders arrive in bulk through AddOrders or
 * one at a time through UpdateOrderCollection, DeleteOrder and DeleteIfNeedOrder; orders not
 * routed to this terminal go to average-time calculation instead. Sender, Updater and Transporter
 * share the counter and receive every settings and terminal-settings change. Activated must run
 * before orders flow, because it creates the queue and sets the flag that UpdateOrderCollection
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Creators;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using ILog = Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog;

namespace Brarovo.Front.Api.LightningKVS.Services.Instance
{
	public class KVSInstanceService : IKVSInstanceService
	{
		/// <summary>
		/// Matched against routing data to decide whether an order belongs on this terminal, and
		/// used in log text.
		/// </summary>
		private readonly string kvsName = String.Empty;
		private KvsDataDto kvsData = new KvsDataDto();
		/// <summary>
		/// Working history list handed to the history service together with KvsData; emptied
		/// whenever the client id is set.
		/// </summary>
		private readonly List<KvsOrderDto> historyDtos = new List<KvsOrderDto>();
		/// <summary>
		/// Shared by the Sender and the queue levels built in Activated; reset on every activation.
		/// </summary>
		private readonly ICounter counter = new Counter();
		/// <summary>
		/// Invoked with an order id from AddOrders for parked orders whose per-terminal states are
		/// missing or all New.
		/// </summary>
		public Action<Guid> Serve;

		/// <summary>
		/// The queue and the collector are rebuilt together in Activated from the same level array,
		/// so GetOrders returns null until the first activation.
		/// </summary>
		private IProcessingQueue processingQueue;
		private ILevelsOrderCollector levelsHelper;
		private readonly Sender sender;
		private readonly Updater updater;
		private readonly Transporter transporter;
		private readonly ILog logger;
		private readonly IOperationService operationService;
		private readonly IKitchenMapperService kitchenMapper;
		private ISettingsFrontKvs settingsFrontKvs;
		/// <summary>
		/// Set true in Activated once the queue exists and false in Deactivated;
		/// UpdateOrderCollection drops input while it is false.
		/// </summary>
		private bool isActived;
		private readonly IHistoryService historyHelper;
		private readonly IExternalDataService externalDataHelper;
		private readonly IStorageService storageService;
		private readonly IFiscalStateService fiscalStateService;
		private string clientId;
		/// <summary>
		/// Created only in Activated, so before activation every call on it is skipped through the
		/// null-conditional operator.
		/// </summary>
		private IAverageCalculationService averageCalculationService;
		private IComponentChecker<IComponentDefinitionState> kvsChecker;
		private readonly IErrorParser errorParser;
		private readonly IEventViewerHelper eventViewerHelper;

		/// <summary>
		/// The collaborators get KvsData.TerminalSettings as it is at construction; AddTerminalInfo
		/// pushes later changes to them.
		/// </summary>
		public KVSInstanceService(string kvsName, string clientId, Brarovo.Communication.Interfaces.ICommunicatorServer communicator, ISettingsFrontKvs settingsFrontKvs, Lightning.Domain.Config.Interfaces.ISettingsKvs settingsPlugin, ILog logger, IOperationService operationService, IKitchenMapperService kitchenMapper, IExternalDataService externalDataHelper, IHistoryService historyHelper, IStorageService storageService, IFiscalStateService fiscalStateService, IErrorParser errorParser, IEventViewerHelper eventViewerHelper, Action<Guid> Serve)
		{
			this.Serve = Serve;
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
			this.kitchenMapper = kitchenMapper ?? throw new ArgumentNullException(nameof(kitchenMapper));
			this.externalDataHelper = externalDataHelper ?? throw new ArgumentNullException(nameof(externalDataHelper));
			this.storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
			this.fiscalStateService = fiscalStateService;
			this.errorParser = errorParser ?? throw new ArgumentNullException(nameof(errorParser));
			this.eventViewerHelper = eventViewerHelper ?? throw new ArgumentNullException(nameof(eventViewerHelper));
			this.kvsName = kvsName;
			logger.Info($"Started KitchenMonitoringViewer for {this.kvsName}");
			this.historyHelper = historyHelper;
			this.sender = new Sender(clientId, this.counter, KvsData, settingsPlugin, settingsFrontKvs, communicator, logger);
			this.updater = new Updater(kvsName, operationService, kitchenMapper, logger, KvsData?.TerminalSettings, settingsFrontKvs, externalDataHelper, storageService, settingsPlugin.Sauce?.NumberProduct);
			this.transporter = new Transporter(settingsFrontKvs, KvsData?.TerminalSettings, storageService, settingsPlugin.Sauce?.NumberProduct);
			// Runs last because it calls into sender, updater and transporter, which must already
			// exist; it also stores the client id in the field, which the constructor itself does
			// not set.
			ChangeSettingsKvs(settingsFrontKvs, clientId);
		}

		public KvsDataDto KvsData
		{
			get => kvsData;
			set => kvsData = value;
		}

		public string GetTerminalRole()
		{
			return KvsData?.TerminalSettings?.TerminalRole;
		}

		public void FiscalStateUpdated(FiscalState state)
		{
			// Null states are ignored; before activation there is no average service to receive
			// the update.
			if (state == null)
				return;
			averageCalculationService?.FiscalStateUpdated(state, true);
		}

		/// <summary>
		/// Subscribed in Activated; each non-null average result is relayed to the display through
		/// the sender.
		/// </summary>
		private void OnAverageChanged(object o, AverageResult e)
		{
			if (e == null)
				return;
			logger.Info($"Get average for send for {e.Terminal} value {e.ResultAverageByHour}/{e.ResultAverageByBusinessDay}. Sender exists? {sender != null}");
			sender?.SendAverage(e);
		}

		public void SetZoomFromSettings()
		{
			sender?.ChangeZoom();
		}

		public void ChangeClientId(string client)
		{
			// Both the local and the KvsData history are dropped so history from the previous
			// client is not shown to the new one.
			historyDtos?.Clear();
			if (kvsData != null)
			{
				if (kvsData?.HistoryDtos?.Any() == true)
					kvsData.HistoryDtos = null;
			}

			// The comparison ignores case, so a change only in letter case keeps the stored value:
			// stored "abc" with incoming "ABC" stays "abc", and that is what the sender receives.
			if (!String.Equals(clientId, client, StringComparison.CurrentCultureIgnoreCase))
				clientId = client;
			sender?.ChangeClientId(clientId);
		}

		public void ChangeSettingsKvs(ISettingsFrontKvs settingsKvsToUpdate, string client)
		{
			this.settingsFrontKvs = settingsKvsToUpdate;
			ChangeClientId(client);
			sender?.ChangeSettingsKvs(this.settingsFrontKvs);
			updater?.ChangeSettingsKvs(this.settingsFrontKvs);
			transporter?.ChangeSettingsKvs(this.settingsFrontKvs);
			// Before activation these settings are skipped here; Activated applies them when it
			// creates the service.
			if (averageCalculationService != null)
			{
				averageCalculationService.ChangeAverageDebug(this.settingsFrontKvs.FrontSettings?.DebugAverageEnabled ?? false);
				averageCalculationService.ChangeAllowedWriteOffToAverage(this.settingsFrontKvs.ExcludeCalculationAverage);
			}
		}

		public void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker)
		{
			kvsChecker = checker;
		}

		public List<KvsOrderDto> GetOrders()
		{
			return levelsHelper?.GetOrders();
		}

		public bool IsActiveTerminal()
		{
			return isActived;
		}

		public void Activated(bool isOnlyLocalFiscalState)
		{
			try
			{
				// The handler is detached before disposal so the old service can no longer raise
				// averages into this instance.
				if (averageCalculationService != null)
				{
					averageCalculationService.AverageChanged -= OnAverageChanged;
					averageCalculationService.Dispose();
					averageCalculationService = null;
				}

				// Reads settingsFrontKvs directly, so settings must have been set (the constructor
				// does this) before activation.
				averageCalculationService = new AverageCalculationService(logger, externalDataHelper, kitchenMapper, storageService, fiscalStateService, settingsFrontKvs.FrontSettings?.DebugAverageEnabled ?? false, isOnlyLocalFiscalState);
				averageCalculationService.AverageChanged += OnAverageChanged;
				averageCalculationService.ChangeAllowedWriteOffToAverage(settingsFrontKvs.ExcludeCalculationAverage);
				averageCalculationService.ChangeTerminalSettings(KvsData.TerminalSettings);
				if (processingQueue != null)
				{
					processingQueue.Dispose();
					processingQueue = null;
				}

				var levelManager = new ProcessingQueueLevelCreator(logger, updater, counter, sender);
				// The first level is built with the sender and the other two without it; the queue
				// and the collector share this exact array.
				var processingQueueLevels = new[]
				{
					levelManager.CreateLevelWithSender(),
					levelManager.CreateLevelWithoutSender(),
					levelManager.CreateLevelWithoutSender()
				};
				processingQueue = new ProcessingQueue(transporter, new Router(), logger, processingQueueLevels);
				levelsHelper = new LevelsOrderCollector(processingQueueLevels);
				// The counter is reset and the flag set before any order is queued, so counts
				// start from zero and UpdateOrderCollection accepts orders.
				counter.Reset();
				isActived = true;
				// Sends the current layout before existing orders are loaded.
				SendOrders();
				var orders = operationService.GetKitchenOrders(false);
				// With no orders the Connecting state is marked successful and the average timer
				// is not started.
				if (orders == null || !orders.Any())
				{
					kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting)
						?.Success();
					return;
				}

				AddOrders(orders.ToArray());
				averageCalculationService.StartUpdateAverageTime();
			}
			catch (Exception exception)
			{
				logger.Error($"[{nameof(AddOrders)}] Get error while trying activate instance: {exception}");
			}
		}

		public void Deactivated()
		{
			// Cleared first so UpdateOrderCollection stops queuing; the queue and average service
			// stay alive until the next Activated or Dispose.
			isActived = false;
			sender.ClearRecentData();
			kvsData.OrderDtos?.Clear();
			kvsData.HistoryDtos?.Clear();
			kvsData.ParkedOrderList?.Clear();
			kvsData.OrderList?.Clear();
			kvsData.HistoryList?.Clear();
			kvsData.OrdersCount = 0;
		}


		public void AddOrders(IKitchenOrder[] orders)
		{
			// Orders are processed in ascending Number order, and OrderDtos is replaced by a new
			// dictionary, so entries from earlier loads are dropped.
			orders = orders.OrderBy(a => a.Number).ToArray();
			KvsData.OrderDtos = new System.Collections.Concurrent.ConcurrentDictionary<Guid, KvsOrderDto>();
			logger.Info($"[{nameof(AddOrders)}] start mapping orders");
			// Stays true only if no order was queued; then the layout is sent explicitly below.
			bool isNeedSendLayout = true;
			// Counts queued orders plus the debug-injected failure. The debug check compares
			// against it, so with DebugOldOrdersErrorNumber = 2 the order handled after two orders
			// were queued throws once; index then becomes 3 and the check does not fire again.
			int index = 0;
			var isManyErrors = false;
			foreach (var order in orders)
			{
				logger.Info($"[{nameof(AddOrders)}] Start mapping order {order.Id} number {order.Number}");
				try
				{
					if (settingsFrontKvs.FrontSettings?.DebugOldOrdersError == true && index == settingsFrontKvs.FrontSettings.DebugOldOrdersErrorNumber)
					{
						index++;
						throw new Exception($"Can't update old order {order.Id}");
					}

					var externalData = externalDataHelper.GetAllOrderExternalData(order);
					var routingData = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(order.Id, externalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
					var routingDataDto = kitchenMapper.RoutingDataMapToDto(routingData);
					// Without routing actions the order is handed to DeleteIfNeedOrder with null
					// routing data and the rest is skipped.
					if (routingDataDto == null || routingDataDto.actions == null || !routingDataDto.actions.Any())
					{
						DeleteIfNeedOrder(order, null);
						continue;
					}

					var storageData = storageService.GetBumpInfo(order.Id);
					// A new bump record takes its creation time from the order's external data,
					// falling back to the current local time; an existing record is updated
					// instead.
					if (storageData == null)
						storageService.InsertBumpInfo(order, routingDataDto, externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, externalData, "CreateTime") ?? DateTime.Now);
					else
						storageService.UpdateBumpInfo(order, routingDataDto);

					var kvsOrderDto = new KvsOrderDto
					{
						Id = order.Id,
						RoutingData = routingDataDto,
						AllExternalData = externalData
					};
					if (kvsData.TerminalSettings.CanShowMultiOrders)
					{
						kvsOrderDto.GroupId = order.GroupKitchenOrderId;
					}

					// Orders not shown on this terminal, or already cleared, are not displayed but
					// may still count toward averages.
					if (!(kitchenMapper.IsTerminalForShowOrder(routingDataDto, kvsName) && !KitchenOrderDataDto.IsOrderCleared(routingDataDto)))
					{
						SendToAverage(order);
						continue;
					}

					isNeedSendLayout = false;
					processingQueue?.Add(kvsOrderDto);
					// Failures in this role-specific step are only logged, so the order stays
					// queued and index still advances.
					try
					{
						if(KvsData?.TerminalSettings?.TerminalRole == "DTREXPO")
						{
							kvsOrderDto.ParkingTime = externalDataHelper.GetKitchenOrderDateTimeValue(order.Id, kvsOrderDto.AllExternalData, "ParkingTime");
							kvsOrderDto.SkipForward = externalDataHelper.GetKitchenOrderBoolValue(order.Id, kvsOrderDto.AllExternalData, "SkipForward");
							// A parked order gets SkipForward written unless it is already true.
							if (kvsOrderDto.ParkingTime != null
							   && (kvsOrderDto.SkipForward == null || !kvsOrderDto.SkipForward.Value))
							    {
								externalDataHelper.AddOrUpdateSkipForward(order);
							}

							var orderState = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderStates>(kvsOrderDto.Id, kvsOrderDto.AllExternalData, "Brarovo.Front.Api.KDSBalancePlugin.States");
							// Serve fires only for parked orders when no state has left New.
							if ((orderState == null
								|| orderState.states == null
								|| orderState.states.All(stateByTerminal => stateByTerminal.state == KitchenOrderStatus.New))
								&& kvsOrderDto.ParkingTime != null)
							{
								Serve(kvsOrderDto.Id);
							}
						}
					}
					catch (Exception exception)
					{
						logger.Error($"[{nameof(AddOrders)}] Get error while serve order {order.Id} for DTRUNNER: {exception}");
					}
					index++;
				}
				catch (EntityNotFoundException ee)
				{
					logger.Error($"[{nameof(AddOrders)}] Not found order with id = {order.Id}\r\n {ee}");
				}
				catch (Exception exception)
				{
					logger.Error($"[{nameof(AddOrders)}] Get error while add order {order.Id}: {exception}");
					// A single general failure is enough to set this flag.
					if (!isManyErrors)
						isManyErrors = true;
				}
			}

			logger.Info($"[{nameof(AddOrders)}] Add to send orders {index} where braratro returns {orders.Count()} for terminal {kvsName}");
			if (!isManyErrors)
				kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting)
					?.Success();
			if (isNeedSendLayout)
				if (sender?.Send() != true)
					logger.Info($"[{nameof(AddOrders)}] No orders for send. Send not need");
			// Lets the average service pick up the data loaded above.
			averageCalculationService?.RecentExistingData();

			if (!isManyErrors)
				return;
			// The fixed text is used when the parser returns null.
			var parsedText = errorParser.GetInternalErrorText("ParsingOldOrdersError") ?? "Имеются неполученные заказы!";
			eventViewerHelper.WriteError(parsedText);
			sender?.SendWithOldOrdersError();
			// Downgrades Connecting to a warning only when it is currently Ok, so a worse status
			// already set is not overwritten.
			if (kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting)
					?.State?.Status == Status.Ok)
				kvsChecker?.GetComponentDefinitionById(ComponentDefinitionStateId.Connecting)
					?.Warning(parsedText);
		}
		
		public void SendWithError(string errorMessage, int tryCount)
		{
			KvsData.ExceptionMessage = errorMessage;
			KvsData.TryCount = tryCount;
			sender?.SendError(errorMessage, tryCount);
		}

		public void ClearError()
		{
			KvsData.ExceptionMessage = string.Empty;
			KvsData.TryCount = 0;
			sender?.ClearError();
		}

		public bool HasError()
		{
			// Either a non-blank message or a non-zero try count counts as an error; ClearError
			// resets both.
			return !string.IsNullOrWhiteSpace(KvsData.ExceptionMessage) || KvsData.TryCount != 0;
		}

		public void AddTerminalInfo(ResponseForTerminal terminalInfo, bool needDisableTouchScreenAndCom = false)
		{
			KvsData.Id = terminalInfo.id;
			KvsData.IsActive = terminalInfo.isActive;
			KvsData.Name = terminalInfo.name;
			// Settings are created on first use, then filled from the terminal response.
			if (KvsData.TerminalSettings == null)
			{
				KvsData.TerminalSettings = new TerminalSettings();
			}

			KvsData.TerminalSettings.Update(terminalInfo);
			KvsData.TerminalSettings.NeedDisableTouchScreenAndCom = needDisableTouchScreenAndCom;
			// Work status is hidden only in drive-through mode when a DTRunner terminal code is
			// configured; otherwise it is shown.
			if (terminalInfo.IsDtMode && settingsFrontKvs.DriveThru != null && settingsFrontKvs.DriveThru.DTRunner != null && !string.IsNullOrWhiteSpace(settingsFrontKvs.DriveThru.DTRunner.TerminalCode))
				KvsData.TerminalSettings.NeedShowWorkStatus = false;
			else
				KvsData.TerminalSettings.NeedShowWorkStatus = true;
			KvsData.ExceptionMessage = terminalInfo.message;
			sender?.ChangeTerminalSettings(KvsData.TerminalSettings);
			updater?.ChangeTerminalSettings(KvsData.TerminalSettings);
			transporter?.ChangeTerminalSettings(KvsData.TerminalSettings);
			// The new settings are pushed to every collaborator so they all work from the same
			// object.
			if (settingsFrontKvs != null)
				averageCalculationService?.ChangeTerminalSettings(KvsData.TerminalSettings);
			FillZoomIfNull();
		}

		private void FillZoomIfNull()
		{
			if (KvsData.Zoom == null)
				KvsData.Zoom = new Zoom { Columns = settingsFrontKvs?.Zoom?.Columns ?? 4, Rows = settingsFrontKvs?.Zoom?.Rows ?? 2 };
		}

		public void ChangeZoom()
		{
			FillZoomIfNull();
			KvsData.Zoom.Next();
			sender?.Send();
		}

		public void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false)
		{
			// For hide operations, nothing happens when settings exist and AutoHideBumpedOrder is
			// off.
			if (isHideOperation)
			{
				if (settingsFrontKvs != null && (!settingsFrontKvs.AutoHideBumpedOrder))
					return;
				logger.Info($"[{nameof(KVSInstanceService)}.{nameof(DeleteIfNeedOrder)}] Need hide order {order.Id} for {kvsName}");
			}
			logger.Info($"[{nameof(KVSInstanceService)}.{nameof(DeleteIfNeedOrder)}] Start check order {order.Id} need remove {kvsName}");
			// An order still routed to this terminal and not cleared is left alone.
			if (kitchenMapper.IsTerminalForShowOrder(routingDataDto, kvsName)
				&& !KitchenOrderDataDto.IsOrderCleared(routingDataDto))
				return;
			logger.Info($"[{nameof(KVSInstanceService)}.{nameof(DeleteIfNeedOrder)}] Add order {order.Id} to remove {kvsName}");
			// Null RoutingData marks the DTO as a removal for the queue.
			var kvsOrderDto = new KvsOrderDto
			{
				Id = order.Id,
				RoutingData = null,
				GroupId = order.GroupKitchenOrderId
			};
			UpdateOrderCollection(kvsOrderDto);
			// Hidden orders are removed from display without being counted toward averages.
			if (!isHideOperation)
				SendToAverage(order);
		}

		private void SendToAverage(IKitchenOrder order)
		{
			if (KvsData == null || KvsData.TerminalSettings == null)
				return;
			var bumpInfo = storageService.GetBumpInfo(order.Id);
			// Only orders whose bump record has an action for this terminal's code reach the
			// average service.
			if (bumpInfo?.Actions?.FirstOrDefault(info => info.terminalCode == KvsData.TerminalSettings.Code) == null)
				return;

			averageCalculationService?.UpdateData(order);
		}

		public void UpdateOrderCollection(KvsOrderDto orderDto)
		{
			if (!isActived)
				return;
			// The queue gets its own copy, so later changes to the caller's DTO do not reach it.
			var orderDtoForQueue = orderDto.Clone() as KvsOrderDto;
			// Group ids are dropped unless the terminal can show multi-orders.
			if (!kvsData.TerminalSettings.CanShowMultiOrders) {
				orderDtoForQueue.GroupId = null;
			}
			processingQueue?.Add(orderDtoForQueue);
			logger.Info($"[{nameof(UpdateOrderCollection)}] end add order {orderDtoForQueue.Id} for processing");
		}

		public void DeleteOrder(Guid orderId)
		{
			// A removal without a group id; unlike DeleteIfNeedOrder it does not update averages.
			var kvsOrderDto = new KvsOrderDto
			{
				Id = orderId,
				RoutingData = null
			};
			UpdateOrderCollection(kvsOrderDto);
		}

		public void SendOrders()
		{
			FillZoomIfNull();
			sender?.Send();
		}

		public void Dispose()
		{
			// The handler is removed before disposal, as in Activated.
			processingQueue?.Dispose();
			if (averageCalculationService != null)
			{
				averageCalculationService.AverageChanged -= OnAverageChanged;
				averageCalculationService.Dispose();
			}
		}

		public void SendHistoryOrders()
		{
			// When the history service adds nothing, an empty history is sent so the client is not
			// left waiting.
			if (historyHelper.AddHistoryOrders(historyDtos, KvsData))
			{
				GetAndSendHistoryOrders();
			}
			else
			{
				sender?.SendEmptyHistoryOrders();
			}
		}

		public void ChangeCurrentHistory(int pos)
		{
			int countHistory;
			// An invalid history state makes the call return silently without sending.
			if (!historyHelper.CheckHistory(historyDtos, KvsData, out countHistory))
				return;
			historyHelper.ChangeCurrentHistory(historyDtos, KvsData, pos, countHistory);
			GetAndSendHistoryOrders();
		}

		private void GetAndSendHistoryOrders()
		{
			sender?.SendHistoryOrders();
		}

		public void DeleteParkingData(IKitchenOrder order)
		{
			if (KvsData?.TerminalSettings?.IsDtMode != true)
				return;
			logger.Info($"for order with id = \"{order.Id}\" DELETE dateParkingExternal");
			ClearKitchenOrderBackgroundColor(order);
			externalDataHelper.DeleteKitchenOrderExternalData(order, "ParkingTime");
		}

		private void ClearKitchenOrderBackgroundColor(IKitchenOrder order)
		{
			var orderInfo = storageService.GetOrderInfo(order.Id);
			// Only the pink background is cleared; any other colour is left unchanged.
			if (orderInfo == null || string.IsNullOrWhiteSpace(orderInfo.BackgroundColor) || orderInfo.BackgroundColor != BackgroundColors.PinkColor)
				return;
			// A displayed order is updated in memory through the mapper; otherwise only its stored
			// record is changed.
			if (KvsData.OrderDtos.ContainsKey(order.Id))
			{
				KvsData.OrderDtos[order.Id].OrderBackgroundColor = string.Empty;
				kitchenMapper.UpdateCurrent(KvsData.OrderDtos[order.Id], order, true);
			}
			else
			{
				storageService.UpdateOrderInfoBackgroundColor(orderInfo, string.Empty);
			}
		}

		public void SendMainTerminalDto(MainTerminalDto mainTerminalDto)
		{
			sender.SendMainTerminalInfo(mainTerminalDto);
		}

		public void SendPluginStatus(Lightning.Domain.Dto.PluginStatusDto status)
		{
			sender.SendPluginStatus(status);
		}

        public bool IsExistHistoryOrders()
        {
	        // A null history list counts as empty.
	        var historyDtos = KvsData.HistoryDtos;
	        if(historyDtos == null)
		        return false;
            return historyDtos.Any();
        }
	}
}
