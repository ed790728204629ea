/*
 * Contract for reading and writing string key-value external data attached to kitchen orders, and
 * for copying that data into KvsOrderDto objects. Several lookups come in two forms: one takes the
 * IKitchenOrder itself, and one takes an order Guid plus a dictionary such as the one
 * GetAllOrderExternalData returns. A caller can therefore fetch the dictionary once and pass it to
 * several lookups.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IExternalDataHelper {
        Dictionary<string, string> GetAllOrderExternalData(IKitchenOrder order);

        /// <summary>
        /// Value lookups return nullable types, so callers must handle null as well as a value.
        /// </summary>
        DateTime? GetKitchenOrderDateTimeValue(IKitchenOrder order, string key);
        bool? GetKitchenOrderBoolValue(IKitchenOrder order, string key);
        DateTime? AddOrUpdateParkingTime(IKitchenOrder order);

        void DeleteKitchenOrderExternalData(IKitchenOrder order, string key);

        /// <summary>
        /// T must derive from KitchenOrderExternalDataInfoBase and have a public parameterless
        /// constructor, so an implementation can create a T instance.
        /// </summary>
        T GetKitchenOrderDataSerialized<T>(IKitchenOrder order, string constant)
            where T : KitchenOrderExternalDataInfoBase, new();

        void SetDateShown(IKitchenOrder order, KvsOrderDto orderDto);

        void RemoveParkingIfNeed(List<KvsOrderDto> orders, ISettingsFrontKvs settingsKvs);

        void SetDataFromKitchenExternalData(KvsOrderDto orderDto, IKitchenOrder order,
            ISettingsFrontKvs settingsKvs);

        T GetKitchenOrderDataSerialized<T>(Guid orderId,
            Dictionary<string, string> allExternalData, string constant)
            where T : KitchenOrderExternalDataInfoBase, new();
        
        bool GetExternalDataCreatedOnPaymentTerminal(Guid orderId,
            Dictionary<string, string> allExternalData);

        bool IsSkipCarOrder(Guid orderId, Dictionary<string, string> allExternalData);

        DateTime? GetKitchenOrderDateTimeValue(Guid orderId,
            Dictionary<string, string> allExternalData, string key);

        /// <summary>
        /// Returns a bool, unlike AddOrUpdateParkingTime, which returns a nullable DateTime.
        /// </summary>
        bool AddOrUpdateSkipForward(IKitchenOrder order);
        
        void SetPresenterDateShown(IKitchenOrder order, KvsOrderDto orderDto);
        
        /// <summary>
        /// Item-level counterpart of GetAllOrderExternalData that takes the item together with its
        /// order.
        /// </summary>
        Dictionary<string, string> GetAllItemExternalData(IKitchenOrder order, IKitchenOrderCookingItem item);
        
        KitchenOrderUpdaterPositionsData GetKitchenOrderUpdaterPositionsData(Guid orderId,
            Dictionary<string, string> allExternalData);
        
        bool? GetKitchenOrderBoolValue(Guid orderId,
            Dictionary<string, string> allExternalData, string key);
    }
}
