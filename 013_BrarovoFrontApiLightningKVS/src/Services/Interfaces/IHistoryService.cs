/*
 * Declares history handling over KvsOrderDto lists paired with KvsDataDto. CheckHistory returns a
 * bool and hands back the current index through an out parameter, and ChangeCurrentHistory accepts
 * that index together with a position.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IHistoryService
    {
        void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs);
        bool AddHistoryOrders(List<KvsOrderDto> historyDtos, KvsDataDto kvsData);
        bool CheckHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, out int indexCurrent);
        void ChangeCurrentHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, int pos, int indexCurrent);
    }
}
