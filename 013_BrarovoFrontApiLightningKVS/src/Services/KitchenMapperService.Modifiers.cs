/*
 * Builds kitchen-display DTOs for an order item's modifiers, for modifiers printed as separate
 * products, and for a package-tray entry derived from the item comment. SeparatedProductMapToDto
 * turns a separate modifier into a product DTO. It folds matching separate product items into that
 * DTO and removes them from the caller's cooking list. ModifiersMapToDto gathers, deduplicates and
 * filters modifiers through GetModifiersForFillProduct and UpdateModifiers, which keep only
 * whole-unit differences from the default amount. Modifier groups are cached per product id in
 * productDictionary and fetched through operationService on a miss or when the cached list is
 * empty.
 */
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.Models;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    /// <summary>
    /// Сервис маппинга заказа кухни к DTO.
    /// </summary>
    public partial class KitchenMapperService : IKitchenMapperService, IDisposable
    {
        /// <summary>
        /// Builds the product DTO from the modifier itself; the amount cast to int drops any
        /// fraction, and PrintTime starts at DateTime.MinValue so the latest merged print time
        /// replaces it.
        /// </summary>
        private KitchenItemProductDto SeparatedProductMapToDto(IKitchenOrderModifierItem modifier, IKitchenOrderProductItem product, IList<IKitchenOrderCookingItem> cookingItems)
        {
            var productDto = new KitchenItemProductDto
            {
                Amount = (int)modifier.Amount,
                Deleted = modifier.Deleted,
                FastCode = modifier.Product?.FastCode,
                Id = modifier.Id,
                Product = ProductMapToDto(modifier.Product),
                Modifiers = new List<ModifierDto>(),
                PrintTime = DateTime.MinValue
            };

            // Matches separate items under the same parent entry with the same product and an
            // empty modifier list; an item whose Modifiers is null fails the comparison, because
            // null is not equal to 0.
            var productLikeModifiers = cookingItems.OfType<IKitchenOrderProductItem>().Where(kitProduct =>
                    kitProduct.ParentEntryId == product.EntryId
                    && kitProduct.Product.Id == modifier.Product.Id
                    && kitProduct.Modifiers?.Count == 0
                    && kitProduct.IsSeparate)?.ToList();

            Stopwatch sw = null;

            // The stopwatch exists only with trace logging on; otherwise sw stays null and the
            // elapsed time interpolates as empty text.
            if (logger.IsTraceEnabled)
                sw = Stopwatch.StartNew();

            var parent = GetProductGroup(modifier);

            sw?.Stop();

            logger.Trace($"[KitchenMapper.SeparatedProductMapToDto] NETWORK operationService.TryGetParentByProducts() {sw?.ElapsedMilliseconds}.");

            // The group result supplies the parent fast code and background colour; without it
            // those DTO fields stay unset.
            if (parent != null)
            {
                productDto.ParentFastCode = parent.FastCode;

                if (parent.BackgroundColor == null)
                    logger.Trace($"Not found backgroundColor for product = \"{productDto.Id}\" - \"{productDto.Product.Name}\"");

                productDto.BackgroundColor = parent.BackgroundColor?.Name;
            }
            else
                logger.Trace("parent was null");

            if (productLikeModifiers == null || !productLikeModifiers.Any())
                return productDto;

            // Non-deleted matches add their amount, e.g. modifier 1 plus items of 2 and 1 gives 4,
            // and are removed from cookingItems so the caller does not map them again; deleted
            // ones stay in the list.
            foreach (var productLikeModifier in productLikeModifiers)
            {
                if (productLikeModifier.Deleted
                    || modifier.Deleted)
                    continue;

                productDto.Amount = productDto.Amount + (int)productLikeModifier.Amount;

                cookingItems.Remove(productLikeModifier);
            }

            // The maximum print time covers every match, including deleted ones skipped above.
            var maxPrintTime = productLikeModifiers.Max(productLikeModifier => productLikeModifier.PrintTime);
            if (productDto.PrintTime < maxPrintTime)
                productDto.PrintTime = maxPrintTime;

            return productDto;
        }

        private ProductSizeDto SizeProductMapToDto(IProductSize size)
        {
            if (size == null)
                return null;

            return new ProductSizeDto
            {
                Name = size.Name,
                MenuIndex = size.MenuIndex,
                KitchenName = size.KitchenName
            };
        }

        public void ModifiersMapToDto(IKitchenOrderProductItem product, KitchenItemProductDto productDto)
        {
            // Guarantees a list for UpdateModifiers to append to.
            if (productDto.Modifiers == null)
                productDto.Modifiers = new List<ModifierDto>();

            var modifiers = GetModifiersForFillProduct(product);

            UpdateModifiers(modifiers, productDto, (int)product.Amount, product.Deleted);
        }

        public void UpdateModifiers(List<ModifierDto> modifiers, KitchenItemProductDto productDto, int productAmount, bool productDeleted)
        { 
            // An amount equal to the default, or off by less than one, is dropped; e.g. default 2
            // and amount 1.5 is ignored.
            foreach (var modifier in modifiers)
            {
                var hasLessAmount = modifier.Amount < modifier.DefaultAmount &&
                                    !(modifier.DefaultAmount - modifier.Amount < 1);
                var hasMoreAmount = modifier.Amount > modifier.DefaultAmount &&
                                    !(modifier.Amount - modifier.DefaultAmount < 1);

                if (hasLessAmount || hasMoreAmount)
                {
                    if (hasLessAmount)
                    {
                        modifier.TypeModifier = ModifierType.Less;
                        // Stores the shortfall per product unit: default 6, amount 2, product
                        // amount 2 gives Less 2.
                        modifier.Amount = (modifier.DefaultAmount - modifier.Amount) / productAmount;
                    }
                    else if (hasMoreAmount)
                    {
                        modifier.TypeModifier = ModifierType.More;
                        // Stores the excess per product unit: amount 5, default 1, product amount
                        // 2 gives More 2 under the types' division.
                        modifier.Amount = (modifier.Amount - modifier.DefaultAmount) / productAmount;
                    }

                    productDto.Modifiers.Add(modifier);
                }
            }
        }

        private List<ModifierDto> GetModifiersForFillProduct(IKitchenOrderProductItem product)
        {
            // A missing product or catalogue product yields no modifiers.
            if (product == null || product.Product == null)
                return new List<ModifierDto>();

            Stopwatch sw = null;

            if (logger.IsTraceEnabled)
                sw = Stopwatch.StartNew();

            var modifiersGroups = GetAviableModifiersGroups(product);

            // Separate modifiers are left out here because they are mapped as products of their
            // own.
            var productModifiers = product.Modifiers?.Where(modifier => !modifier.IsSeparate)?.ToList();

            sw?.Stop();

            logger.Trace($"[KitchenMapper.GetModifiersForFillProduct] NETWORK product.Product?.GetGroupModifiers() + product.Modifiers?.Where(modifier => !modifier.IsSeparate)?.ToList() {sw?.ElapsedMilliseconds}.");

            var resultModifiers = new List<ModifierDto>();

            if (productModifiers != null)
            {
                foreach (var modifier in productModifiers)
                {
                    // Modifiers whose article number is flagged by CheckIsNotToShown are skipped
                    // and only logged.
                    if (CheckIsNotToShown(modifier.Product?.Number))
                    {
                        logger.Trace("Skip modifier with article = \"" + modifier.Product?.Number + "\" - \"" + modifier.Product?.Name + "\"");

                        continue;
                    }

                    logger.Info($"[KitchenMapper.GetModifiersForFillProduct] found not zero modifier \"{modifier.Product?.Id}\" for product \"{product.Id}\": \"{modifier.Product?.Number}\" - \"{modifier.Product?.Name}\" amount = {modifier.Amount} deleted = \"{modifier.Deleted}\"");

                    var mapperModifier = ModifierMapToDto(modifier, modifiersGroups, (int)product.Amount);

                    // A modifier that could not be matched to a group is logged as an error and
                    // dropped.
                    if (mapperModifier != null)
                        resultModifiers.Add(mapperModifier);
                    else logger.Error("Not found modifier " + modifier.Product?.Name + " into group for product " + product.Product.Name);
                }
            }

            // Zero-amount modifiers describe default ingredients; one is marked deleted when a
            // non-deleted modifier with the same product is already present or the whole product
            // is deleted.
            foreach (var modifier in product.ZeroAmountModifiersData)
            {
                if (CheckIsNotToShown(modifier.Product?.Number))
                {
                    logger.Trace("Skip modifier with article = \"" + modifier.Product?.Number + "\" - \"" + modifier.Product?.Name + "\"");

                    continue;
                }

                var zeroModifier = ZeroModifierMapToDto(modifier, modifiersGroups);

                if (zeroModifier == null)
                {
                    logger.Error("Not found modifier " + modifier.Product?.Name + " into group for product " + product.Product.Name);
                    continue;
                }

                var existModifier = resultModifiers.FirstOrDefault(mod =>
                    mod.Product?.Id == zeroModifier.Product?.Id && !mod.Deleted);

                zeroModifier.Deleted = existModifier != null || product.Deleted;

                logger.Info($"[KitchenMapper.GetModifiersForFillProduct] found zero modifier \"{modifier.Product?.Id}\" for product \"{product.Id}\": \"{modifier.Product?.Number}\" - \"{modifier.Product?.Name}\" any modifier like modifier not deleted found or product deleted \"{zeroModifier.Deleted}\"");

                // Scales the per-unit default to the item quantity, e.g. default 1 with product
                // amount 3 becomes 3, matching the totals compared in UpdateModifiers.
                zeroModifier.DefaultAmount *= (int)product.Amount;
                resultModifiers.Add(zeroModifier);
            }

            // Iterates over a snapshot because entries are removed and re-added; each snapshot
            // entry re-examines every entry sharing its product id.
            foreach (var modifier in resultModifiers.ToList())
            {
                var modifiers = resultModifiers.Where(mod => mod.Product.Id == modifier.Product.Id)?.ToList();

                if (modifiers != null)
                {
                    var otherModifiers = modifiers.Where(mod => !mod.Deleted)?.ToList();

                    var deletedModifier = modifiers.LastOrDefault(mod => mod.Deleted);

                    // With several entries and at least one active, all are replaced by the first
                    // active one carrying the summed amounts; e.g. active amounts 1 and 2 become
                    // one entry of 3.
                    if (modifiers?.Count > 1 && otherModifiers != null && otherModifiers.Any())
                    {
                        foreach (var mod in modifiers)
                        {
                            resultModifiers.Remove(mod);
                        }

                        var result = otherModifiers.FirstOrDefault();

                        if (result != null)
                        {
                            result.Amount = otherModifiers.Sum(mod => mod.Amount);
                            result.DefaultAmount = otherModifiers.Sum(mod => mod.DefaultAmount);

                            resultModifiers.Add(result);
                        }
                    }
                    else if ((otherModifiers == null || !otherModifiers.Any())
                        && deletedModifier != null)
                    {
                        foreach (var mod in modifiers)
                        {
                            resultModifiers.Remove(mod);
                        }

                        deletedModifier.Deleted = product.Deleted;
                        deletedModifier.Amount = product.Deleted ? modifier.Amount : 0;

                        resultModifiers.Add(deletedModifier);
                    }
                }
            }

            return resultModifiers;
        }
        /// <summary>
        /// Returns cached modifier groups for the catalogue product; a cached entry with null or
        /// empty groups is refetched, so products without groups call the service each time.
        /// </summary>
        private IReadOnlyList<IGroupModifier> GetAviableModifiersGroups(IKitchenOrderProductItem product)
        {
            IReadOnlyList<IGroupModifier> productModifiersGroups = null;

            if (productDictionary.ContainsKey(product.Product.Id))
            {
                if(productDictionary[product.Product.Id]?.GroupModifiers?.Any() == true)
                {
                    productModifiersGroups = productDictionary[product.Product.Id].GroupModifiers;
                }
                else
                {
                    productModifiersGroups = operationService.GetGroupModifiers(product.Product);
                    productDictionary[product.Product.Id].GroupModifiers = productModifiersGroups;
                }
            }
            else
            {
                productModifiersGroups = operationService.GetGroupModifiers(product.Product);
                
                // If another entry was added for the key in between, TryAdd keeps it and the
                // fetched groups are still returned.
                productDictionary.TryAdd(product.Product.Id, new BraratroProductInfo
                {
                    GroupModifiers = productModifiersGroups,
                    Id = product.Id
                });
            }
            return productModifiersGroups;
        }
        /// <summary>
        /// Returns null unless a way-to-get key is configured and the item comment carries a value
        /// for it.
        /// </summary>
        private ModifierDto MapWayToGet(IKitchenOrderCookingItem product, KitchenItemProductDto productDto)
        {
            if (string.IsNullOrWhiteSpace(settingsPlugin?.PackageTraySettings?.WayToGet)) 
                return null;

            // Splits the comment on ';', takes the first segment containing the key and returns
            // the text after '=', e.g. "a=1;way=pickup" with key "way" gives "pickup".
            var wayToGet = product.Comment?.Comment.Split(';')?.FirstOrDefault(comment => comment.Contains(settingsPlugin.PackageTraySettings.WayToGet))?.Split('=')?.ElementAtOrDefault(1);

            if (string.IsNullOrWhiteSpace(wayToGet)) 
                return null;

            int? maxNumber = null;

            int? maxCombinedNumber = null;

            if (productDto.Modifiers != null && productDto.Modifiers.Count > 0)
            {
                var modifiers = productDto.Modifiers.Where(modif => !string.IsNullOrWhiteSpace(modif.FastCode))?.Select(modif => modif.FastCode)?.ToList();

                if (modifiers != null && modifiers.Any())
                {
                    // Non-numeric fast codes count as 0; codes "3", "7" and "x" give 7, and the
                    // tray uses 8.
                    maxNumber = modifiers?.Max(code => int.TryParse(code, out var number) ? number : 0);
                }

                if (maxNumber.HasValue)
                    maxNumber = maxNumber + 1;

                // Probes product numbers "0", "1", and so on until one is unused by any modifier;
                // with "0" and "1" taken the tray number becomes "2".
                while (true)
                {
                    var toEqualsNumber = !maxCombinedNumber.HasValue ? "0" : maxCombinedNumber.ToString();

                    var existingCodes = productDto.Modifiers
                        .Where(modif => string.Equals(modif.Product.Number, toEqualsNumber))?.Select(modif => modif.Product.Number)?.ToList();

                    if (existingCodes == null || !existingCodes.Any())
                    {
                        break;
                    }

                    maxCombinedNumber = existingCodes?.Max(code => int.TryParse(code, out var number) ? number : 0);

                    if (maxCombinedNumber.HasValue)
                        maxCombinedNumber = maxCombinedNumber + 1;
                }
            }

            // The tray name is the configured value whose name matches the comment value, ignoring
            // case, or null when none matches; with no modifiers both codes are "0".
            return new ModifierDto
            {
                Deleted = product.Deleted,
                FastCode = maxNumber.HasValue ? maxNumber.ToString() : "0",
                TypeModifier = ModifierType.PackageTray,
                Product = new ProductDto
                {
                    Name = settingsPlugin?.PackageTraySettings?.PackageTraySettingValues
                        ?.FirstOrDefault(value => string.Equals(value.Name, wayToGet, StringComparison.CurrentCultureIgnoreCase))?.Value,
                    Number = maxCombinedNumber.HasValue ? maxCombinedNumber.ToString() : "0",
                }
            };
        }
    }
}
