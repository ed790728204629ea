/*
 * Turns kitchen order items into product DTOs for display and reconciles them with previously
 * shown positions and deleted items. KitchenOrderCookingItemMapToDto builds each DTO, adding a
 * combo tag, product group codes and a background color from GetProductGroup, which caches groups
 * in the shared productDictionary and asks operationService on a miss. GetCurrentPositionInfo
 * finds the earlier position that matches an item. SetArrowDownByRecent, SetRightArrowForModifiers
 * and UpdatePrintTimeByRecent then copy or adjust the arrow flags and print time from that match,
 * and the print-time helpers also use deleted-item data. AddKitchenProductsSeparateMapToDto turns
 * separate modifiers into standalone DTOs and prunes deleted ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Helpers.Models;
using Brarovo.Front.Api.LightningKVS.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    public partial class KitchenMapper: IKitchenMapper, IDisposable
    {
        /// <summary>
        /// Returns the first DTO in the list that reports itself as a sauce belonging to the given
        /// item by parent id, or null when none does.
        /// </summary>
        public KitchenItemProductDto GetProductLikeProductForSauce(List<KitchenItemProductDto> kitchenItems,
            KitchenItemProductDto kitchenItem)
        {
            return kitchenItems.FirstOrDefault(kitchenItemLocal =>
                kitchenItemLocal.IsSauceForOtherProductByParentId(kitchenItem));
        }

        /// <summary>
        /// Moves the item's print time forward to the latest removal time of a deleted order
        /// product with the same product number and size menu index. This applies only when that
        /// latest deleted product's modifiers equal the item's.
        /// </summary>
        private void UpdatePrintTimeProductIfDeleteLikeProductExist(IKitchenOrder order,
            IList<DeletedItemInfo> deletedItemInfos, KitchenItemProductDto kitchenItem,
            bool showTagForDishesInTheCombo)
        {
            if (kitchenItem == null)
            {
                return;
            }

            // A null or empty deleted list leaves the item untouched.
            if (!(deletedItemInfos?.Any() ?? false))
            {
                return;
            }

            var removedTimeMax = DateTime.MinValue;
            var needToUpdate = false;

            foreach (var deletedInfo in deletedItemInfos)
            {
                // Deleted infos whose id no longer matches a product item in the order are
                // ignored.
                var productFromDeletedInfo = order.Items.OfType<IKitchenOrderProductItem>()
                    .FirstOrDefault(product => product.Id == deletedInfo.Id);
                if (productFromDeletedInfo == null)
                {
                    continue;
                }

                // Only strictly later removals are considered, so removedTimeMax only grows. Each
                // match that passes therefore becomes the newest one seen.
                if (deletedInfo.RemoveTime <= removedTimeMax)
                {
                    continue;
                }

                if (productFromDeletedInfo.Product?.Number != kitchenItem.Product?.Number)
                {
                    continue;
                }

                if (productFromDeletedInfo.Size?.MenuIndex != kitchenItem.Size?.MenuIndex)
                {
                    continue;
                }

                if (removedTimeMax < deletedInfo.RemoveTime)
                {
                    removedTimeMax = deletedInfo.RemoveTime;
                }

                var likeProduct =
                    KitchenOrderCookingItemMapToDto(order, productFromDeletedInfo, showTagForDishesInTheCombo);

                // Overwritten on every accepted match, so it reflects the modifier comparison for
                // the newest deleted match only. Example: removals at 10:05 then 10:02; the 10:02
                // one is skipped at the time check, and needToUpdate comes from the 10:05 product.
                needToUpdate = kitchenItem.IsModifiersEquals(likeProduct.Modifiers);
            }

            // Example: print time 10:00, newest matching removal 10:05 with equal modifiers gives
            // 10:05. A print time already at or after 10:05 is left as it is.
            if (removedTimeMax != DateTime.MinValue && kitchenItem.PrintTime < removedTimeMax && needToUpdate)
            {
                kitchenItem.PrintTime = removedTimeMax;
            }
        }

        /// <summary>
        /// Pairs a live DTO with a deleted DTO of the same number, combo tag and menu index. It may
        /// take the deleted one's removal time, and it always drops that deleted DTO from the list
        /// so it is neither shown nor paired again.
        /// </summary>
        private void UpdateIfRemovedProductExists(KitchenItemProductDto kitchenItem,
            IList<KitchenItemProductDto> kitchenItems, IList<DeletedItemInfo> deletedItemInfos)
        {
            if (kitchenItem.Deleted)
            {
                return;
            }

            // First choice: a deleted DTO whose modifiers equal this item's. The combo tag
            // compares case-insensitively, and the menu index is checked only when the item has a
            // size.
            var productRecentParsedByDeleted = kitchenItems.FirstOrDefault(product =>
                product.Number == kitchenItem.Number
                && string.Equals(product.ComboTag, kitchenItem.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                && (kitchenItem.Size == null || product.MenuIndex == kitchenItem.MenuIndex)
                && product.Deleted
                && kitchenItem.IsModifiersEquals(product.Modifiers));

            if (productRecentParsedByDeleted == null)
            {
                // Fallback used only when this item has no modifiers. It then accepts a deleted
                // DTO with the same keys whatever that DTO's modifiers are.
                productRecentParsedByDeleted = kitchenItems.FirstOrDefault(product =>
                    product.Number == kitchenItem.Number
                    && string.Equals(product.ComboTag, kitchenItem.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                    && (kitchenItem.Size == null || product.MenuIndex == kitchenItem.MenuIndex)
                    && kitchenItem.Modifiers.Count == 0
                    && product.Deleted
                );
                if (productRecentParsedByDeleted == null)
                {
                    return;
                }
            }

            var removedRecent = deletedItemInfos?.FirstOrDefault(item => item.Id == productRecentParsedByDeleted.Id);
            // The time is moved only forward and only when modifiers match. A pair found by the
            // fallback with modifiers on the deleted side is still removed at the end, but its
            // time is not copied.
            if (removedRecent != null && removedRecent.RemoveTime > kitchenItem.PrintTime &&
                kitchenItem.IsModifiersEquals(productRecentParsedByDeleted.Modifiers))
            {
                kitchenItem.PrintTime = removedRecent.RemoveTime;
            }

            kitchenItems.Remove(productRecentParsedByDeleted);
        }

        /// <summary>
        /// Does nothing for deleted items, when there is no earlier position, or when isEquals is
        /// false.
        /// </summary>
        private void SetArrowDownByRecent(KitchenItemProductDto kitchenItem, CurrentPositionInfo recent, bool isEquals)
        {
            if (kitchenItem.Deleted)
            {
                return;
            }

            if (recent == null)
            {
                return;
            }

            if (isEquals)
            {
                // Marks a decrease in amount. Example: earlier count 3, amount now 2, gives IsDown
                // true.
                kitchenItem.IsDown = recent.Count > kitchenItem.Amount;
            }

            if (recent.Count != kitchenItem.Amount)
            {
                return;
            }

            // With an unchanged count, the earlier arrow state replaces the value just computed,
            // so an arrow shown before stays shown.
            if (isEquals)
            {
                kitchenItem.IsDown = recent.IsDown;
            }
        }

        /// <summary>
        /// Sets IsRight on modifiers that are new or changed compared with the earlier position.
        /// </summary>
        private void SetRightArrowForModifiers(KitchenItemProductDto kitchenItem, CurrentPositionInfo recent,
            DateTime? billDate)
        {
            if (kitchenItem.Deleted)
            {
                return;
            }

            if (kitchenItem.Modifiers == null)
            {
                return;
            }

            foreach (var modifier in kitchenItem.Modifiers)
            {
                var recentModifierInfo = CurrentPositionInfo.GetModifierInfo(modifier, recent);
                if (recentModifierInfo != null)
                {
                    // Starts from the earlier flag, so a marked modifier stays marked. This is
                    // also the only place where IsRight can go back to false.
                    modifier.IsRight = recentModifierInfo.IsRight;
                }

                if (recentModifierInfo != null)
                {
                    if (modifier.TypeModifier == ModifierType.Extra)
                    {
                        if (modifier.IsRight)
                        {
                            continue;
                        }

                        // Extra modifiers are marked when the earlier tray name differs from the
                        // current product name, compared case-insensitively.
                        modifier.IsRight =
                            !string.Equals(recentModifierInfo.TrayName, modifier.Product?.Name,
                                StringComparison.CurrentCultureIgnoreCase);
                    }
                    else if (recentModifierInfo.TypeModifier != ModifierType.Removal &&
                             recentModifierInfo.Amount != modifier.Amount &&
                             !modifier.IsRight)
                    {
                        modifier.IsRight = true;
                    }
                }
                else if (billDate.HasValue)
                {
                    // With no earlier entry for the modifier, it counts as new if the item was
                    // printed after the bill date.
                    if (billDate.Value < kitchenItem.PrintTime &&
                        !modifier.IsRight)
                    {
                        modifier.IsRight = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles an item with no earlier position. Example: positions exist, bill at 12:00, print
        /// time 12:10, so the item appeared after the bill and gets dtNow.
        /// </summary>
        private void UpdatePrintTimeIfRecentIsNull(KitchenItemDto kitchenItem, int currentPositionsCount,
            DateTime? billDate, DateTime dtNow)
        {
            if (currentPositionsCount > 0 &&
                billDate != null &&
                billDate.Value < kitchenItem.PrintTime)
            {
                kitchenItem.PrintTime = dtNow;
            }

            // An unset print time (DateTime.MinValue) is also replaced with dtNow.
            if (kitchenItem.PrintTime == DateTime.MinValue)
            {
                kitchenItem.PrintTime = dtNow;
            }
        }

        /// <summary>
        /// Expects a non-null recent, since its PrintTime is read without a check.
        /// </summary>
        private void UpdatePrintTimeByRecent(KitchenItemDto kitchenItem, CurrentPositionInfo recent, bool isEquals,
            DateTime? billDate,
            DateTime dtNow)
        {
            // A changed item printed at or before the bill date is treated as freshly changed and
            // gets dtNow.
            if (!isEquals &&
                billDate != null &&
                billDate.Value >= kitchenItem.PrintTime)
            {
                kitchenItem.PrintTime = dtNow;
            }

            // The result is never earlier than the earlier position's print time.
            if (kitchenItem.PrintTime < recent.PrintTime)
            {
                kitchenItem.PrintTime = recent.PrintTime;
            }
        }

        private CurrentPositionInfo GetCurrentPositionInfo(IList<CurrentPositionInfo> currentItems,
            KitchenItemProductDto kitchenItem)
        {
            if (!(currentItems?.Any() ?? false) || kitchenItem == null)
            {
                return null;
            }

            // Candidates share the product number, the case-insensitive combo tag and, when the
            // item has a size, the menu index. kitchenItem.Product is read here and in ToList,
            // outside the try block.
            var matchingByNumberItems = currentItems.Where(itemRecent =>
                    itemRecent.Number == kitchenItem.Product.Number
                    && string.Equals(itemRecent.ComboTag, kitchenItem.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                    && (kitchenItem.Size == null || itemRecent.MenuIndex == kitchenItem.Size.MenuIndex))
                .ToList();

            if (!matchingByNumberItems.Any())
            {
                return null;
            }

            CurrentPositionInfo recent = null;

            try
            {
                // With a single candidate, that candidate is returned in every branch, whether or
                // not the id or modifiers match.
                if (matchingByNumberItems.Count == 1)
                {
                    if (matchingByNumberItems[0].Id == kitchenItem.Id)
                    {
                        recent = matchingByNumberItems[0];
                    }

                    if (recent == null && matchingByNumberItems[0].IsModifiersEquals(kitchenItem.Modifiers))
                    {
                        recent = matchingByNumberItems[0];
                    }

                    if (recent == null)
                    {
                        recent = matchingByNumberItems[0];
                    }
                }
                else
                {
                    // With several candidates, the first one with equal modifiers wins, then one
                    // with the same id. If neither exists the result is null.
                    foreach (var e in matchingByNumberItems)
                    {
                        if (!e.IsModifiersEquals(kitchenItem.Modifiers))
                        {
                            continue;
                        }

                        recent = e;
                        break;
                    }

                    if (recent == null)
                    {
                        recent = matchingByNumberItems.FirstOrDefault(item => item.Id == kitchenItem.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the error is logged and whatever was picked so far, possibly
                // null, is returned.
                logger.Error(ex.ToString());
            }

            return recent;
        }

        /// <summary>
        /// Returns null for a null item. Non-product items get only the base fields, with no
        /// Product or Amount.
        /// </summary>
        public KitchenItemProductDto KitchenOrderCookingItemMapToDto(IKitchenOrder order, IKitchenOrderCookingItem cookingItem, bool showTagForDishesInTheCombo)
        {
            if (cookingItem == null)
            {
                return null;
            }

            var result = new KitchenItemProductDto
            {
                Id = cookingItem.Id,
                Deleted = cookingItem.Deleted,
                Size = SizeProductMapToDto(cookingItem.Size),
                PrintTime = cookingItem.PrintTime,
                CookingPlace = cookingItem.Kitchen?.Name
            };

            if (showTagForDishesInTheCombo)
            {
                var externalData = externalDataHelper.GetAllItemExternalData(order, cookingItem);
                if (externalData.Any())
                {
                    if (externalData.ContainsKey("ComboTag"))
                    {
                        var comboTag = externalData["ComboTag"];
                        // A tag longer than MaxComboTagLength keeps only its first
                        // MaxComboTagLength characters.
                        result.ComboTag = comboTag.Length > Lightning.Domain.Constants.ComboTextLength.MaxComboTagLength
                            ? string.Join("", comboTag.Take(Lightning.Domain.Constants.ComboTextLength.MaxComboTagLength))
                            : comboTag;
                    }
                }
            }

            if (cookingItem is IKitchenOrderProductItem productItem)
            {
                result.Amount = productItem.Amount;
                // A non-blank kitchen name on the size is passed on to the product mapping.
                if (result.Size != null && !string.IsNullOrWhiteSpace(result.Size.KitchenName))
                {
                    result.Product =
                        ProductMapToDto(productItem.Product, result.Size.KitchenName);
                }
                else
                {
                    result.Product = ProductMapToDto(productItem.Product);
                }

                // The stopwatch is created only when trace logging is on. Otherwise sw stays null
                // and the null-conditional calls skip timing.
                Stopwatch sw = null;
                if (logger.IsTraceEnabled)
                {
                    sw = Stopwatch.StartNew();
                }

                var parentByProduct = GetProductGroup(productItem);
                sw?.Stop();

                logger.Trace(
                    $"[KitchenMapper.KitchenOrderCookingItemMapToDto] NETWORK operationService.TryGetParentByProduct() {sw?.ElapsedMilliseconds}.");
                if (parentByProduct != null)
                {
                    result.ParentFastCode = parentByProduct.FastCode;

                    result.FastCode = productItem?.Product?.FastCode;

                    if (string.IsNullOrWhiteSpace(productItem?.Product?.FastCode))
                    {
                        logger.Info($"productItem.Product.FastCode is Empty");
                    }
                    
                    var backgroundColor = parentByProduct.BackgroundColor;
                    if (!backgroundColor.HasValue)
                    {
                        logger.Error(
                            $"Not found backgroundColor for product = \"{result.Id}\" - \"{result.Product.Name}\"");
                    }

                    // Color.Name gives the known color name, or the ARGB hex string for colors
                    // without a name.
                    result.BackgroundColor = backgroundColor.HasValue
                        ? backgroundColor.GetValueOrDefault().Name
                        : null;
                }
            
                // Modifiers are mapped first. The way-to-get entry, when there is one, is then
                // appended as an extra modifier.
                ModifiersMapToDto(productItem, result);
                var byWayToGet = MapWayToGet(productItem, result);
                if (byWayToGet != null)
                {
                    result.Modifiers.Add(byWayToGet);
                }

                return result;
            }

            if (cookingItem is IKitchenOrderCompoundItem compoundItem)
            {
                logger.Info($"item with id = \"{compoundItem.Id}\" IS IKitchenOrderCompoundItem");
            }
            else
            {
                logger.Info($"item with id = \"{cookingItem.Id}\" IS IKitchenOrderCompoundItem");
            }

            return result;
        }

        /// <summary>
        /// Accepts either a modifier item or a product item and returns null for any other type or
        /// for a missing product.
        /// </summary>
        private IProductGroup GetProductGroup<T>(T product) where T : class
        {
            if (product == null)
            {
                return null;
            }

            IProduct cookingItemProduct = null;
            if (product is IKitchenOrderModifierItem modifierItem)
            {
                cookingItemProduct = modifierItem.Product;
            }
            else if (product is IKitchenOrderProductItem productItem)
            {
                cookingItemProduct = productItem.Product;
            }

            IProductGroup parentByProduct = null;

            if (cookingItemProduct == null)
            {
                return null;
            }

            // A cached entry whose group is null is looked up again and overwritten. Lookups that
            // keep returning null therefore reach operationService on every call.
            if (productDictionary.ContainsKey(cookingItemProduct.Id))
            {
                if (productDictionary[cookingItemProduct.Id].ProductGroup != null)
                {
                    parentByProduct = productDictionary[cookingItemProduct.Id].ProductGroup;
                }
                else
                {
                    parentByProduct = operationService.TryGetParentByProduct(cookingItemProduct);
                    productDictionary[cookingItemProduct.Id].ProductGroup = parentByProduct;
                }
            }
            else
            {
                parentByProduct = operationService.TryGetParentByProduct(cookingItemProduct);
                // TryAdd stores the entry, even one with a null group, and leaves any entry
                // already present under that id unchanged.
                productDictionary.TryAdd(cookingItemProduct.Id, new BraratroProductInfo()
                {
                    Id = cookingItemProduct.Id,
                    ProductGroup = parentByProduct,
                });
            }

            return parentByProduct;
        }

        /// <summary>
        /// Builds standalone DTOs from modifiers flagged as separate. Items with duplicate
        /// modifiers are skipped, and deleted entries are pruned at the end.
        /// </summary>
        private List<KitchenItemProductDto> AddKitchenProductsSeparateMapToDto(
            IList<IKitchenOrderCookingItem> cookingItems)
        {
            var result = new List<KitchenItemProductDto>();
            // The cast means only modifier collections that are List instances are checked. Any
            // other collection type counts as having no separate modifiers.
            var productsList = cookingItems.OfType<IKitchenOrderProductItem>()
                .Where(item => (item.Modifiers as List<IKitchenOrderModifierItem>)?.Any(modif => modif.IsSeparate) ??
                               false)
                .ToList();
            if (productsList == null || !productsList.Any())
            {
                return result;
            }

            foreach (var product in productsList)
            {
                var separateModifiers = product.Modifiers?
                    .Where(modif => modif.IsSeparate)
                    .ToList();

                if (separateModifiers == null || !separateModifiers.Any())
                {
                    continue;
                }

                foreach (var modif in separateModifiers)
                {
                    if (GetComboInfoBySauce(product) == 0 && !modif.Deleted) // нзачит соус не принадлежит комбо
                    {
                        continue;
                    }

                    Stopwatch sw = null;

                    if (logger.IsTraceEnabled)
                    {
                        sw = Stopwatch.StartNew();
                    }

                    // Skips a modifier that matches an entry already added to the result, which
                    // avoids duplicate standalone rows.
                    var containsRecent = CompareWithRecentParsedSeparated(result, modif, product);
                    sw?.Stop();

                    logger.Trace(
                        $"[KitchenMapper.AddKitchenProductsSeparateMapToDto] CompareWithRecentParsedSeparated() {sw?.Elapsed.TotalMilliseconds}");

                    if (containsRecent)
                    {
                        continue;
                    }

                    // Restart reuses the same stopwatch when trace is on and is skipped when sw is
                    // null.
                    sw?.Restart();
                    var productDto = SeparatedProductMapToDto(modif, product, cookingItems);
                    sw?.Stop();

                    logger.Trace(
                        $"[KitchenMapper.AddKitchenProductsSeparateMapToDto] SeparatedProductMapToDto() {sw?.Elapsed.TotalMilliseconds}");

                    if (productDto != null)
                    {
                        result.Add(productDto);
                    }
                }
            }

            Stopwatch sw2 = null;

            if (logger.IsTraceEnabled)
            {
                sw2 = Stopwatch.StartNew();
            }

            // Deleted entries take part in the duplicate comparisons above and are removed only
            // after every modifier has been processed.
            RemoveDeleted(result);
            sw2?.Stop();

            logger.Trace(
                $"[KitchenMapper.AddKitchenProductsSeparateMapToDto] RemoveDeleted() {sw2?.Elapsed.TotalMilliseconds}");

            return result;
        }
    }
}
