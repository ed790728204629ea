// Stand-in for the kitchen balancer plug-in (not available): routes each order to the terminals
// it is given, keeps each terminal's mode, and serves the balancer's external operations (Bump,
// GetTerminalStatus, ChangeTerminalStatus, GetLastOrders) and its routing-data and terminal-status
// notifications from that state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using KitchenOrderItemData = Brarovo.Front.Api.Lightning.Domain.Entities.KitchenOrderItemData;

namespace Brarovo.Front.Api.Hosting
{
    public class BalancerPlugin
    {
        public const string ServiceName = "Brarovo.Front.Api.KDSBalancerPlugin";
        public const string DataKey = "Brarovo.Front.Api.KDSBalancePlugin.Data";
        public const string StatesKey = "Brarovo.Front.Api.KDSBalancePlugin.States";

        private readonly InMemoryHost host;
        private readonly object locker = new object();
        private readonly ConcurrentDictionary<string, bool> terminalsActive = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, string> terminalModes = new ConcurrentDictionary<string, string>();
        private readonly List<(string Terminal, RoutingOrder Order)> bumped = new List<(string, RoutingOrder)>();

        public BalancerPlugin(InMemoryHost host)
        {
            this.host = host;
            host.Serve(ServiceName, "Bump", request => SerializeHelper.Serialize(Bump(SerializeHelper.Deserialize<Request>(request))));
            host.Serve(ServiceName, "GetTerminalStatus", request => SerializeHelper.Serialize(TerminalStatus(SerializeHelper.Deserialize<RequestForTerminal>(request).code)));
            host.Serve(ServiceName, "ChangeTerminalStatus", request => SerializeHelper.Serialize(ChangeTerminalStatus(SerializeHelper.Deserialize<TerminalStatusRequest>(request))));
            host.Serve(ServiceName, "GetLastOrders", request => SerializeHelper.Serialize(LastOrders(SerializeHelper.Deserialize<LastOrdersRequest>(request))));
        }

        /// <summary>
        /// Gives a terminal its mode, such as DTEXPO, DTRUNNER or DTREXPO for drive-thru.
        /// </summary>
        public void SetMode(string terminalCode, string mode) => terminalModes[terminalCode] = mode;

        /// <summary>
        /// Routes an order, paid or not, to the terminals with the code each bumps it to, and tells
        /// the plug-ins.
        /// </summary>
        public void Route(KitchenOrder order, IEnumerable<string> terminalCodes, bool paid, KitchenOrderStatus bumpTo = KitchenOrderStatus.OrderIsReady)
        {
            var actions = terminalCodes.Select(code => new KVSAction
            {
                terminalCode = code,
                accessLevel = new PredicateResolution { action = AccessLevel.full, bumpToStatusCode = (int)bumpTo }
            }).ToList();
            var data = new KitchenOrderData
            {
                kitchenOrderId = order.Id,
                actions = actions,
                items = order.Items.Select(item => new KitchenOrderItemData { id = item.Id, actions = actions.ToList() }).ToList(),
                queue = new KitchenOrderAdditionalData { group_code = "A", queue_code = order.Number },
                state = (int)KitchenOrderStatus.New,
                paid = paid,
                revision = order.Revision
            };
            Publish(order, data);
        }

        private Response Bump(Request request)
        {
            lock (locker)
            {
                var order = host.TryGetKitchenOrderById(request.orderId) as KitchenOrder;
                var json = order == null ? null : host.TryGetKitchenOrderExternalDataByKey(order, DataKey);
                var data = json == null ? null : SerializeHelper.Deserialize<KitchenOrderData>(json);
                var action = data?.actions?.FirstOrDefault(a => a.terminalCode == request.terminal);
                if (action == null)
                {
                    return new Response { error = true, message = $"Order {request.orderId} is not routed to {request.terminal}" };
                }

                // The order leaves the terminal that bumped it, and takes that terminal's status.
                data.actions.Remove(action);
                data.items?.ForEach(item => item.actions?.RemoveAll(a => a.terminalCode == request.terminal));
                data.state = action.accessLevel.bumpToStatusCode ?? data.state;
                var state = new KitchenOrderState { changed = DateTime.Now, state = (KitchenOrderStatus)data.state, terminal = request.terminal };
                var statesJson = host.TryGetKitchenOrderExternalDataByKey(order, StatesKey);
                var states = statesJson == null ? new KitchenOrderStates() : SerializeHelper.Deserialize<KitchenOrderStates>(statesJson);
                (states.states ??= new List<KitchenOrderState>()).Add(state);
                host.AddOrUpdateKitchenOrderExternalData(order, StatesKey, new ExternalDataItem(SerializeHelper.Serialize(states), true));
                bumped.Add((request.terminal, new RoutingOrder
                {
                    changed = state.changed,
                    orderId = order.Id,
                    orderNumber = order.Number,
                    state = state,
                    items = order.Items.Select(item => new Item { id = item.Id, name = item.Product?.Name, productId = item.Product?.Id ?? Guid.Empty }).ToArray()
                }));
                Publish(order, data);
                return new Response { error = false, message = string.Empty };
            }
        }

        private ResponseForTerminal TerminalStatus(string code) => new ResponseForTerminal
        {
            id = code,
            code = code,
            name = code,
            isActive = terminalsActive.GetOrAdd(code, true),
            terminalMode = terminalModes.TryGetValue(code, out var mode) ? mode : string.Empty
        };

        private ResponseChangeStatus ChangeTerminalStatus(TerminalStatusRequest request)
        {
            terminalsActive[request.name] = request.active;
            host.Publish(ExternalNotificationNames.BatchTerminalStatusChangeNotification, SerializeHelper.Serialize(new
            {
                status = OperationsStatuses.Success,
                terminalStatuses = new[] { new { code = request.name, isActive = request.active } }
            }));
            return new ResponseChangeStatus { id = request.name, code = request.name, name = request.name, isActive = request.active };
        }

        private ResponseResult LastOrders(LastOrdersRequest request)
        {
            lock (locker)
            {
                return new ResponseResult
                {
                    orders = bumped.Where(entry => entry.Terminal == request.terminalCode).Select(entry => entry.Order)
                        .Reverse().Take(request.count).ToArray()
                };
            }
        }

        private void Publish(KitchenOrder order, KitchenOrderData data)
        {
            var json = SerializeHelper.Serialize(data);
            host.AddOrUpdateKitchenOrderExternalData(order, DataKey, new ExternalDataItem(json, true));
            host.Publish(DataKey, json);
        }

        private class TerminalStatusRequest
        {
            public string name { get; set; }
            public bool active { get; set; }
        }

        private class LastOrdersRequest
        {
            public string terminalCode { get; set; }
            public int count { get; set; }
        }
    }

    /// <summary>
    /// Stand-in for the fiscal plug-in (not available): a fiscal day opened when the host starts,
    /// served as GetFiscalState.
    /// </summary>
    public class FiscalPlugin
    {
        public const string ServiceName = "Brarovo.Front.Api.CloseFiscalSessionPlugin";

        public FiscalPlugin(InMemoryHost host)
        {
            var opened = new FiscalState { date = DateTime.Now, type = "open" };
            host.Serve(ServiceName, "GetFiscalState", request => SerializeHelper.Serialize(opened));
        }

        private class FiscalState
        {
            public DateTime date { get; set; }
            public string type { get; set; }
        }
    }
}
