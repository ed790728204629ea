/*
 * Matches incoming kitchen order items against cached current positions and decides whether an
 * order is unchanged. GetCurrentPositionInfo narrows the cache by id, falls back to number, size
 * and tags, then prefers equal modifiers. IsEqualsProductsWithCashedRecent runs it for every order
 * item and also compares amounts. IsPackageTray checks a modifier's product name against
 * configured package tray settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public partial class KitchenMapperService : IKitchenMapperService, IDisposable
    {
        /// <summary>
        /// Returns null when the cache is null or empty or nothing matches. An id match wins over
        /// any attribute match, because the fallback runs only when no position shares the item's
        /// id.
        /// </summary>
        public CurrentPositionInfo GetCurrentPositionInfo(KitchenItemProductDto item, IList<CurrentPositionInfo> currentItems)
        {
            #region requirement by id and modifiers equals

            if (currentItems == null || !currentItems.Any())
                return null;

            var sameItems = currentItems.Where(current => current.Id == item.Id)?.ToList();

            if (sameItems == null || !sameItems.Any())
            {
                // Positions flagged to skip are left out at first and are admitted only when no
                // other position matches number, size and tags.
                sameItems = currentItems?.Where(current => current.IsEqualByNumberAndSizeAndTags(item) && !current.IsSkipPositionInfo)?.ToList();

                if (sameItems == null || !sameItems.Any())
                    sameItems = currentItems?.Where(current => current.IsEqualByNumberAndSizeAndTags(item))?.ToList();

                if (sameItems == null || !sameItems.Any())
                    return null;
            }

            CurrentPositionInfo currentItemInfo = null;

            // A single candidate is returned whatever the id or modifier checks find.
            if (sameItems.Count == 1)
            {
                if (sameItems[0].Id == item.Id) currentItemInfo = sameItems[0];

                //Если продуктов по числу не совпало, но совпадают модификаторы по количеству и по коду
                if (currentItemInfo == null && sameItems[0].IsModifiersEquals(item.Modifiers)) currentItemInfo = sameItems[0];

                // берем первый
                if (currentItemInfo == null) currentItemInfo = sameItems[0];
            }
            else
            {
                foreach (var precurrent in sameItems)
                {
                    if (precurrent.IsModifiersEquals(item.Modifiers))
                    {
                        currentItemInfo = precurrent;
                        break;
                    }
                }

                // With several candidates and none with equal modifiers, the first unfinalized one
                // is taken; the result is null if all of them are finalized.
                if (currentItemInfo == null)
                    currentItemInfo = sameItems.FirstOrDefault(current => !current.IsFinalized);
            }

            #endregion

            return currentItemInfo;
        }

        /// <summary>
        /// True only when both lists have the same nonzero length and every order item resolves to
        /// a position with the same count and equal modifiers. The loop stops at the first
        /// mismatch.
        /// </summary>
        public bool IsEqualsProductsWithCashedRecent(KvsOrderDto order, IList<CurrentPositionInfo> currentItems)
        {
            if (order == null || order.Items == null)
                return false;

            if (currentItems == null || !currentItems.Any() || currentItems.Count != order.Items.Count)
                return false;

            bool sameArticles = false;
            foreach (var item in order.Items)
            {
                var currentItemInfo = GetCurrentPositionInfo(item, currentItems);

                if (currentItemInfo != null 
                    && currentItemInfo.Count == item?.Amount 
                    && currentItemInfo.IsModifiersEquals(item?.Modifiers))
                {
                    sameArticles = true;
                    continue;
                }

                sameArticles = false;
                break;
            }

            return sameArticles;
        }

        /// <summary>
        /// True when any configured tray value equals the modifier's product name, ignoring case
        /// under the current culture; false when the settings plugin or its tray settings are
        /// absent.
        /// </summary>
        private bool IsPackageTray(ModifierDto modifier)
        {
            var packageTray = settingsPlugin?.PackageTraySettings;

            return packageTray?.PackageTraySettingValues.Any(setting =>
                                       string.Equals(setting.Value, modifier.Product?.Name, StringComparison.CurrentCultureIgnoreCase)) == true;
        }
    }
}
