/*
 * Declares balancer plugin calls: bump an order at a terminal code with its KitchenOrderData, read
 * or change a terminal's status by name, fetch a count of recent orders, and list terminals to
 * hide by role.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces
{
    public interface IBalancerPluginService
    {
        Response Bump(IKitchenOrder order, string terminalCode, KitchenOrderData data);
        ResponseForTerminal GetTerminalStatus(string kvsName);
        ResponseResult GetLastOrders(string terminalCode, int count);
        ResponseChangeStatus ChangeTerminalStatus(string kvsName, bool active);
        List<string> GetTerminalsToHide(KitchenOrderDataDto orderData, string terminalCode, string role);
    }
}
