/*
 * Contract for reading and writing kitchen order external data for MiniOrb order DTOs. It covers
 * bump seconds, shown dates, delete decisions, and copying the data into a MiniOrbOrderDto.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Interfaces {
    public interface IMiniOrbExternalDataHelper {
        void SetMiniOrbBumpData(IKitchenOrder order, int seconds);
        void SetDateShown(IKitchenOrder order, MiniOrbOrderDto orderDto);
        bool NeedDeleteOrderByDto(MiniOrbOrderDto oldOrderDto, IKitchenOrder order);
        /// <summary>
        /// There are two delete checks: one takes an earlier DTO, and the other takes the order
        /// with its external data dictionary already fetched.
        /// </summary>
        bool NeedDeleteOrderByIKitchenOrder(IKitchenOrder order, Dictionary<string, string> allExternalData);
        Dictionary<string, string> GetAllExternalData(IKitchenOrder order);
        /// <summary>
        /// T must derive from KitchenOrderExternalDataInfoBase and have a parameterless
        /// constructor.
        /// </summary>
        T GetKitchenOrderDataSerialized<T>(Guid orderId, Dictionary<string, string> allExternalData, string constant)
            where T : KitchenOrderExternalDataInfoBase, new();
        DateTime? GetKitchenOrderDateTimeValue(Guid orderId, Dictionary<string, string> allExternalData, string key);
        void SetDataFromKitchenExternalData(MiniOrbOrderDto orderDto, IKitchenOrder order);
    }
}
