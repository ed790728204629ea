/*
 * Declares access to the string key-value external data attached to kitchen orders and their
 * cooking items. Several lookups come in two forms. One form reads from an IKitchenOrder, and the
 * other takes a Guid order id plus a dictionary of the kind GetAllOrderExternalData returns. A
 * caller already holding that dictionary can therefore run typed reads without the order. Values
 * come back as nullable DateTime or bool, or as types derived from
 * KitchenOrderExternalDataInfoBase with a parameterless constructor. Other members write parking,
 * skip-forward, status and shown-date values onto orders or KvsOrderDto objects.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IExternalDataService
    {
        Dictionary<string, string> GetAllOrderExternalData(IKitchenOrder order);
        DateTime? GetKitchenOrderDateTimeValue(IKitchenOrder order, string key);
        /// <summary>
        /// The nullable result lets an implementation report "no value" separately from false.
        /// </summary>
        bool? GetKitchenOrderBoolValue(IKitchenOrder order, string key);
        DateTime? AddOrUpdateParkingTime(IKitchenOrder order);
        void DeleteKitchenOrderExternalData(IKitchenOrder order, string key);
        T GetKitchenOrderDataSerialized<T>(IKitchenOrder order, string constant) where T : KitchenOrderExternalDataInfoBase, new();
        void SetDateShown(IKitchenOrder order, KvsOrderDto orderDto);
        void RemoveParkingIfNeed(List<KvsOrderDto> orders, ISettingsFrontKvs settingsKvs);
        void SetDataFromKitchenExternalData(KvsOrderDto orderDto, IKitchenOrder order, ISettingsFrontKvs settingsKvs);
        T GetKitchenOrderDataSerialized<T>(Guid orderId, Dictionary<string, string> allExternalData, string constant) where T : KitchenOrderExternalDataInfoBase, new();
        bool GetExternalDataCreatedOnPaymentTerminal(Guid orderId, Dictionary<string, string> allExternalData);
        bool IsSkipCarOrder(Guid orderId, Dictionary<string, string> allExternalData);
        DateTime? GetKitchenOrderDateTimeValue(Guid orderId, Dictionary<string, string> allExternalData, string key);
        bool AddOrUpdateSkipForward(IKitchenOrder order);
        void SetPresenterDateShown(IKitchenOrder order, KvsOrderDto orderDto);
        Dictionary<string, string> GetAllItemExternalData(IKitchenOrder order, IKitchenOrderCookingItem item);
        KitchenOrderUpdaterPositionsData GetKitchenOrderUpdaterPositionsData(Guid orderId, Dictionary<string, string> allExternalData);
        bool? GetKitchenOrderBoolValue(Guid orderId, Dictionary<string, string> allExternalData, string key);
        void SetOrderStatus(KvsOrderDto orderDto);
    }
}
