/*
 * Reads a string value by key from a kitchen order's external data, and adds or updates one with a
 * public flag.
 */
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IOperationService {
        string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key);
        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder order, string key, string value, bool isPublic);
    }
}
