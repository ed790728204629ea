/*
 * Declares ordering of KvsOrderDto lists, with KVS settings and terminal settings replaceable at
 * runtime. History orders arrive as a concurrent dictionary keyed by int and leave as a sorted
 * list.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface ISortService
    {
        void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs);        
        void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate);
        List<KvsOrderDto> SortHistoryOrders(ConcurrentDictionary<int, KvsOrderDto> orders);
        List<KvsOrderDto> GetSortedOrders(List<KvsOrderDto> orders);
        List<KvsOrderDto> GetSortedParkedOrders(List<KvsOrderDto> orders);
    }
}
