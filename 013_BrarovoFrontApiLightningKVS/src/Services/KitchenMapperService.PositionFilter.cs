/*
 * Predicates that compare a candidate position with the filter's own item: same position, same id,
 * or one being a sauce of the other. The sauce checks build a pattern from the mapper's sauce mask
 * by putting the other position's number in place of each run of X, Х or Ч letters. They then test
 * whether this position's number contains that pattern, requiring different ids and a combo tag
 * that matches ignoring case.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public partial class KitchenMapperService : IKitchenMapperService
    {
        private sealed partial class PositionFilter
        {
            internal bool IsSamePosition(CurrentPositionInfo itemRecent)
            {
                // A null item size matches any menu index; with a size, the menu indices must also
                // be equal.
                return itemRecent.Number == item.Product.Number
                       && string.Equals(itemRecent.ComboTag, item.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                       && (item.Size == null || itemRecent.MenuIndex == item.Size.MenuIndex);
            }

            internal bool IsItemSauceOfRecent(CurrentPositionInfo itemRecent)
            {
                // For example, a mask "XX-1" and a recent number "42" give "42-1", so the item is
                // that position's sauce when its product number contains "42-1"; a null item
                // number yields false.
                return (item.Product?.Number?.Contains(Regex.Replace(mapperService.sauceMask, "[XxХхЧч]+", itemRecent?.Number)) ?? false)
                       && item.Id != itemRecent.Id
                       && string.Equals(itemRecent.ComboTag, item.ComboTag, StringComparison.CurrentCultureIgnoreCase);
            }

            internal bool IsRecentSauceOfItem(CurrentPositionInfo itemRecent)
            {
                return (itemRecent?.Number?.Contains(Regex.Replace(mapperService.sauceMask, "[XxХхЧч]+", item?.Product.Number)) ?? false)
                       && item.Id != itemRecent.Id
                       && string.Equals(itemRecent.ComboTag, item.ComboTag, StringComparison.CurrentCultureIgnoreCase);
            }

            internal bool HasSameId(CurrentPositionInfo itemRecent)
            {
                return item.Id == itemRecent.Id;
            }
        }
    }
}
