/*
 * Contract for keeping a list of history KvsOrderDto entries against a KvsDataDto, with KVS
 * settings that can be replaced at runtime.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IHistoryHelper {
        void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs);
        bool AddHistoryOrders(List<KvsOrderDto> historyDtos, KvsDataDto kvsData);
        /// <summary>
        /// Reports a bool result and passes an index out through indexCurrent, and
        /// ChangeCurrentHistory takes that same index.
        /// </summary>
        bool CheckHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, out int indexCurrent);
        void ChangeCurrentHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, int pos, int indexCurrent);
    }
}
