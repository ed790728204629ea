/*
 * Maps kitchen order product items into display DTOs and adjusts their print times and arrow flags
 * against remembered positions, removal records and the bill time. KitchenOrderProductItemMapToDto
 * builds each DTO and resolves the product's parent group through GetProductGroup, which caches
 * lookups in productDictionary and falls back to operationService. The like-item finders match
 * DTOs by product number, size, deleted state and modifiers, and the print-time helpers use them
 * to let a re-added item keep the time of an earlier removal. Separate modifiers are mapped into
 * their own DTOs, merged by CompareWithRecentParsedSeparated, then pruned by RemoveDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Models;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using System.Diagnostics;

namespace Brarovo.Front.Api.LightningKVS.Services
{

	public partial class KitchenMapperService : IKitchenMapperService, IDisposable
	{
		/// <summary>
		/// Returns the first other item (excluded by Id) whose product number and combo tag match
		/// ignoring case, with the same size menu index, the same deleted state and equal
		/// modifiers, or null. string.Equals treats two null numbers or tags as equal, so items
		/// without a product or combo tag can match each other.
		/// </summary>
		public KitchenItemProductDto GetProductDtoLikeProductDto(List<KitchenItemProductDto> kitchenItems,
			KitchenItemProductDto kitchenItem)
		{
			return kitchenItems.FirstOrDefault(product => string.Equals(product.Product?.Number, kitchenItem.Product?.Number, StringComparison.CurrentCultureIgnoreCase)
				&& string.Equals(product.ComboTag, kitchenItem.ComboTag, StringComparison.CurrentCultureIgnoreCase)
				&& product.Id != kitchenItem.Id
				&& product.Size?.MenuIndex == kitchenItem.Size?.MenuIndex
				&& ((kitchenItem.Deleted && product.Deleted) ||
				(!kitchenItem.Deleted && !product.Deleted))
				&& kitchenItem.IsModifiersEquals(product.Modifiers));
		}

		/// <summary>
		/// The same match as GetProductDtoLikeProductDto without the combo tag, so items from
		/// different combos can pair up; UpdateIfRemovedProductExists uses it as a fallback.
		/// </summary>
		public KitchenItemProductDto GetProductLikeProductForSauce(List<KitchenItemProductDto> kitchenItems,
			KitchenItemProductDto kitchenItem) => kitchenItems.FirstOrDefault(product =>
				string.Equals(product.Product?.Number, kitchenItem.Product?.Number, StringComparison.CurrentCultureIgnoreCase)
				&& product.Id != kitchenItem.Id
				&& product.Size?.MenuIndex == kitchenItem.Size?.MenuIndex
				&& ((kitchenItem.Deleted && product.Deleted) ||
				(!kitchenItem.Deleted && !product.Deleted))
				&& kitchenItem.IsModifiersEquals(product.Modifiers));

		/// <summary>
		/// Lets a live item inherit the removal time of a deleted product of the order with the
		/// same number and size. The product numbers are compared with != here, so unlike the
		/// finders above the match is case-sensitive.
		/// </summary>
		private void UpdatePrintTimeProductIfDeleteLikeProductExist(IKitchenOrder order, IList<DeletedItemInfo> deletedItemInfos, KitchenItemProductDto kitchenItem, bool showTagForDishesInTheCombo)
		{
			if (kitchenItem == null)
			{
				return;
			}

			if (deletedItemInfos?.Any() != true)
			{
				return;
			}

			// MinValue marks that no matching removal has been taken yet.
			DateTime deletedTime = DateTime.MinValue;
			bool isModifiersEquals = false;

			foreach (var deletedInfo in deletedItemInfos)
			{
				var deletedProduct = order.Items.OfType<IKitchenOrderProductItem>()
					.FirstOrDefault(product => product.Id == deletedInfo.Id);

				// Only records later than the latest time taken so far are looked at, so
				// isModifiersEquals reflects the removal that set deletedTime. With matching
				// removals read as 10:00 then 10:05, both are taken and 10:05 decides; read as
				// 10:05 then 10:00, the 10:00 record is skipped.
				if (deletedProduct != null &&
				    deletedTime < deletedInfo.RemoveTime)
				{
					if (deletedProduct.Product?.Number != kitchenItem.Product?.Number)
					{
						continue;
					}

					if (deletedProduct.Size?.MenuIndex != kitchenItem.Size?.MenuIndex)
					{
						continue;
					}

					if (deletedTime < deletedInfo.RemoveTime)
					{
						deletedTime = deletedInfo.RemoveTime;
					}

					// The deleted item is mapped in full only to get its modifiers in DTO form for
					// the comparison; this also runs the group lookup in GetProductGroup.
					var parsedDeleted = KitchenOrderProductItemMapToDto(order, deletedProduct, showTagForDishesInTheCombo);
					isModifiersEquals = kitchenItem.IsModifiersEquals(parsedDeleted.Modifiers);
				}
				
			}

			// Compares the full date and time, so removals after midnight are ordered correctly.
			// The print time moves forward only when a
			// matching removal happened later and the last matched removal had equal modifiers.
			if ((deletedTime != DateTime.MinValue &&
				kitchenItem.PrintTime < deletedTime)
				&& isModifiersEquals)
			{
				kitchenItem.PrintTime = deletedTime;
			}
		}

		/// <summary>
		/// Pairs a live item with a deleted DTO in the same list whose like-item is this item,
		/// first combo-aware and then ignoring the combo tag. The deleted DTO is removed from
		/// kitchenItems whether or not the print time changes, so the caller's list is changed.
		/// </summary>
		private void UpdateIfRemovedProductExists(KitchenItemProductDto kitchenItem, IList<KitchenItemProductDto> kitchenItems,
			IList<DeletedItemInfo> deletedItemInfos)
		{
			if (kitchenItem.Deleted)
			{
				return;
			}

			// The finder returns only the first match, so this item is found only when it is the
			// first like-item of that deleted DTO; a copy of the list is passed because the finder
			// takes a List.
			var productRecentParsedByDeleted =
					kitchenItems.FirstOrDefault(prodDto => prodDto.Deleted && GetProductDtoLikeProductDto(kitchenItems.ToList(), prodDto) == kitchenItem);

			if (productRecentParsedByDeleted == null)
			{
				productRecentParsedByDeleted = kitchenItems.FirstOrDefault(prodDto => prodDto.Deleted && GetProductLikeProductForSauce(kitchenItems.ToList(), prodDto) == kitchenItem);
				if (productRecentParsedByDeleted == null)
				{
					return;
				}
			}

			// With no removal record, or a null deletedItemInfos, the print time stays but the
			// deleted DTO is still removed below.
			var deletedItemInfo = deletedItemInfos?.FirstOrDefault(recentInfo => (recentInfo.Id == productRecentParsedByDeleted.Id));

			if (deletedItemInfo != null &&
			    deletedItemInfo.RemoveTime > kitchenItem.PrintTime &&
				kitchenItem.IsModifiersEquals(productRecentParsedByDeleted.Modifiers))
			{
				kitchenItem.PrintTime = deletedItemInfo.RemoveTime;
			}

			kitchenItems.Remove(productRecentParsedByDeleted);
		}

		/// <summary>
		/// Nothing changes for deleted items or a null recent, and IsDown is touched only when
		/// isEquals holds. Then IsDown is true when the remembered count exceeds the amount, for
		/// example 3 remembered and 2 now; when the counts are equal the remembered IsDown is kept
		/// instead.
		/// </summary>
		private void  SetArrowDownByRecent(KitchenItemProductDto kitchenItem, CurrentPositionInfo recent,
			bool isEquals)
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
				kitchenItem.IsDown = recent.Count > kitchenItem.Amount;
			}

			if (recent.Count != kitchenItem.Amount)
			{
				return;
			}

			if (isEquals)
			{
				kitchenItem.IsDown = recent.IsDown;
			}
		}

		/// <summary>
		/// For each modifier, a remembered IsRight is copied first, and the later checks can only
		/// turn the flag on, never off.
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
				var recentModifier = CurrentPositionInfo.GetModifierInfo(modifier, recent);

				if (recentModifier != null)
				{
					modifier.IsRight = recentModifier.IsRight;
				}

				if (recentModifier != null)
				{
					// A material modifier gets the arrow when its product name differs, ignoring
					// case, from the remembered tray name.
					if (modifier.TypeModifier == ModifierType.Material)
					{
						if (modifier.IsRight)
						{
							continue;
						}

						modifier.IsRight =
							!string.Equals(recentModifier.TrayName, modifier.Product?.Name, StringComparison.CurrentCultureIgnoreCase);
					}
					else
					{
						// Other modifiers get the arrow when the remembered one is not Predefined
						// and its amount has changed.
						if ((recentModifier.TypeModifier != ModifierType.Predefined) &&
						    !(recentModifier.Amount == modifier.Amount))
						{
							if (modifier.IsRight)
							{
								continue;
							}

							modifier.IsRight = true;
						}
					}
				}
				else
				{
					// Without a bill date a modifier that is not remembered keeps its current
					// flag.
					if (!billDate.HasValue)
					{
						continue;
					}

					// A modifier missing from the remembered state gets an arrow only if the item
					// was printed after the bill time, meaning it was added after the bill.
					if (billDate.Value >= kitchenItem.PrintTime)
					{
						continue;
					}

					if (modifier.IsRight)
					{
						continue;
					}

					modifier.IsRight = true;
				}
			}

		}

		/// <summary>
		/// Example: with 3 remembered positions, bill at 12:00 and print time 12:10, the print time
		/// becomes dtNow; with no remembered positions it stays 12:10.
		/// </summary>
		private void UpdatePrintTimeIfRecentIsNull(KitchenItemDto kitchenItem, int currentPositionsCount, DateTime? billDate,
			DateTime dtNow)
		{
			// When positions are already remembered but this item has none, an item printed after
			// the bill time counts as new and takes the current time.
			if (currentPositionsCount > 0)
			{
				if (billDate.HasValue)
				{
					if (billDate.Value < kitchenItem.PrintTime)
					{
						kitchenItem.PrintTime = dtNow;
					}
				}
			}

			// An unset print time falls back to now whether or not positions are remembered.
			if (kitchenItem.PrintTime == DateTime.MinValue)
			{
				kitchenItem.PrintTime = dtNow;
			}
		}

		/// <summary>
		/// recent is dereferenced without a check, so callers must pass a remembered position.
		/// </summary>
		private void UpdatePrintTimeByRecent(KitchenItemDto kitchenItem, CurrentPositionInfo recent,
			bool isEquals, DateTime? billDate, DateTime dtNow)
		{
			// For a changed item whose print time is not after the bill time, the print time is
			// reset to now.
			if ((!isEquals) && (billDate.HasValue))
			{
				if (billDate.Value >= kitchenItem.PrintTime)
				{
					kitchenItem.PrintTime = dtNow;
				}

			}
			// The print time never ends earlier than the remembered one. Example: bill 12:00,
			// print 11:50, changed item: the time becomes now, and if recent.PrintTime is still
			// later it wins.
			if (kitchenItem.PrintTime < recent.PrintTime)
			{
				kitchenItem.PrintTime = recent.PrintTime;
			}
		}

		/// <summary>
		/// Returns null for a null item; otherwise fills the DTO from the item, its external data,
		/// its product group, its modifiers and MapWayToGet, in that order.
		/// </summary>
		public KitchenItemProductDto KitchenOrderProductItemMapToDto(IKitchenOrder order, IKitchenOrderProductItem productItem, bool showTagForDishesInTheCombo)
		{
			if (productItem == null)
			{
				return null;
			}

			var productList = new KitchenItemProductDto
			{
				Id = productItem.Id, 
				Deleted = productItem.Deleted,
				Size = SizeProductMapToDto(productItem.Size),
				PrintTime = productItem.PrintTime,
				CookingPlace = productItem.Kitchen?.Name,

			};

			if (showTagForDishesInTheCombo)
			{
				// The combo tag comes from the item's external data under the key ComboTag and is
				// cut to MaxComboTagLength characters; Take enumerates the string's characters and
				// Join rebuilds them.
				var comboDictionary = externalDataHelper.GetAllItemExternalData(order, productItem);

				if (comboDictionary.Any())
				{
					if (comboDictionary.ContainsKey("ComboTag"))
					{
						var comboTagString = comboDictionary["ComboTag"];
						productList.ComboTag = comboTagString.Length > Lightning.Domain.Constants.ComboTextLength.MaxComboTagLength ? (string.Join("", comboTagString.Take(Lightning.Domain.Constants.ComboTextLength.MaxComboTagLength))) : comboTagString;
					}
				}
			}

			productList.Amount = (int)productItem.Amount;
			// The size's kitchen name is passed to ProductMapToDto only when it is not blank;
			// otherwise null is passed.
			if (productList.Size != null && !string.IsNullOrWhiteSpace(productList.Size.KitchenName))
			{
				productList.Product = ProductMapToDto(productItem.Product, productList.Size.KitchenName);
			}
			else
			{

				productList.Product = ProductMapToDto(productItem.Product, null);
			}

			// The stopwatch exists only with tracing enabled; the trace call below still runs and
			// prints an empty time when it is null.
			Stopwatch sw1 = null;
			if (logger.IsTraceEnabled)
			{
				sw1 = Stopwatch.StartNew();
			}

			var parentGroup = GetProductGroup(productItem);

			sw1?.Stop();
			logger.Trace($"[KitchenMapper.KitchenOrderCookingItemMapToDto] NETWORK operationService.TryGetParentByProduct() {sw1?.ElapsedMilliseconds}.");

			// FastCode, ParentFastCode and BackgroundColor are set only when a parent group is
			// found; otherwise they keep their defaults.
			if (parentGroup != null)
			{
				productList.ParentFastCode = parentGroup.FastCode;

				productList.FastCode = productItem?.Product?.FastCode;
				if (string.IsNullOrWhiteSpace(productItem?.Product?.FastCode))
				{
					logger.Trace("productItem.Product.FastCode is Empty");
				}

				if (!parentGroup.BackgroundColor.HasValue)
				{
					logger.Trace($"Not found backgroundColor for product = \"{productList.Id}\" - \"{productList.Product.Name}\"");
				}

				productList.BackgroundColor = parentGroup.BackgroundColor.HasValue
					? parentGroup.BackgroundColor.GetValueOrDefault().Name
					: null;
			}

			ModifiersMapToDto(productItem, productList);

			// A modifier built by MapWayToGet is appended after the mapped modifiers.
			var modifier = MapWayToGet(productItem, productList);

			if (modifier != null)
			{
				productList.Modifiers.Add(modifier);
			}

			return productList;
		}

		/// <summary>
		/// Accepts a modifier item or a product item; any other type, or an item without a product,
		/// gives null.
		/// </summary>
		private IProductGroup GetProductGroup<T>(T product) where T : class
		{
			if (product == null)
			{
				return null;
			}

			IProduct braratroProduct = null;

			if (product is IKitchenOrderModifierItem modifierItem)
			{
				braratroProduct = modifierItem.Product;
			}
			else if (product is IKitchenOrderProductItem productItem)
			{
				braratroProduct = productItem.Product;
			}

			IProductGroup parentGroup = null;

			if (braratroProduct == null)
			{
				return null;
			}

			// A cached entry with a null group is queried again on each call and the result stored
			// back, so a later found group replaces null.
			if (productDictionary.ContainsKey(braratroProduct.Id))
			{
				parentGroup = productDictionary[braratroProduct.Id].ProductGroup ?? 
				              (productDictionary[braratroProduct.Id].ProductGroup = operationService.TryGetParentByProduct(braratroProduct));
			}
			else
			{
				parentGroup = operationService.TryGetParentByProduct(braratroProduct);
				// TryAdd keeps any entry already present for this Id.
				productDictionary.TryAdd(braratroProduct.Id,
					new BraratroProductInfo { Id = braratroProduct.Id, ProductGroup = parentGroup });
			}

			return parentGroup;
		}

		private List<KitchenItemProductDto> AddKitchenProductsSeparateMapToDto(
			IList<IKitchenOrderCookingItem> cookingItems)
		{
			var productKitchenSeparateItems = new List<KitchenItemProductDto>();

			// The as-cast yields null when Modifiers is not a List of modifier items, so such
			// products are left out.
			var productWithSeparateModifiersList = cookingItems.OfType<IKitchenOrderProductItem>()
				.Where(item => (item.Modifiers as List<IKitchenOrderModifierItem>)
					?.Any(modif => modif.IsSeparate) == true)
				.ToList();

			if (productWithSeparateModifiersList == null || !productWithSeparateModifiersList.Any())
			{
				return productKitchenSeparateItems;
			}

			foreach (var productItem in productWithSeparateModifiersList)
			{
				var modifiers = productItem.Modifiers
					?.Where(modif => modif.IsSeparate)
					?.ToList();

				if (modifiers == null || !modifiers.Any())
				{
					continue;
				}

				foreach (var modifier in modifiers)
				{
					// When GetComboInfoBySauce returns 0, only deleted separate modifiers go on to
					// be mapped.
					if (GetComboInfoBySauce(productItem) == 0 && !modifier.Deleted)
					{
						continue;
					}

					Stopwatch sw1 = null;
					if (logger.IsTraceEnabled)
					{
						sw1 = Stopwatch.StartNew();
					}

					// True means the modifier was merged into, or duplicated by, a DTO already in
					// the list, so no new DTO is added.
					bool isSep = CompareWithRecentParsedSeparated(productKitchenSeparateItems, modifier, productItem);

					sw1?.Stop();
					logger.Trace($"[KitchenMapper.AddKitchenProductsSeparateMapToDto] CompareWithRecentParsedSeparated() {sw1?.Elapsed.TotalMilliseconds}");

					if (isSep)
					{
						continue;
					}

					sw1?.Restart();
					var separatedModifier = SeparatedProductMapToDto(modifier, productItem, cookingItems);
					sw1?.Stop();


					logger.Trace($"[KitchenMapper.AddKitchenProductsSeparateMapToDto] SeparatedProductMapToDto() {sw1?.Elapsed.TotalMilliseconds}");

					if (separatedModifier == null)
					{
						continue;
					}

					productKitchenSeparateItems.Add(separatedModifier);
				}
			}

			Stopwatch sw2 = null;
			if (logger.IsTraceEnabled)
			{
				sw2 = Stopwatch.StartNew();
			}
			// Deleted separate DTOs that have a live counterpart are pruned before the list is
			// returned.
			RemoveDeleted(productKitchenSeparateItems);

			sw2?.Stop();
			logger.Trace($"[KitchenMapper.AddKitchenProductsSeparateMapToDto] RemoveDeleted() {sw2?.Elapsed.TotalMilliseconds}");
			return productKitchenSeparateItems;
		}

		/// <summary>
		/// Удаляет отмененные сеперативные и позиции удаленные по ним отменные позиции.
		/// </summary>
		private void RemoveDeleted(List<KitchenItemProductDto> kitchenItems)
		{
			// Works on a copy so the original list can be iterated while items are dropped.
			// Example: live A size 1, deleted A size 1 and deleted B give live A and deleted B,
			// since deleted items without a live match stay.
			var itemsToSave = kitchenItems.ToList();
			foreach (var item in kitchenItems)
			{
				if (item.Deleted)
				{
					continue;
				}
				var deletedItems = kitchenItems.Where(itemToCompare => (itemToCompare.Product?.Number == item.Product?.Number)
				                                                       && (itemToCompare.Size?.MenuIndex == item.Size?.MenuIndex)
				                                                       && itemToCompare.Deleted)?.ToList();

				if (deletedItems == null || !deletedItems.Any())
				{
					continue;
				}
				foreach (var deletedItem in deletedItems)
				{
					itemsToSave.Remove(deletedItem);
				}
			}

			// Clearing and refilling keeps the caller's list instance.
			kitchenItems.Clear();

			kitchenItems.AddRange(itemsToSave);
		}

		private bool CompareWithRecentParsedSeparated(List<KitchenItemProductDto> kitchenItems,
			IKitchenOrderModifierItem modifier, IKitchenOrderProductItem product)
		{
			// Matches on the deleted state, the kitchen and the parent product number of a modifier with the same
			// number. product.Product must not be null.
			var recentParsedSeparated = kitchenItems.FirstOrDefault(kitchenItem => kitchenItem.Deleted == product.Deleted && ((kitchenItem.CookingPlace == modifier.Kitchen?.Name)) && kitchenItem.Modifiers.FirstOrDefault(item => item.Number == modifier.Number)?.ParentModifierNumber == product.Product.Number);

			// Returns false when nothing matches. Then the caller maps the modifier again.
			if (recentParsedSeparated == null || !recentParsedSeparated.Deleted && product.Deleted)
			{
				return false;
			}

			// A deleted duplicate is absorbed without changing the amount.
			if (product.Deleted)
			{
				return true;
			}

			// A live duplicate adds its amount to the existing DTO, for example 2 plus 1 gives 3.
			recentParsedSeparated.Amount += (int)modifier.Amount;

			return true;
		}
	}
}
