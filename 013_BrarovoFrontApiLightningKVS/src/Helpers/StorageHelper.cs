/*
 * Builds and refreshes cached snapshots of a kitchen order: an OrderInfoCashed with current and
 * deleted positions, out-of-turn marks and a background colour, a BumpInfoData with per-terminal
 * bump actions per item, and a BumpStates with per-terminal order and item states. The
 * OrderInfoCashed methods return a new object assembled from the previous snapshot plus fresh
 * data, while the bump and state methods change the object they are given in place.
 * GetDeletedPositions is shared by every OrderInfoCashed builder. Both bump builders merge actions
 * and items first and only then copy amounts and print times, so newly added items get those
 * values in the same call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    /// <summary>
    /// Stateless apart from the injected helper, so one instance can serve many orders; each call
    /// works only on the arguments it receives.
    /// </summary>
    public class StorageHelper : IStorageHelper
    {
        /// <summary>
        /// Used only to read the order's CreateTime value, which may come back null.
        /// </summary>
        private protected IExternalDataHelper externalDataHelper;

        public StorageHelper(IExternalDataHelper externalDataHelper)
        {
            this.externalDataHelper = externalDataHelper;
        }
        
        /// <summary>
        /// Инициализирует основные параметры
        /// </summary>
        /// <param name="orderDto"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public OrderInfoCashed CreateOrderInfo(KvsOrderDto orderDto, IKitchenOrder order)
        {
            if (order == null)
                return null;
            
            List<CurrentPositionInfo> currentPositionInfo = new List<CurrentPositionInfo>();
            // No previous snapshot is passed, so every deleted item gets the current time as its
            // RemoveTime and carries no modifiers.
            List<DeletedItemInfo> deletedPoitionInfo = GetDeletedPositions(order);
            foreach (var item in order.Items)
            {
                // Only non-deleted kitchen items with an Id-matching DTO item become current
                // positions; kitchen items missing from the DTO are dropped, and DTO items missing
                // from the order are never looked at.
                if (item.Deleted == false)
                {
                    var dtoItem =
                        orderDto.Items.FirstOrDefault(p => p.Id == item.Id);
                    if (dtoItem != null)
                    {
                        CurrentPositionInfo currentPosition = CurrentPositionInfo.CreateCurrentPositionInfo(dtoItem);
                        currentPositionInfo.Add(currentPosition);
                    }
                }
            }

            // BackgroundColor keeps its default here; Id, status and creation time come from the
            // DTO, not from the kitchen order.
            var orderInfoCashed = new OrderInfoCashed
            {
                CurrentPositions = currentPositionInfo,
                DeletedPositions = deletedPoitionInfo,
                Id = orderDto.Id,
                Status = orderDto.OrderStatus,
                TimeCreated = orderDto.CreateDate,
                OutOfTurnInfo = new List<OutOfTurnInfo>()
            };
            return orderInfoCashed;
        }
        
        /// <summary>
        /// Инициализирует основные параметры
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public OrderInfoCashed CreateOrderInfo(IKitchenOrder order)
        {
            // Used when no DTO exists, so positions start empty, status is an empty string, and
            // the creation time falls back to DateTime.Now when the helper finds no CreateTime
            // value.
            if (order == null || order.Items == null)
                return null;
            
            List<DeletedItemInfo> deletedPoitionInfo = GetDeletedPositions(order);
            var orderInfoCashed = new OrderInfoCashed
            {
                CurrentPositions = new List<CurrentPositionInfo>(),
                DeletedPositions = deletedPoitionInfo,
                Id = order.Id,
                Status = string.Empty,
                TimeCreated = externalDataHelper.GetKitchenOrderDateTimeValue(order, nameof(KVSOrder.CreateTime)) ?? DateTime.Now,
                OutOfTurnInfo = new List<OutOfTurnInfo>()
            };
            return orderInfoCashed;
        }
        
        /// <summary>
        /// Заполняет DeletedInfo 
        /// </summary>
        /// <param name="order"></param>
        /// <param name="orderInfo"></param>
        /// <returns></returns>
        public OrderInfoCashed UpdateDeletedInfo(IKitchenOrder order, OrderInfoCashed orderInfo)
        {
            // A null snapshot gives null, while a missing or empty order returns the snapshot
            // unchanged rather than null.
            if (orderInfo == null)
                return null;
            
            if (order == null || order.Items == null || !order.Items.Any())
                return orderInfo;

            // Passing the old snapshot lets positions deleted earlier keep their original
            // RemoveTime instead of being stamped again.
            List<DeletedItemInfo> deletedPoitionInfo = GetDeletedPositions(order, orderInfo);
            // Change is judged only by count: with two deleted positions before and two now, the
            // same instance is returned even if the Ids differ.
            if(!deletedPoitionInfo.Any() || orderInfo?.DeletedPositions?.Count == deletedPoitionInfo.Count)
                return orderInfo;
            
            // CurrentPositions is the same list object as in the old snapshot, whereas
            // OutOfTurnInfo is copied into a new list.
            return new OrderInfoCashed
            {
                CurrentPositions = orderInfo.CurrentPositions,
                DeletedPositions = deletedPoitionInfo,
                Id = orderInfo.Id,
                Status = orderInfo.Status,
                TimeCreated = orderInfo.TimeCreated,
                BackgroundColor = orderInfo.BackgroundColor,
                OutOfTurnInfo = orderInfo.OutOfTurnInfo.ToList()
            };
        }
        
        /// <summary>
        /// Попытка получить данные из списка удаленных позиций
        /// </summary>
        /// <param name="order"></param>
        /// <param name="orderInfo"></param>
        /// <returns></returns>
        private List<DeletedItemInfo> GetDeletedPositions(IKitchenOrder order, OrderInfoCashed orderInfo = null)
        {
            if (order.Items == null || !order.Items.Any())
                return new List<DeletedItemInfo>();
            
            List<DeletedItemInfo> deletedPoitionInfo = new List<DeletedItemInfo>();
            foreach (var item in order.Items)
            {
                if (item != null && item.Deleted)
                {
                    // Duplicate deleted items with the same Id are skipped, so the first
                    // occurrence decides the entry.
                    bool isProcessed = deletedPoitionInfo.Any(data => data.Id == item.Id);
                    if(isProcessed)
                        continue;
                    
                    DeletedItemInfo deletedItemInfo = new DeletedItemInfo
                    {
                        Id = item.Id,
                        RemoveTime = DateTime.Now
                    };

                    // Without a previous snapshot the entry keeps only the Id and the current
                    // time.
                    if (orderInfo != null)//если вызов из события обновления заказа
                    {
                        if (orderInfo.DeletedPositions?.Any() == true)//сначала проверяем предыдущую логику из удаленных позиций
                        {
                            DeletedItemInfo deletedItemData =
                                orderInfo.DeletedPositions?.FirstOrDefault(itemRecent => itemRecent.Id == item.Id);
                            // An item that was already deleted keeps its old entry, with its
                            // original RemoveTime and modifiers. For example, if item A was
                            // deleted at time T and item B is deleted now, A keeps T, and B gets
                            // the current time plus B's modifiers from CurrentPositions.
                            if (deletedItemData != null)
                            {
                                deletedPoitionInfo.Add(deletedItemData);
                                continue;
                            }
                        }

                        //проверяем новую логику из текущих позиций
                        CurrentPositionInfo currentPositionInfo =
                            orderInfo.CurrentPositions?.FirstOrDefault(itemRecent => itemRecent.Id == item.Id);
                        // Copies the last known modifiers of a newly deleted item, so they are
                        // still known after it leaves the current positions.
                        if (currentPositionInfo != null && currentPositionInfo.ModifierInfos.Any())
                        {
                            deletedItemInfo.ModifierInfos = currentPositionInfo.ModifierInfos.ToList();
                        }
                    }

                    deletedPoitionInfo.Add(deletedItemInfo);
                }
            }
            return deletedPoitionInfo;
        }

        /// <summary>
        /// Обновление информации о заказе
        /// </summary>
        /// <param name="orderDto"></param>
        /// <param name="info"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public OrderInfoCashed UpdateOrderInfo(KvsOrderDto orderDto, OrderInfoCashed info, IKitchenOrder order,
            bool isClearBackgroundColor)
        {
            if (order == null)
                return null;

            List<CurrentPositionInfo> currentPositionInfo = new List<CurrentPositionInfo>();
            // Deleted positions come from the kitchen order, while current positions come from the
            // DTO items merged with the old snapshot.
            List<DeletedItemInfo> deletedPoitionInfo = GetDeletedPositions(order, info);
            foreach (var item in orderDto.Items)
            {
                // Match on Id first; the fallback match is used only when no cached position has
                // the same Id.
                var dtoItem = info.CurrentPositions?.FirstOrDefault(positionInfo => positionInfo.Id == item.Id);
                if (dtoItem == null)
                {
                    // The fallback treats a cached position as the same one when the product
                    // number, the menu index (checked only if the item has a size), the combo tag
                    // (case-insensitive) and the modifiers all match.
                    dtoItem = info.CurrentPositions?.FirstOrDefault(positionInfo => positionInfo != null 
                                                                                    && positionInfo.Number == item.Product?.Number
                                                                                    && (item.Size == null || positionInfo.MenuIndex == item.Size.MenuIndex)
                                                                                    && string.Equals(item.ComboTag, positionInfo.ComboTag, StringComparison.CurrentCultureIgnoreCase)
                                                                                    && positionInfo.IsModifiersEquals(item.Modifiers));
                    // Re-keys the cached position to the deleted item's new Id. The object is
                    // shared with info.CurrentPositions, so the old snapshot sees the new Id too.
                    if (item.Deleted && dtoItem != null)
                    {
                        dtoItem.Id = item.Id;
                    }
                }
                    
                // A deleted DTO item keeps its previous cached position as is, or disappears if
                // none was found, while a live item is rebuilt from the DTO with the previous
                // position, which may be null.
                if (item.Deleted)
                {
                    if (dtoItem != null)
                    {
                        currentPositionInfo.Add(dtoItem);
                    }
                }
                else
                {
                    CurrentPositionInfo currentPosition = CurrentPositionInfo.CreateCurrentPositionInfo(item, dtoItem);
                    currentPositionInfo.Add(currentPosition);
                }
            }
            
            // A non-blank DTO colour wins, otherwise the cached one is kept: cached "red" with DTO
            // "" stays "red".
            var backgroundColor = string.IsNullOrWhiteSpace(orderDto.OrderBackgroundColor)
                ? info.BackgroundColor
                : orderDto.OrderBackgroundColor;

            // With the clear flag the DTO value is taken even when blank, so cached "red" with DTO
            // "" becomes "".
            if (isClearBackgroundColor)
            {
                backgroundColor = orderDto.OrderBackgroundColor;
            }
            
            // Id and TimeCreated always come from the cached snapshot, and Status comes from the
            // DTO.
            var orderInfoCashed = new OrderInfoCashed
            {
                CurrentPositions = currentPositionInfo,
                DeletedPositions = deletedPoitionInfo,
                Status = orderDto.OrderStatus,
                Id = info.Id,
                TimeCreated = info.TimeCreated,
                BackgroundColor = backgroundColor,
                OutOfTurnInfo = info.OutOfTurnInfo.ToList()
            };
            return orderInfoCashed;
        }

        /// <summary>
        /// Обновление информации об Out of turn
        /// </summary>
        /// <param name="orderInfoCashed"></param>
        /// <param name="newOutOfTurnInfo"></param>
        /// <returns></returns>
        public OrderInfoCashed UpdateOrderInfoForOutOfTurn(OrderInfoCashed orderInfoCashed, OutOfTurnInfo newOutOfTurnInfo)
        {
            // newOutOfTurnInfo must not be null, since its TerminalCode is read.
            if (orderInfoCashed == null)
                return null;
            
            var outOfTurnList = orderInfoCashed.OutOfTurnInfo?.ToList() ?? new List<OutOfTurnInfo>();
            // Terminal codes are compared case-insensitively and only the first match is removed,
            // so [T1, T2] plus a new "t1" becomes [T2, t1].
            var outOfTurnInfo = outOfTurnList.FirstOrDefault(info => string.Equals(info.TerminalCode, newOutOfTurnInfo.TerminalCode, StringComparison.CurrentCultureIgnoreCase));
            if (outOfTurnInfo != null)
                outOfTurnList.Remove(outOfTurnInfo);
                
            outOfTurnList.Add(newOutOfTurnInfo);
                
            // All lists are copied into new List instances, so changing the result does not change
            // the lists of the input snapshot.
            var orderInfo = new OrderInfoCashed
            {
                Id = orderInfoCashed.Id,
                OutOfTurnInfo = outOfTurnList,
                CurrentPositions = orderInfoCashed.CurrentPositions?.ToList(),
                DeletedPositions = orderInfoCashed.DeletedPositions?.ToList(),
                Status = orderInfoCashed.Status,
                TimeCreated = orderInfoCashed.TimeCreated,
                BackgroundColor = orderInfoCashed.BackgroundColor
            };
            return orderInfo;
        }
        
        /// <summary>
        /// Инициализация инфо по баму
        /// </summary>
        /// <param name="order"></param>
        /// <param name="orderData"></param>
        /// <returns></returns>
        public BumpInfoData CreateBumpInfo(IKitchenOrder order, KitchenOrderDataDto orderData)
        {
            // Also returns null when there are no actions. The order itself is not null-checked
            // here.
            if (orderData == null || orderData.deleted == true || orderData.actions?.Any() != true)
                return null; //выходим, если заказ отменен, т.к. об этом мы узнаем из события OrderCanceled

            var bumpInfo = new BumpInfoData
            {
                Id = order.Id,
                TimeCreated = externalDataHelper.GetKitchenOrderDateTimeValue(order, nameof(KVSOrder.CreateTime)) ?? DateTime.Now
            };
            // Items must be merged before AddPositionInfoFromOrder runs, or new items would miss
            // Amount and PrintTime.
            AddActionAndItemsToBumpInfo(bumpInfo, orderData);
            AddPositionInfoFromOrder(order, bumpInfo);
            return bumpInfo;
        }
        
        /// <summary>
        /// Обновление инфо по баму
        /// </summary>
        /// <param name="order"></param>
        /// <param name="bumpInfo"></param>
        /// <param name="orderData"></param>
        /// <returns></returns>
        public void UpdateBumpInfo(IKitchenOrder order, BumpInfoData bumpInfo, KitchenOrderDataDto orderData)
        {
            // Works in place on bumpInfo, and unlike CreateBumpInfo it still runs for a deleted
            // order.
            if (bumpInfo == null)
                return; //выходим, если за одно событие не был создан float bump
            
            if (orderData == null || orderData.actions?.Any() != true)
                return; //выходим, если заказ отменен, т.к. об этом мы узнаем из события OrderCanceled
            
            // The clear and deleted flags are copied on every accepted event before actions are
            // merged.
            bumpInfo.Clear = orderData.clear;
            bumpInfo.Deleted = orderData.deleted;
            
            AddActionAndItemsToBumpInfo(bumpInfo, orderData);
            AddPositionInfoFromOrder(order, bumpInfo);
        }
        
        /// <summary>
        /// Copies the skip-car, delivery and mobile flags, order number, shown date and write-off
        /// name from the DTO onto an existing bump info in place. orderDto must not be null.
        /// </summary>
        public void UpdateBumpInfoForAverage(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            if (bumpInfo == null)
                return; //выходим, если за одно событие не был создан float bump

            if (bumpInfo.IsSkipCar != orderDto.IsSkipCar)
            {
                bumpInfo.IsSkipCar = orderDto.IsSkipCar;
            }
            if (bumpInfo.IsDelivery != orderDto.IsDelivery)
            {
                bumpInfo.IsDelivery = orderDto.IsDelivery;
            }
            if (bumpInfo.IsMobile != orderDto.IsMobile)
            {
                bumpInfo.IsMobile = orderDto.IsMobile;
            }
            // Case-insensitive, so an order number changing from "a12" to "A12" is not copied and
            // the old casing stays.
            if (!string.Equals(orderDto.OrderNumber, bumpInfo.OrderNumber, StringComparison.CurrentCultureIgnoreCase))
            {
                bumpInfo.OrderNumber = orderDto.OrderNumber;
            }
            if (bumpInfo.DateShown != orderDto.DateShown)
            {
                bumpInfo.DateShown = orderDto.DateShown;
            }
            // The DTO's write-off name is stored in WriteOffData; a change in letter case alone is
            // ignored, as with the order number.
            if (!string.Equals(orderDto.WriteOffName, bumpInfo.WriteOffData, StringComparison.CurrentCultureIgnoreCase))
            {
                bumpInfo.WriteOffData = orderDto.WriteOffName;
            }
        }

        /// <summary>
        /// Expects bumpInfo.Actions and bumpInfo.Items to be non-null lists.
        /// </summary>
        private void AddActionAndItemsToBumpInfo(BumpInfoData bumpInfo, KitchenOrderDataDto orderData)
        {
            if (orderData == null || orderData.actions?.Any() != true)
                return; //выходим, если заказ отменен, т.к. об этом мы узнаем из события OrderCanceled

            foreach (var action in orderData.actions)
            {
                // Order-level actions are merged by terminal code: a new terminal gets a clone of
                // the action, and a known terminal whose action differs gets only its
                // bumpToStatusCode updated.
                KVSActionDto kvsActionDto = bumpInfo.Actions.FirstOrDefault(info => info.terminalCode == action.terminalCode);
                if (kvsActionDto == null)
                {
                    bumpInfo.Actions.Add(action.Clone() as KVSActionDto);
                }
                else if (kvsActionDto.CompareTo(action) != 0)
                {
                    kvsActionDto.bumpToStatusCode = action.bumpToStatusCode;
                }
            }
            
            if(orderData?.items?.Any() != true)
                return; //выходим, если нет позиций вовсе
            
            foreach (var item in orderData.items)
            {
                // Items without any actions are ignored, so they never enter bumpInfo.Items.
                if (item.actions?.Any() == true)
                {
                    var bumpItem = bumpInfo.Items.FirstOrDefault(info => info.id == item.id);
                    if (bumpItem == null)
                    {
                        // New items are added by building a BumpItemData from the DTO item.
                        bumpInfo.Items.Add(new BumpItemData(item));
                    }
                    else if (item.CompareTo(bumpItem) != 0)
                    {
                        bumpItem.deleted = item.deleted;

                        foreach (var action in item.actions)
                        {
                            // Per-item actions use the same terminal-code merge as the order-level
                            // actions.
                            KVSActionDto kvsActionDto = bumpItem.actions.FirstOrDefault(info => info.terminalCode == action.terminalCode);
                            if (kvsActionDto == null)
                            {
                                bumpItem.actions.Add(action.Clone() as KVSActionDto);
                            }
                            else if (kvsActionDto.CompareTo(action) != 0)
                            {
                                kvsActionDto.bumpToStatusCode = action.bumpToStatusCode;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills Amount and PrintTime on bump items from the kitchen order's product items; null or
        /// empty inputs leave everything untouched.
        /// </summary>
        private void AddPositionInfoFromOrder(IKitchenOrder order, BumpInfoData bumpInfo)
        {
            if (order == null)
            {
                return;
            }

            if (bumpInfo == null)
            {
                return;
            }

            if (bumpInfo.Items == null || !bumpInfo.Items.Any())
                return;

            // Order items that are not IKitchenOrderProductItem are ignored, so bump items backed
            // by them keep their old values.
            var orderItems = order.Items?.OfType<IKitchenOrderProductItem>()?.ToList();
            if (orderItems == null || !orderItems.Any())
                return;

            foreach (var bumpItem in bumpInfo.Items)
            {
                if (bumpItem != null)
                {
                    // Matched by Id; bump items with no matching order item keep whatever Amount
                    // and PrintTime they had.
                    var dataItem = orderItems.FirstOrDefault(item => item.Id == bumpItem.id);
                    if (dataItem != null)
                    {
                        bumpItem.Amount = dataItem.Amount;
                        bumpItem.PrintTime = dataItem.PrintTime;
                    }
                }
            }
        }

        /// <summary>
        /// Создает информацию для заказа в Kvs
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="states"></param>
        /// <returns></returns>
        public BumpStates CreateBumpStates(Guid orderId, KitchenOrderStates states)
        {
            // Both timestamps are set to the same current time at creation, and a null states
            // argument yields empty lists.
            return new BumpStates
            {
                Id = orderId,
                TimeCreated = DateTime.Now,
                TimeModified = DateTime.Now,
                item_states = CreateItemStatesList(states),
                states = CreateStatesList(states)
            };
        }
        
        /// <summary>
        /// Создает список состояний позиций
        /// </summary>
        /// <param name="states"></param>
        /// <returns></returns>
        private List<ItemStates> CreateItemStatesList(KitchenOrderStates states)
        {
            var list = new List<ItemStates>();
            // Null entries are skipped, and every kept entry is stored as a clone.
            if (states == null || states.item_states?.Any() != true)
                return list;

            foreach (var item in states.item_states)
            {
                if(item != null)
                    list.Add(item.Clone() as ItemStates);
            }
            return list;
        }

        /// <summary>
        /// Создает список состояний заказа
        /// </summary>
        /// <param name="states"></param>
        /// <returns></returns>
        private List<KitchenOrderState> CreateStatesList(KitchenOrderStates states)
        {
            var list = new List<KitchenOrderState>();
            if (states == null || states.states?.Any() != true)
                return list;

            foreach (var item in states.states)
            {
                // Entries without a terminal are dropped here, as in the later merges.
                if(item != null && !string.IsNullOrWhiteSpace(item.terminal))
                    list.Add(item.Clone() as KitchenOrderState);
            }
            return list;
        }

        /// <summary>
        /// Перечень условий для State:
        /// 1) Его нет в старой моделе → Добавить в  конец коллекции
        /// 2) Оно есть в старой моделе и отличается от  В нужных нам полях:
        /// 2.1) Совпадают терминалы, но отличается состояние → Пишем состояние и changed
        /// 2.2) Терминалы не совпадают → Добавить в  конец коллекции
        /// 3) Если в новой коллекции есть состояние с нулевым id терминала, то пропускать такую  
        /// </summary>
        /// <param name="statesOld"></param>
        /// <param name="statesNew"></param>
        /// <returns></returns>
        private void AddStatesToInfo(List<KitchenOrderState> statesOld, List<KitchenOrderState> statesNew)
        {
            foreach (var state in statesNew)
            {
                if (string.IsNullOrWhiteSpace(state.terminal))//если нет терминала, то пропускатеся
                    continue;
                
                KitchenOrderState kitchenOrderState = statesOld.FirstOrDefault(info => string.Equals(info.terminal, state.terminal, StringComparison.CurrentCultureIgnoreCase));
                if (kitchenOrderState == null)
                {
                    statesOld.Add(state.Clone() as KitchenOrderState);
                }
                else if (kitchenOrderState.CompareTo(state) != 0)
                {
                    kitchenOrderState.state = state.state;
                    kitchenOrderState.changed = state.changed;
                }
            }
        }

        /// <summary>
        /// Обновляет информацию о состоянии позиций в инфо
        /// Перечень условий для State:
        /// 1) Его нет в старой моделе → Добавить в  конец коллекции
        /// 2) Оно есть в старой моделе и отличается от  В нужных нам полях:
        /// 2.1) Совпадают терминалы, но отличается состояние → Пишем состояние и changed
        /// 2.2) Терминалы не совпадают → Добавить в  конец коллекции
        /// 3) Если в новой коллекции есть состояние с нулевым id терминала, то пропускать такую  
        /// </summary>
        /// <param name="statesOld"></param>
        /// <param name="statesNew"></param>
        /// <returns></returns>
        private void AddItemStatesToInfo(List<KitchenOrderItemState> statesOld, List<KitchenOrderItemState> statesNew)
        {
            foreach (var state in statesNew)
            {
                if (string.IsNullOrWhiteSpace(state.terminal))//если нет терминала, то пропускатеся
                    continue;
                
                KitchenOrderItemState kitchenOrderState = statesOld.FirstOrDefault(info => string.Equals(info.terminal, state.terminal, StringComparison.CurrentCultureIgnoreCase));
                if (kitchenOrderState == null)
                {
                    statesOld.Add(state.Clone() as KitchenOrderItemState);
                }
                else if (kitchenOrderState.CompareTo(state) != 0)
                {
                    kitchenOrderState.state = state.state;
                    kitchenOrderState.changed = state.changed;
                }
            }
        }
        
        /// <summary>
        /// Обновляет информацию о состояниях
        /// </summary>
        /// <param name="currentStateInfo"></param>
        /// <param name="orderState"></param>
        /// <returns></returns>
        public void UpdateStates(BumpStates currentStateInfo, KitchenOrderStates orderState)
        {
            if (currentStateInfo.item_states == null)
                currentStateInfo.item_states = new List<ItemStates>();
            if (orderState?.item_states?.Any() == true)
            {
                foreach (var state in orderState.item_states)
                {
                    // Item states are matched by id; unknown ids are added as clones.
                    ItemStates itemState = currentStateInfo.item_states.FirstOrDefault(item => item.id == state.id);
                    if (itemState == null)
                    {
                        currentStateInfo.item_states.Add(state.Clone() as ItemStates);
                    } 
                    else
                    if (itemState.CompareTo(state) != 0)
                    {
                        if (itemState.states == null)
                            itemState.states = new List<KitchenOrderItemState>();
                        // Quantity, name and product id are refreshed in both branches; the
                        // per-terminal states are merged only when the two state lists are not
                        // equal.
                        if (itemState.states.IsEquals(state.states))
                        {
                            itemState.productQty = state.productQty;
                            itemState.name = state.name;
                            itemState.productId = state.productId;
                        }
                        else
                        {
                            itemState.productQty = state.productQty;
                            itemState.name = state.name;
                            itemState.productId = state.productId;
                            AddItemStatesToInfo(itemState.states, state.states);    
                        }
                    }
                }
            }
            
            // Order-level states are merged only when the update has some, and the target list is
            // created only then.
            if(orderState?.states?.Any() != true)
                return;

            if (currentStateInfo.states == null)
                currentStateInfo.states = new List<KitchenOrderState>();
            AddStatesToInfo(currentStateInfo.states, orderState.states);
        }
    }
}
