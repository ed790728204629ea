/*
 * Builds and updates the cached view of a kitchen order, which holds its current positions,
 * deleted positions with removal times, status, background colour and per-terminal out-of-turn
 * entries. The two CreateOrderInfo overloads make a first snapshot. UpdateOrderInfo and
 * UpdateDeletedInfo rebuild it from a newer kitchen order, using the previous snapshot to keep
 * matched positions and earlier removal times. UpdateOrderInfoForOutOfTurn replaces one terminal's
 * out-of-turn entry. Each update returns a new OrderInfoCashed or the given one unchanged, and
 * GetDeletedPositions is shared by all builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers
{
  public static class OrderInfoCashedHelper
  {
    /// <summary>
    /// Only kitchen items that are not deleted and whose Id also appears in the DTO become current
    /// positions, and each is built with no earlier cached position. Deleted items all get the
    /// current time as their removal time.
    /// </summary>
    public static OrderInfoCashed CreateOrderInfo(KvsOrderDto orderDto, IKitchenOrder order)
    {
      if (order == null) return null;
      var currentPositions = new List<CurrentPositionInfo>();
      var deletedPositions = GetDeletedPositions(order);

      foreach (var item in order.Items)
      {
        if (item.Deleted) continue;

        var itemProductDto = orderDto.Items.FirstOrDefault(p => p.Id == item.Id);
        if (itemProductDto == null) continue;
        var positionInfo = CurrentPositionInfo.CreateCurrentPositionInfo(itemProductDto, null);
        currentPositions.Add(positionInfo);
      }

      return new OrderInfoCashed
      {
        CurrentPositions = currentPositions,
        DeletedPositions = deletedPositions,
        Id = orderDto.Id,
        Status = orderDto.OrderStatus,
        TimeCreated = orderDto.CreateDate,
        OutOfTurnInfo = new List<OutOfTurnInfo>()
      };
    }

    /// <summary>
    /// Used when no DTO is available: current positions start empty and Status is an empty string,
    /// so only deleted items and the given creation time carry data.
    /// </summary>
    public static OrderInfoCashed CreateOrderInfo(IKitchenOrder order, DateTime timeCreated)
    {
      if (order == null || order.Items == null) return null;
      var currentPositions = new List<CurrentPositionInfo>();
      var deletedPositions = GetDeletedPositions(order);
        
      return new OrderInfoCashed
      {
        CurrentPositions = currentPositions,
        DeletedPositions = deletedPositions,
        Id = order.Id,
        Status = string.Empty,
        TimeCreated = timeCreated,
        OutOfTurnInfo = new List<OutOfTurnInfo>()
      };
    }

    public static OrderInfoCashed UpdateDeletedInfo(IKitchenOrder order, OrderInfoCashed orderInfo)
    {
      if (orderInfo == null) return null;
      if (order?.Items == null || !order.Items.Any()) return orderInfo;
      
      var deletedPositions = GetDeletedPositions(order, orderInfo);
      
      // Only the counts are compared. If the rebuilt list has as many entries as the cached one,
      // the cached object is returned as is. Otherwise the new object shares CurrentPositions with
      // the old one and gets a copied OutOfTurnInfo list.
      if (!deletedPositions.Any() || orderInfo?.DeletedPositions?.Count == deletedPositions.Count)
      {
        return orderInfo;
      }
      
      return new OrderInfoCashed
      {
        CurrentPositions = orderInfo.CurrentPositions,
        DeletedPositions = deletedPositions,
        Id = orderInfo.Id,
        Status = orderInfo.Status,
        TimeCreated = orderInfo.TimeCreated,
        BackgroundColor = orderInfo.BackgroundColor,
        OutOfTurnInfo = orderInfo.OutOfTurnInfo.ToList()
      };
    }

    /// <summary>
    /// Collects the deleted items of the order. When a previous snapshot is given, it reuses that
    /// snapshot's entries so the data recorded at first removal is kept.
    /// </summary>
    private static List<DeletedItemInfo> GetDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo = null)
    {
      if (order.Items == null || !order.Items.Any()) return new List<DeletedItemInfo>();
      var deletedPositions = new List<DeletedItemInfo>();
      // Where runs lazily while the loop adds to deletedPositions, so a later item whose Id was
      // already added is filtered out. For example, two deleted items with Id 7 produce one entry.
      foreach (var item in order.Items.Where(i => i != null && i.Deleted && !deletedPositions.Any(data => data.Id == i.Id)))
      {
        var positionInfo = new DeletedItemInfo
        {
          Id = item.Id,
          RemoveTime = DateTime.Now
        };
        
        if (orderInfo != null)
        {
          // Reusing the cached entry keeps its original RemoveTime, so repeated updates do not
          // reset it to now.
          if (orderInfo.DeletedPositions?.Any() == true)
          {
            var recentItem = orderInfo.DeletedPositions?.FirstOrDefault(itemRecent => itemRecent.Id == item.Id);
            if (recentItem != null)
            {
              deletedPositions.Add(recentItem);
              continue;
            }
          }
          
          // A newly deleted item copies the modifiers of the cached current position with the same
          // Id, if it had any.
          var currentItem = orderInfo.CurrentPositions?.FirstOrDefault(itemRecent => itemRecent.Id == item.Id);
          if (currentItem != null && currentItem.ModifierInfos.Any())
          {
            positionInfo.ModifierInfos = currentItem.ModifierInfos.ToList();
          }
        }
        
        deletedPositions.Add(positionInfo);
      }
      return deletedPositions;
    }
    
    /// <summary>
    /// Walks the DTO items in order and finds for each the previous cached position it continues.
    /// Deleted items keep their matched entry, and other items are rebuilt from the DTO on top of
    /// the match.
    /// </summary>
    public static OrderInfoCashed UpdateOrderInfo(KvsOrderDto orderDto, OrderInfoCashed info, IKitchenOrder order, bool isClearBackgroundColor, string sauceMask)
    {
      if (order == null) return null;
      var currentPositions = new List<CurrentPositionInfo>();
      var deletedPositions = GetDeletedPositions(order, info);
      
      foreach (var item in orderDto.Items)
      {
        var existPositionInfo = info.CurrentPositions?.FirstOrDefault(positionInfo => positionInfo.Id == item.Id);
        
        // Matching tries, in turn: the same product number, the same size MenuIndex when a size is
        // given, the same combo tag ignoring case and equal modifiers; then the two sauce-mask
        // checks below.
        if (existPositionInfo == null)
        {
          existPositionInfo = info.CurrentPositions?.FirstOrDefault(positionInfo =>
            positionInfo != null && positionInfo.Number == item.Product?.Number &&
            (item.Size == null || positionInfo.MenuIndex == item.Size.MenuIndex) &&
            string.Equals(item.ComboTag, positionInfo.ComboTag, StringComparison.CurrentCultureIgnoreCase) &&
            positionInfo.IsModifiersEquals(item.Modifiers));
          
          if (existPositionInfo == null) 
            existPositionInfo = info.CurrentPositions?.FirstOrDefault(positionInfo => item.Product?.Number?.Contains(Regex.Replace(sauceMask, "[XxХхЧч]+", positionInfo?.Number)) == true && 
                                                                                         item.Id != positionInfo.Id && 
                                                                                         string.Equals(item.ComboTag, positionInfo.ComboTag, StringComparison.CurrentCultureIgnoreCase));
          
          if (existPositionInfo == null) 
            existPositionInfo = info.CurrentPositions?.FirstOrDefault(positionInfo => item.Product?.Number != null && positionInfo?.Number?.Contains(Regex.Replace(sauceMask, "[XxХхЧч]+", item.Product.Number)) == true && 
                                                                                   item.Id != positionInfo.Id && 
                                                                                   string.Equals(item.ComboTag, positionInfo.ComboTag, StringComparison.CurrentCultureIgnoreCase));
          
          // This changes the cached position object in place, so the old snapshot sees the new Id
          // too.
          if (item.Deleted && existPositionInfo != null)
            existPositionInfo.Id = item.Id;
        }
        
        // A deleted item is carried over as its matched cached entry, unchanged, or dropped if
        // nothing matched.
        if (item.Deleted)
        {
          if (existPositionInfo != null) 
            currentPositions.Add(existPositionInfo);
          continue;
        }
        
        var positionInfoCashed = CurrentPositionInfo.CreateCurrentPositionInfo(item, existPositionInfo);
        currentPositions.Add(positionInfoCashed);
      }

      // Example: the DTO colour is empty and the cached one is set. With the flag false, the
      // cached colour is kept; with the flag true, the empty DTO value replaces it.
      var backgroundColor = string.IsNullOrWhiteSpace(orderDto.OrderBackgroundColor) ? info.BackgroundColor : orderDto.OrderBackgroundColor;
      if (isClearBackgroundColor)
      {
        backgroundColor = orderDto.OrderBackgroundColor;
      }

      return new OrderInfoCashed
      {
        CurrentPositions = currentPositions,
        DeletedPositions = deletedPositions,
        Status = orderDto.OrderStatus,
        Id = info.Id,
        TimeCreated = info.TimeCreated,
        BackgroundColor = backgroundColor,
        OutOfTurnInfo = info.OutOfTurnInfo.ToList()
      };
    }

    public static OrderInfoCashed UpdateOrderInfoForOutOfTurn(OrderInfoCashed orderInfoCashed, OutOfTurnInfo newOutOfTurnInfo)
    {
      if (orderInfoCashed == null) return null;
      var newList = orderInfoCashed.OutOfTurnInfo?.ToList() ?? new List<OutOfTurnInfo>();

      // Only the first entry whose terminal code matches, ignoring case, is removed. The new entry
      // always goes to the end, and the lists are copied so the old snapshot is not changed.
      var existInfo = newList.FirstOrDefault(info => string.Equals(info.TerminalCode, newOutOfTurnInfo.TerminalCode, StringComparison.CurrentCultureIgnoreCase));
      if (existInfo != null)
      {
        newList.Remove(existInfo);
      }
      newList.Add(newOutOfTurnInfo);
      
      return new OrderInfoCashed
      {
        Id = orderInfoCashed.Id,
        CurrentPositions = orderInfoCashed.CurrentPositions?.ToList(),
        DeletedPositions = orderInfoCashed.DeletedPositions?.ToList(),
        OutOfTurnInfo = newList,
        Status = orderInfoCashed.Status,
        BackgroundColor = orderInfoCashed.BackgroundColor,
        TimeCreated = orderInfoCashed.TimeCreated
      };
    }
  }
}
