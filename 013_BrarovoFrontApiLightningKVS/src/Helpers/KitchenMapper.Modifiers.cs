/*
 * Turns the modifiers of kitchen order lines into kitchen display DTOs. Modifiers marked as
 * separate become product items of their own through SeparatedProductMapToDto, which folds in
 * matching product lines. The other modifiers are collected by GetModifiersForFillProduct, merged
 * per product id, and then reduced by UpdateModifiers to plus or minus deltas on the parent
 * product. Modifier groups are fetched through operationService and cached in productDictionary by
 * product id, so later lines for the same product skip the fetch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.LightningKVS.Helpers.Models;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using ILog = Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    public partial class KitchenMapper : IKitchenMapper, IDisposable
    {
        /// <summary>
        /// Drops each deleted item whose product number and size menu index match a live item in
        /// the same list. Deleted items with no live counterpart are kept. The list is rebuilt in
        /// place, so the caller's reference sees the result.
        /// </summary>
        private void RemoveDeleted(List<KitchenItemProductDto> kitchenItems)
        {
            // The removals go to a copy because removing from kitchenItems while the foreach walks
            // it would throw.
            var kitchenItemsToRemove = kitchenItems.ToList(); 
            foreach (var item in kitchenItems)
            {
                if (!item.Deleted)
                {
                    var parsedModifers = kitchenItems.Where(itemToCompare =>
                            itemToCompare.Product?.Number == item.Product?.Number
                            && itemToCompare.Size?.MenuIndex == item.Size?.MenuIndex &&
                            itemToCompare.Deleted)
                        .ToList();
                    if (parsedModifers != null && parsedModifers.Any())
                    {
                        foreach (var parsedModifer in parsedModifers)
                        {
                            kitchenItemsToRemove.Remove(parsedModifer);
                        }
                    }
                }
            }

            kitchenItems.Clear();
            kitchenItems.AddRange(kitchenItemsToRemove);
        }
        
        /// <summary>
        /// Returns true when the modifier has been absorbed into an earlier item with the same
        /// product number and size menu index. If the product is live, the modifier's amount is
        /// added to that item. For example, an item amount of 2 plus a modifier amount of 1 gives
        /// 3.
        /// </summary>
        private bool CompareWithRecentParsedSeparated(List<KitchenItemProductDto> kitchenItems, IKitchenOrderModifierItem modifier, IKitchenOrderProductItem product)
        {
            var item = kitchenItems.FirstOrDefault(itemToCompare =>
                itemToCompare.Product?.Number == modifier.Product?.Number && itemToCompare.Size?.MenuIndex == modifier.Size?.MenuIndex);
            // Because && binds tighter than ||, this fails when nothing matches, and also when the
            // product is deleted but the matched item is live. A deleted modifier is never merged
            // into a live line.
            if (item == null || item.Deleted != product.Deleted &&  product.Deleted)
            {
                return false;
            }
   
            // Here both the product and the matched item are deleted, so the modifier counts as
            // handled and no amount changes.
            if(product.Deleted)
            {
                return true;
            }
            
            item.Amount += modifier.Amount;
            return true;
        }
        
        /// <summary>
        /// Builds a standalone item from a separate modifier. Live product lines with the same
        /// product number and size are folded into it, and each folded line is removed from the
        /// caller's cookingItems so it is not mapped again.
        /// </summary>
        private KitchenItemProductDto SeparatedProductMapToDto(IKitchenOrderModifierItem modifier,IKitchenOrderProductItem product, IList<IKitchenOrderCookingItem> cookingItems)
        {
            var parsedModifiers = cookingItems.OfType<IKitchenOrderProductItem>().Where(productLikeModifier =>
                productLikeModifier.Product?.Number == modifier.Product?.Number &&
                productLikeModifier.Size?.MenuIndex == modifier.Size?.MenuIndex)?.ToList();
            
            var prodcutDto = new KitchenItemProductDto
            {
                Amount = modifier.Amount,
                Deleted = modifier.Deleted,
                FastCode = modifier.Product?.FastCode,
                Id = modifier.Id,
                Product = ProductMapToDto(modifier.Product, null),
                Modifiers = new List<ModifierDto>(),
                PrintTime = DateTime.MinValue
            };
            // The stopwatch exists only when trace logging is on, so the null-conditional calls
            // below skip timing otherwise.
            Stopwatch stopwatch = null;
            if (logger.IsTraceEnabled)
            {
                stopwatch = Stopwatch.StartNew();
            }
            var productsParent = GetProductGroup(modifier);
            stopwatch?.Stop();
            logger.Trace($"[KitchenMapper.SeparatedProductMapToDto] NETWORK operationService.TryGetParentByProducts() {stopwatch?.ElapsedMilliseconds}.");

            // The parent group supplies the fast code and colour. If no group is found, these stay
            // unset and the item is still returned.
            if (productsParent != null)
            {
                prodcutDto.ParentFastCode = productsParent.FastCode;
                if (productsParent.BackgroundColor == null)
                {
                    logger.Error($"Not found backgroundColor for product = \"{prodcutDto.Id}\" - \"{prodcutDto.Product.Name}\"");
                }
                prodcutDto.BackgroundColor = productsParent.BackgroundColor?.Name;
            }
            else
            {
                logger.Info("parent was null");
            }
            // With no matching product lines, the item keeps the modifier's amount and a PrintTime
            // of DateTime.MinValue.
            if (parsedModifiers == null || !parsedModifiers.Any()) return prodcutDto;
            foreach (var cookingItem in parsedModifiers)
            {
                // A line is folded in only when both it and the modifier are live. For example,
                // modifier amount 1 plus lines of 2 and 1 gives 4.
                if (!cookingItem.Deleted && !modifier.Deleted)
                {
                    prodcutDto.Amount += cookingItem.Amount;
                    cookingItems.Remove(cookingItem);
                }
            }
            // The print time is taken from every matching line, deleted ones included, so the
            // latest print among them wins over MinValue.
            var maxDateTime = parsedModifiers.Max(productLikeModifier => productLikeModifier.PrintTime);
            if (prodcutDto.PrintTime < maxDateTime)
            {
                prodcutDto.PrintTime = maxDateTime;
            }
            
            return prodcutDto;
        }
        
        /// <summary>
        /// A null size maps to null rather than to an empty DTO.
        /// </summary>
        private ProductSizeDto SizeProductMapToDto(IProductSize size)
        {
            if (size == null)
            {
                return null;
            }

            return new ProductSizeDto
            {
                Name = size.Name,
                MenuIndex = size.MenuIndex,
                KitchenName = size.KitchenName
            };
        }
        
        /// <summary>
        /// Appends the product's changed modifiers to productDto.Modifiers. That list is created
        /// first if it is missing; entries already in it are kept.
        /// </summary>
        public void ModifiersMapToDto(IKitchenOrderProductItem product, KitchenItemProductDto productDto)
        {
            if (productDto.Modifiers == null)
            {
                productDto.Modifiers = new List<ModifierDto>();
            }

            var modifiers = GetModifiersForFillProduct(product);
            UpdateModifiers(modifiers, productDto, product.Amount, product.Deleted);
        }
        
        /// <summary>
        /// Keeps only modifiers whose total amount differs from the default by at least 1. Each
        /// kept modifier's amount is rewritten as the difference per single product. For example,
        /// with productAmount 2, default 2 and amount 0, the result is Minus with amount (2 - 0) /
        /// 2 = 1. A productAmount of 0 makes the decimal division throw.
        /// </summary>
        public void UpdateModifiers(List<ModifierDto> modifiers, KitchenItemProductDto productDto, decimal productAmount, bool productDeleted)
        {
            foreach (var modifier in modifiers)
            {
                //Если меньше то удалили
                var isRemovedModifier = modifier.Amount < modifier.DefaultAmount && modifier.DefaultAmount - modifier.Amount >= 1;
                //Если больше то добавили еще на одну единицу
                var isAddedModifier = modifier.Amount > modifier.DefaultAmount && modifier.Amount - modifier.DefaultAmount >= 1;
                // Modifiers that differ by less than one unit are not added at all, so unchanged
                // defaults never reach the display.
                if (isRemovedModifier || isAddedModifier)
                {
                    if (isRemovedModifier)
                    {
                        modifier.TypeModifier = ModifierType.Minus;
                        modifier.Amount = (modifier.DefaultAmount - modifier.Amount) / productAmount;
                    }
                    else if (isAddedModifier)
                    {
                        modifier.TypeModifier = ModifierType.Plus;
                        modifier.Amount = (modifier.Amount - modifier.DefaultAmount) / productAmount;
                    }
                    productDto.Modifiers.Add(modifier);
                }
            }
        }
        
        /// <summary>
        /// Works in three passes. First, non-separate modifiers are mapped against the product's
        /// modifier groups. Second, zero-amount default modifiers are added. Third, entries that
        /// share a product id are collapsed into one. A missing product or product reference yields
        /// an empty list.
        /// </summary>
        private List<ModifierDto> GetModifiersForFillProduct(IKitchenOrderProductItem product)
        {
            if (product?.Product == null)
            {
                return new List<ModifierDto>();
            }
            Stopwatch stopwatch = null;
            if (logger.IsTraceEnabled)
            {
                stopwatch = Stopwatch.StartNew();
            }
            var groupsModifiers = GetAviableModifiersGroups(product);
            var nonSeparatedProductModifiers = product.Modifiers?.Where(modifier => !modifier.IsSeparate)?.ToList();
            stopwatch?.Stop();
            logger.Trace($"[KitchenMapper.GetModifiersForFillProduct] NETWORK product.Product?.GetGroupModifiers() + product.Modifiers?.Where(modifier => !modifier.IsSeparate)?.ToList() {stopwatch?.ElapsedMilliseconds}.");

            var modifiers = new List<ModifierDto>();
            
            if (nonSeparatedProductModifiers != null)
            {
                foreach (var modifier in nonSeparatedProductModifiers)
                {
                    // Articles flagged by CheckIsNotToShown are skipped before mapping, so they
                    // never reach the merge step.
                    if(CheckIsNotToShown(modifier.Product?.Number))
                    {
                        logger.Info($"Skip modifier with article = \"{modifier.Product?.Number}\" - \"{modifier.Product?.Name}\"");
                        continue;
                    }  
                    logger.Info($"[KitchenMapper.GetModifiersForFillProduct] found not zero modifier \"{modifier.Product?.Id}\" for product \"{product.Id}\": \"{modifier.Product?.Number}\" - \"{modifier.Product?.Name}\" amount = {modifier.Amount} deleted = \"{modifier.Deleted}\"");
                    var modifierDto = ModifierMapToDto(modifier, groupsModifiers, product.Amount);
                    if (modifierDto != null)
                    {
                        modifiers.Add(modifierDto);
                    }
                    else
                    {
                        logger.Error("Not found modifier " + modifier.Product?.Name + " into group for product " + product.Product.Name);
                    }
                }
            }
            
            foreach (var zeroModifier in product.ZeroAmountModifiersData)
            {
                if(CheckIsNotToShown(zeroModifier.Product?.Number))
                {
                    logger.Info($"Skip modifier with article = \"{zeroModifier.Product?.Number}\" - \"{zeroModifier.Product?.Name}\"");
                    continue;
                }
                var modifier = ZeroModifierMapToDto(zeroModifier, groupsModifiers);
                if (modifier == null)
                {
                    logger.Error("Not found modifier " + zeroModifier.Product?.Name + " into group for product " + product.Product.Name);
                    continue;
                }
                // A zero-amount default is marked deleted when a live modifier for the same
                // product was already mapped, or when the product itself is deleted. This keeps
                // the merge from summing the default twice.
                var alike = modifiers.FirstOrDefault(mod => mod.Product?.Id == modifier.Product?.Id && !mod.Deleted);
                modifier.Deleted = alike != null || product.Deleted;
                logger.Info($"[KitchenMapper.GetModifiersForFillProduct] found zero modifier \"{zeroModifier.Product?.Id}\" for product \"{product.Id}\": \"{zeroModifier.Product?.Number}\" - \"{zeroModifier.Product?.Name}\" any modifier like modifier not deleted found or product deleted \"{modifier.Deleted}\"");
                // The default is scaled to the whole line. For example, a default of 1 on a line
                // of 3 products becomes 3, matching the totals that UpdateModifiers later divides
                // back.
                modifier.DefaultAmount *= product.Amount;
                modifiers.Add(modifier);
            }

            // The loop walks a snapshot because the list is changed inside it. Entries that were
            // already merged come up again, but then they are alone under their product id and
            // match neither branch.
            foreach (var modifier in modifiers.ToList())
            {
                var similarList = modifiers.Where(mod => mod.Product.Id == modifier.Product.Id)?.ToList();
                var similar = similarList?.Where(mod => !mod.Deleted)?.ToList();
                var deletedSimilar = similarList?.LastOrDefault(mod => mod.Deleted);
                // Several entries with at least one live entry collapse into the first live one.
                // Its Amount and DefaultAmount become the sums over the live entries only. For
                // example, live amounts 1 and 2 with defaults 1 and 0 give amount 3 and default 1.
                if (similarList?.Count > 1 && similar != null && similar.Any())
                {
                    foreach (var modifierSimilar in similarList)
                    {
                        modifiers.Remove(modifierSimilar);
                    }
                
                    var finalModifier = similar.FirstOrDefault();
                    if (finalModifier != null)
                    {
                        finalModifier.Amount = similar.Sum(mod => mod.Amount);
                        finalModifier.DefaultAmount = similar.Sum(mod => mod.DefaultAmount);
                        modifiers.Add(finalModifier);
                    }
                }
                else if (similar == null || !similar.Any())
                {
                    if (deletedSimilar != null)
                    {
                        foreach (var modifierSimilar in similarList)
                        {
                            modifiers.Remove(modifierSimilar);
                        }

                        deletedSimilar.Deleted = product.Deleted;
                        deletedSimilar.Amount = product.Deleted ? modifier.Amount : 0.0m;
                        modifiers.Add(deletedSimilar);
                    }
                }
            }
            return modifiers;
        }
        
        /// <summary>
        /// Returns cached modifier groups for the product id when the cache holds a non-empty list.
        /// An empty or missing list is treated as uncached, so the service is queried and the
        /// result stored.
        /// </summary>
        private IReadOnlyList<IGroupModifier> GetAviableModifiersGroups(IKitchenOrderProductItem product)
        {
            IReadOnlyList<IGroupModifier> groupsModifiers = null;
            if (productDictionary.ContainsKey(product.Product.Id))
            {
                if (productDictionary[product.Product.Id].GroupModifiers != null &&
                    productDictionary[product.Product.Id].GroupModifiers.Any())
                {
                    groupsModifiers = productDictionary[product.Product.Id].GroupModifiers;
                }
                else
                {
                    groupsModifiers = operationService.GetGroupModifiers(product.Product);
                    productDictionary[product.Product.Id].GroupModifiers = groupsModifiers;
                }
            }
            else
            {
                groupsModifiers = operationService.GetGroupModifiers(product.Product);
                // A new cache entry records the order line's Id, not the product's Id, while the
                // dictionary key is the product id. If TryAdd finds the key already present, the
                // stored entry is left alone, but the freshly fetched groups are still returned.
                productDictionary.TryAdd(product.Product.Id, 
                    new BraratroProductInfo
                    {
                        GroupModifiers = groupsModifiers,
                        Id = product.Id
                    });
            }
            return groupsModifiers;
        }
    }
}
