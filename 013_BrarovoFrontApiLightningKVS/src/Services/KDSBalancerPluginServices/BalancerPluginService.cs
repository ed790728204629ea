/*
 * Bridges kitchen display terminals to an external balancer plugin. Each plugin-facing method
 * first requires mainTerminalService.SetTerminal() to succeed, then builds a small request,
 * serializes it and sends it through externalOperationService.CallExternalOperation with
 * serviceName, balancerModuleId and a named operation. Bump gates that call with CanBumpOrder,
 * which reads per-terminal access levels and bump status codes from routing data and writes any
 * refusal into a Response object that Bump then returns. GetTerminalsToHide makes no plugin call;
 * it compares bump status codes across terminals to pick the other terminals that may hide an
 * order. Apart from the injected services and the module id, nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices
{
	/// <summary>
	/// Сервис для работы с плагинами балансировщика нагрузки KDS/KAB
	/// </summary>
	public class BalancerPluginService : IBalancerPluginService
	{
		/// <summary>
		/// Module id sent with every external operation call together with serviceName; only the
		/// constructor sets it.
		/// </summary>
		private readonly int balancerModuleId;
		private readonly ILog logger;
		private readonly IExternalOperationService externalOperationService;
		private readonly IMainTerminalService mainTerminalService;

		/// <summary>
		/// The service name and the four operation names below are the fixed identifiers that each
		/// external call uses to address the plugin.
		/// </summary>
		private const string serviceName = "Brarovo.Front.Api.KDSBalancerPlugin";
		private const string bumpOperationName = "Bump";
		private const string getHistoryOperationName = "GetLastOrders";
		private const string getTerminalStatusOperationName = "GetTerminalStatus";
		private const string changeTerminalStatusOperationName = "ChangeTerminalStatus";

		public BalancerPluginService(int balancerModuleId, IExternalOperationService externalOperationService, ILog logger,
			IMainTerminalService mainTerminalService)
		{
			this.balancerModuleId = balancerModuleId;
			this.externalOperationService = externalOperationService;
			// Only the logger is null-checked; a null externalOperationService or
			// mainTerminalService surfaces on the first call that uses it.
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.mainTerminalService = mainTerminalService;
		}

		/// <summary>
		/// Подготавливает запрос для сброса заказа в плагин из KDS/KAB
		/// </summary>
		/// <param name="order">Сбрасываемый заказ из KDS/KAB</param>
		/// <param name="terminalCode">Код терминала, с которого будет производиться сброс</param>
		/// <param name="data">Доп. информация об заказе из роутинга. Сбрасывается на itemKAB\KDS</param>
		/// <returns>Ответ соединения</returns>
		public Response Bump(IKitchenOrder order, string terminalCode, KitchenOrderData data)
		{
            // The terminal must be set before anything else; otherwise a plain Exception with
            // message TerminalNotFoundError is thrown instead of a Response being returned.
            if (!mainTerminalService.SetTerminal())
            {
                logger.Error("[RoutePluginService.Bump] BRARATRO terminal not found");
                throw new Exception("TerminalNotFoundError");
            }

            logger.Info($"Start bump order {order.Id} {terminalCode}");

			logger.StructureLoggingInfo(
				"Action status {ActionStatus} {Action} for order {OrderId} for terminal {Terminal}. SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
				ActionStatuses.Start.ToString(), IdOperations.Bump.ToString(), order.Id.ToString(), terminalCode, Convert.ToString(order?.OriginName),
				Convert.ToString(data?.Status));

			logger.Info($"data is null? \"{data == null}\"");

			// Without routing data no access checks are possible, so an error response flagged as
			// a KVS error is returned and the plugin is not called.
			if (data == null)
			{
				return new Response
				{
					error = true,
					message = $"Bump Для заказа {order.Number} не удалось получить информацию из роутинга",
					IsKvsError = true
				};
			}

			logger.Info(data.ToString());
			// CanBumpOrder fills this on refusal and leaves it untouched when bumping is allowed.
			Response resultResponse = new Response();

			// Only an allowed bump reaches the plugin, and the plugin's Response is returned as
			// received.
			if (CanBumpOrder(order, data, resultResponse, terminalCode))
			{
				return BumpFull(order.Id, terminalCode);
			}

			logger.StructureLoggingInfo(
				"Can't {Action} for order {OrderId} for terminal {Terminal}. SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
				IdOperations.Bump.ToString(), order.Id.ToString(), terminalCode, Convert.ToString(order?.OriginName), Convert.ToString(data?.Status));

			// Makes a refused bump come back as an error with a non-empty message, whatever
			// CanBumpOrder left in the response.
			if (!resultResponse.error)
			{
				resultResponse.error = true;
			}

			if (string.IsNullOrWhiteSpace(resultResponse.message))
			{
				resultResponse.message = "Unknown error";
			}

			return resultResponse;
		}

		/// <summary>
		/// Проверка возможности сброса заказа на KAB KDS
		/// </summary>
		/// <returns>true если сбросить можно, false - если нельзя</returns>
		private bool CanBumpOrder(IKitchenOrder order, KitchenOrderData data, Response resultResponse, string terminalCode)
		{
			// Order-level action for this terminal; terminal codes are compared exactly (ordinal,
			// case-sensitive) here and in the item checks below.
			var terminalAction = data.actions.FirstOrDefault(a => a.terminalCode == terminalCode);
			if (terminalAction == null)
			{
				resultResponse.error = true;
				resultResponse.message = $"Bump Не найдены настройки для сброса заказа {order.Number} для терминала {terminalCode}";
				resultResponse.IsKvsError = true;
			}

			// The checks run in sequence and each overwrites the message, so the last failing one
			// wins: an action that is not full and also has no bump code reports the missing code.
			if (terminalAction != null && terminalAction.accessLevel.action != AccessLevel.full)
			{
				resultResponse.error = true;
				resultResponse.message = $"Bump Запрещено сбрасывать заказ с номером {order.Number}";
                resultResponse.IsKvsError = true;
            }

			if (terminalAction != null && !terminalAction.accessLevel.bumpToStatusCode.HasValue)
			{
				resultResponse.error = true;
				resultResponse.message = $"Bump Не настроен код для сброса заказа с номером {order.Number}";
                resultResponse.IsKvsError = true;
            }

			// Order-level permission is enough on its own: full access plus a configured bump code
			// allows the bump without looking at the items.
			if (terminalAction != null && terminalAction.accessLevel.action == AccessLevel.full &&
				terminalAction.accessLevel.bumpToStatusCode.HasValue)
			{
				resultResponse.error = false;
				resultResponse.message = string.Empty;
				return true;
			}

			// Falls back to item level, where only items carrying an action for this terminal
			// count. Example: item A (full, code 3) and item B (view, no code) give true; items
			// that all lack full access give the no-positions error.
			List<KitchenOrderItemData> itemsWithTerminalCode = data.items.Where(x => x.actions.Any(y => y.terminalCode == terminalCode))
				?.ToList();

			if (itemsWithTerminalCode != null && itemsWithTerminalCode.Any())
			{
				if (!itemsWithTerminalCode.Any(item =>
				{
					KVSAction action = item.actions.FirstOrDefault(a => a.terminalCode == terminalCode);

					return action != null && action.accessLevel.action == AccessLevel.full;
				}))
				{
					resultResponse.error = true;
					resultResponse.message = $"Нет ни одной позиции на сброс для заказа {order.Number}";
					resultResponse.IsKvsError = true;
					return false;
				}

				// This check runs apart from the previous one, so it passes when any item has a
				// code, even if that item is not the one with full access.
				if (itemsWithTerminalCode.Any(item =>
				{
					KVSAction action = item.actions.FirstOrDefault(a => a.terminalCode == terminalCode);
					return action != null && action.accessLevel.bumpToStatusCode != null;
				}))
				{
					resultResponse.error = false;
					resultResponse.message = string.Empty;
					return true;
				}

                resultResponse.error = true;
                resultResponse.message = $"Не настроен код для сброса ни у одной позииции у заказа с номером {order.Number}";
                resultResponse.IsKvsError = true;
                return false;
			}

			// With no matching items, the order-level failure recorded above is returned as is.
			if (resultResponse.error)
			{
				return false;
			}

            resultResponse.error = true;
            resultResponse.message = "Unknown exception";
            resultResponse.IsKvsError = true;
            return false;
		}

		/// <summary>
		/// Получить информацию о статусе терминала
		/// </summary>
		/// <param name="terminalCode">Код терминала</param>
		/// <returns>Ответ соединения (содержит статус)</returns>
		public ResponseForTerminal GetTerminalStatus(string terminalCode)
		{
			// Every failure, including the missing terminal, is logged in the catch below and
			// rethrown unchanged to the caller.
			try
			{
                if (!mainTerminalService.SetTerminal())
                {
                    logger.Error("[RoutePluginService.GetTerminalStatus] BRARATRO terminal not found");
                    throw new Exception("TerminalNotFoundError");
                }

				var request = new RequestForTerminal
				{
					code = terminalCode
				};

				var serializedRequest = request.Serialize();

				var response =
					externalOperationService.CallExternalOperation<ResponseForTerminal>(getTerminalStatusOperationName, serializedRequest,
						balancerModuleId, serviceName);

				// A null plugin reply is turned into a RoutePluginException with
				// StatusTerminalNotFound.
				if (response != null)
				{
					return response;
				}

				logger.Error("GetTerminalStatus Unsuccessful");
				throw new RoutePluginException("StatusTerminalNotFound");
			}
			catch (Exception ex)
			{
				logger.Error($"Get ex {ex}");
				logger.Error(ex.ToString());
				throw;
			}
		}

        public ResponseChangeStatus ChangeTerminalStatus(string kvsName, bool active)
        {
            if (!mainTerminalService.SetTerminal())
            {
                logger.Error("[RoutePluginService.ChangeTerminalStatus] BRARATRO terminal not found");
                throw new Exception("TerminalNotFoundError");
            }

            // The request carries the KVS name and the requested active flag.
            var request = new
            {
                name = kvsName,
                active = active
            };

            var serializedRequest = request.Serialize();

            var response =
                externalOperationService.CallExternalOperation<ResponseChangeStatus>(changeTerminalStatusOperationName, serializedRequest,
                    balancerModuleId, serviceName);

            // Returned as received; unlike GetTerminalStatus, a null reply is passed back without
            // an error.
            return response;
        }

		/// <summary>
		/// Полный сброс
		/// </summary>
		/// <param name="orderId">Идентификатор сбрасываемого заказа</param>
		/// <param name="terminalCode">Код терминала, с которого будет производиться сброс</param>
		/// <returns>Ответ соединения</returns>
		private Response BumpFull(Guid orderId, string terminalCode)
		{
			logger.Info($"Start full bump for order \"{orderId}\" terminal code = \"{terminalCode}\"");

			// Only the order id and terminal code are sent; the bump status code checked in
			// CanBumpOrder is not part of the request.
			var request = new Request
			{
				orderId = orderId,
				terminal = terminalCode,
			};

			var serializedRequest = request.Serialize();

			var response = externalOperationService.CallExternalOperation<Response>(bumpOperationName, serializedRequest,
				balancerModuleId, serviceName);

			return response;
		}

		/// <summary>
		/// Получить список отбамленных заказов
		/// </summary>
		/// <returns>Список отбамленных заказов</returns>
		public ResponseResult GetLastOrders(string terminalCode, int count)
		{
            if (!mainTerminalService.SetTerminal())
            {
                logger.Error("[RoutePluginService.GetLastOrders] BRARATRO terminal not found");
                throw new Exception("TerminalNotFoundError");
            }

			// The property names of the anonymous request object come from the variables
			// terminalCode and count.
			return externalOperationService.CallExternalOperation<ResponseResult>(getHistoryOperationName, new { terminalCode, count }.Serialize(),
			        balancerModuleId, serviceName);
		}

		/// <summary>
		/// Получение списка терминалов, на которых можно скрыть заказ
		/// </summary>
		/// <param name="orderData">Данные по заказу</param>
		/// <param name="terminalCode">Код терминала</param>
		/// <param name="role">Роль пользователя</param>
		/// <returns>Список кодов терминалов</returns>
		public List<string> GetTerminalsToHide(KitchenOrderDataDto orderData, string terminalCode, string role)
		{
            // Elapsed time is logged only on paths that reach the end of the method; early returns
            // skip the log.
            var stopwatch = Stopwatch.StartNew();

            List<string> terminalsToHide = new List<string>();

            // A missing terminal code or role yields an empty list.
            if (string.IsNullOrWhiteSpace(terminalCode) || string.IsNullOrWhiteSpace(role))
            {
                return terminalsToHide;
            }

            // DRKDES and MFY roles decide per item; every other role compares order-level actions
            // only.
            if (role == "DRKDES" || role == "MFY")
            {
                // The inner ToDictionary throws on an item that has two actions with the same
                // terminal code. The outer filter ignores case, and so does the later lookup of this
                // terminal's key.
                Dictionary<Guid, Dictionary<string, int?>> terminalItemActions = orderData.items?.Where(item =>
                        item.actions.Any(itemActions => string.Equals(itemActions.terminalCode, terminalCode, StringComparison.CurrentCultureIgnoreCase)))
                    .ToDictionary(item => item.id, item => item.actions.ToDictionary(itemAction => itemAction.terminalCode, itemAction => itemAction.bumpToStatusCode));

                // This is null when orderData.items is null, and empty when no item has an action
                // for this terminal.
                if (terminalItemActions == null || !terminalItemActions.Any())
                {
					//у заказа нет ни одной позиции списка выбранного терминала
                    return terminalsToHide;
                }
                // Counts, for each other terminal, on how many of this terminal's items it shares
                // the same bump code.
                Dictionary<string, int> terminalCounts = new Dictionary<string, int>();

                foreach (var item in terminalItemActions)
                {
                    string ownKey = item.Value.Keys.FirstOrDefault(key => string.Equals(key, terminalCode, StringComparison.CurrentCultureIgnoreCase));
                    // An item without its own bump code adds no counts but still counts toward
                    // terminalItemActions.Count, so no terminal can reach the total and nothing is
                    // hidden.
                    if (ownKey == null || !item.Value[ownKey].HasValue)
                    {
						//у позиции из списка нужного терминала не указан код bump
                        continue;
                    }

                    List<KeyValuePair<string, int?>> otherTerminalsWithBumpCode = item.Value.Where(itemInfo =>
                        !string.Equals(itemInfo.Key, terminalCode, StringComparison.CurrentCultureIgnoreCase) && itemInfo.Value.HasValue && itemInfo.Value == item.Value[ownKey])
                        .ToList();

                    // A single item with no other terminal sharing its code ends the whole search
                    // with an empty list, since no terminal could then match on every item.
                    if (otherTerminalsWithBumpCode == null || !otherTerminalsWithBumpCode.Any())
                    {
						//ни у одного из терминалов по данной позиции нет кода bump

                        return terminalsToHide;
                    }

                    foreach (var terminalItem in otherTerminalsWithBumpCode)
                    {
                        if (!terminalCounts.ContainsKey(terminalItem.Key))
                        {
                            terminalCounts.Add(terminalItem.Key, 1);
                            continue;
                        }

                        terminalCounts[terminalItem.Key]++;
                    }
                }

                if (!terminalCounts.Any())
                {
					//после подсчёта терминалов ничего не нашли
                    return terminalsToHide;
                }

                foreach (var terminal in terminalCounts)
                {
                    // A terminal is hidden only if it shares the code on every item of this
                    // terminal. Example: items A and B both have code 5 here; A has K2=5 and K3=5,
                    // B has K2=5 and K3=7; counts are K2=2 and K3=1 against 2 items, so only K2 is
                    // hidden.
                    if (terminalItemActions.Count == terminal.Value)
                    {
						//если позиций обработчика и количество оставшихся терминалов, которым равны, то можно их скрыть
                        terminalsToHide.Add(terminal.Key);
                    }
                }
            }
            else
            {
                var terminalAction = orderData.actions?.FirstOrDefault(action => action.terminalCode == terminalCode);

                if (terminalAction == null)
                {
                    return terminalsToHide;
                }

                // Returns the other terminals whose order-level bump status code equals this
                // terminal's; terminal codes match case-sensitively here, unlike in the item
                // branch.
                terminalsToHide = orderData.actions?.Where(action => action.terminalCode != terminalCode &&
                    action.bumpToStatusCode == terminalAction.bumpToStatusCode).Select(action => action.terminalCode).ToList();
            }

			stopwatch.Stop();

			logger.Info($"[RoutePluginService.GetTerminalsToHide] Get terminal to hide elapsed {stopwatch.ElapsedMilliseconds}");

			return terminalsToHide;
		}
	}
}
