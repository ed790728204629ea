/*
 * Extension helpers for mini-orb data. One shortens an order's external number to its configured
 * trailing characters. The other deserializes a content string and copies its fields onto an
 * existing or new MiniOrbDataDto.
 */
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using System.Linq;

namespace FrontLightning.CommonMiniOrb.Helpers;

public static class InfoHelper
{
    public static string GetOrderExternalNumberBySettings(this MiniOrbOrderDto? order, int countFromSettings)
    {
        if (order == null) return string.Empty;
        // A null order gives an empty string. A number no longer than the count is returned as is;
        // otherwise only its last countFromSettings characters are kept, so "12345" with 4 gives
        // "2345".
        return order.ExternalNumber.Length <= countFromSettings 
            ? order.ExternalNumber 
            : string.Join("", order.ExternalNumber.TakeLast(countFromSettings));
    }

    public static MiniOrbDataDto FillMiniOrbData(this MiniOrbDataDto kvsData, string content)
    {
        var contentDto = SerializeHelper.Deserialize<MiniOrbDataDto>(content);
        // A null target gets a new instance. The caller's own variable is not changed by this
        // assignment, so callers must use the returned object.
        kvsData ??= new MiniOrbDataDto();
        kvsData.Code = contentDto.Code;
        kvsData.ExceptionMessage = contentDto.ExceptionMessage;
        kvsData.OrderSourceToShow = contentDto.OrderSourceToShow;
        kvsData.Id = contentDto.Id;
        kvsData.IsActive = contentDto.IsActive;
        kvsData.Name = contentDto.Name;
        kvsData.NotShownParkedOrders = contentDto.NotShownParkedOrders;
        kvsData.OrderList = contentDto.OrderList;
        kvsData.OrdersCount = contentDto.OrdersCount;
        kvsData.ShowOrderSource = contentDto.ShowOrderSource;
        kvsData.ShowOrderType = contentDto.ShowOrderType;
        kvsData.ShowOrderSection = contentDto.ShowOrderSection;
        kvsData.ShowNonRevenuePayments = contentDto.ShowNonRevenuePayments;
        kvsData.ShowOrderItemPackingType = contentDto.ShowOrderItemPackingType;
        kvsData.ShowQueueCode = contentDto.ShowQueueCode;
        kvsData.TryCount = contentDto.TryCount;
        kvsData.HasOldOrdersError = contentDto.HasOldOrdersError;
        kvsData.ActivePage = contentDto.ActivePage;
        
        return kvsData;
    }
}
