/*
 * Contract for terminal-facing operations: bumping an order with its KitchenOrderData, reading and
 * toggling a terminal's status, fetching recent orders and listing terminals to hide. Each call
 * returns its own response type.
 */
using Brarovo.Front.Api.Data.Kitchen;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IBalancerPluginService {
        Response Bump(IKitchenOrder order, string terminalCode, KitchenOrderData data);
        ResponseForTerminal GetTerminalStatus(string kvsName);
        ResponseResult GetLastOrders(string terminalCode, int count);
        ResponseChangeStatus ChangeTerminalStatus(string kvsName, bool active);
        List<string> GetTerminalsToHide(KitchenOrderDataDto orderData, string terminalCode, string role);
    }
}
