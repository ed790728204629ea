/*
 * Contract for ordering KvsOrderDto lists for current, parked and history views, with KVS and
 * terminal settings that can be replaced at runtime.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface ISortHelper {
        void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs);
        void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate);
        /// <summary>
        /// History input is a ConcurrentDictionary keyed by int, while the result is a plain List.
        /// </summary>
        List<KvsOrderDto> SortHistoryOrders(ConcurrentDictionary<int, KvsOrderDto> orders);
        List<KvsOrderDto> GetSortedOrders(List<KvsOrderDto> orders);
        List<KvsOrderDto> GetSortedParkedOrders(List<KvsOrderDto> orders);
    }
}
