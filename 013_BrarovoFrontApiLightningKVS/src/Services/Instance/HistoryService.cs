/*
 * Builds and steps through a per-terminal history of finished kitchen orders. AddHistoryOrders
 * works as a toggle: a non-empty list is cleared, while an empty one is filled from the balancer
 * plugin's last orders. Each order is mapped to a done DTO, trimmed to the plugin's items and
 * reordered so group owners precede their members. The caller keeps that list and passes it back,
 * while kvsData.HistoryDtos holds the orders currently shown, keyed from 0. CheckHistory finds the
 * index of the shown order, ChangeCurrentHistory moves it by a step with wrap-around, and
 * AddHistoryData expands a grouped order into its whole group.
 */
namespace Brarovo.Front.Api.LightningKVS.Services.Instance;

using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using KitchenItemProductDto = Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder.KitchenItemProductDto;

public class HistoryService : IHistoryService
{
    private readonly ILog logger;

    private readonly ISettingsKvs settingsGlobal;

    private readonly IOperationService operationService;

    private readonly IBalancerPluginService routePluginService;

    private readonly IExternalDataService externalDataHelper;

    private readonly IKitchenMapperService kitchenMapper;

    /// <summary>
    /// Not readonly because ChangeSettingsKvs can replace it, and AddHistoryOrders reads it on each
    /// call for the debug delay and the DTO update.
    /// </summary>
    private ISettingsFrontKvs settingsKvs;

    private readonly IStorageService storageService;

    public HistoryService(
        ISettingsKvs settingsGlobal, ILog logger,
        IOperationService operationService,
        IBalancerPluginService routePluginService,
        IExternalDataService externalDataHelper, IKitchenMapperService kitchenMapper,
        ISettingsFrontKvs settingsKvs,
        IStorageService storageService)
    {
        this.settingsGlobal = settingsGlobal;
        this.logger = logger;
        this.operationService = operationService;
        this.routePluginService = routePluginService;
        this.externalDataHelper = externalDataHelper;
        this.kitchenMapper = kitchenMapper;
        this.settingsKvs = settingsKvs;
        this.storageService = storageService;
    }

    public void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs)
    {
        settingsKvs = newSettingsKvs;
    }

    public bool AddHistoryOrders(List<KvsOrderDto> historyDtos, KvsDataDto kvsData)
    {
        // A null list becomes a new local list, so the caller's reference stays null and the
        // loaded orders reach it only through kvsData.HistoryDtos.
        if (historyDtos == null)
        {
            historyDtos = new List<KvsOrderDto>();
        }
        
        if (kvsData == null)
        {
            return false; 
        }
        
        // A list that already holds history means the history is open, so it is cleared, the shown
        // entries are dropped and true is returned without loading anything.
        if (historyDtos.Any())
        {
            if (settingsKvs.FrontSettings.DebugHiistoryClear)
            {
                logger.Info("[HistoryService|AddHistoryOrders] Sleep 3 seconds for debug");
                Thread.Sleep(3000);
            }
            
            historyDtos.Clear();
            kvsData.HistoryDtos = null;
            return true;
        }

        // A HistoryCount of 0 turns history off; otherwise it caps how many recent orders the
        // plugin returns for this terminal code.
        if (settingsGlobal == null || settingsGlobal.HistoryCount == 0)
        {
            return false;
        }
        
        var result = routePluginService.GetLastOrders(kvsData.TerminalSettings.Code, settingsGlobal.HistoryCount);
        if (result == null)
        {
            return false;
        }

        if (result.error)
        {
            logger.Error("Error get data for history from routing");
            return false;
        }

        if (result.orders == null || !result.orders.Any())
        {
            return false;
        }

        // Newest state change first; orders whose state or change time is null come last, since
        // the default comparer ranks null below any value.
        foreach (var order in result.orders.OrderByDescending(order => order.state?.changed))
        {
            try
            {
                // Orders the operation service does not return are skipped.
                var kitchenOrder = operationService.TryGetKitchenOrderById(order.orderId);
                if (kitchenOrder == null)
                {
                    continue;
                }

                var allExternalData = externalDataHelper.GetAllOrderExternalData(kitchenOrder);

                var odata = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderData>(
                    kitchenOrder.Id, allExternalData, "Brarovo.Front.Api.KDSBalancePlugin.Data");
                var createDate  =   externalDataHelper.GetKitchenOrderDateTimeValue(kitchenOrder.Id, allExternalData, "CreateTime");

                logger.Info($"Found order \"{kitchenOrder.Id}\" with number \"{kitchenOrder.Number}\" for add to history");

                var orderCashed = storageService.GetOrderInfo(kitchenOrder.Id);
                var kvsOrder    = kitchenMapper.KitchenOrderMapToDto(kitchenOrder, orderCashed, null, kvsData.TerminalSettings);

                if (kvsOrder == null)
                {
                    continue;
                }

                kvsOrder.AllExternalData = allExternalData;
                kvsOrder.IsDone     = true;

                if (createDate != null)
                {
                    kvsOrder.CreateDate = createDate.Value;
                }

                kitchenMapper.UpdateOrderDtoForKvsInstance(kitchenOrder, kvsOrder, kvsData.TerminalSettings, orderCashed, settingsKvs);

                if (odata is { paid: true })
                {
                    kvsOrder.OrderStatus = "Оплачен";
                }

                if (odata != null)
                {
                    kvsOrder.RoutingData = kitchenMapper.RoutingDataMapToDto(odata);
                }

                // Keeps only the mapped items whose Id appears among the items the plugin returned
                // for this order, preserving the mapped order.
                var products = new List<KitchenItemProductDto>();
                foreach (var product in kvsOrder.Items)
                {
                    if (product == null)
                    {
                        continue;
                    }

                    if (order.items.Any(item => item.id == product.Id))
                    {
                        products.Add(product);
                    }
                }

                kvsOrder.Items.Clear();
                kvsOrder.Items.AddRange(products);
                
                logger.Info($"Add order \"{kvsOrder.Id}\" with number \"{kvsOrder.OrderNumber}\" to history list");
                historyDtos.Add(kvsOrder);
            }
            catch (EntityNotFoundException ex)
            {
                logger.Error(ex.ToString());
            }
        }
                
        // Reorders into groups: an order that others name in GroupId becomes owner and is followed
        // by them in CreateDate order, a member whose owner is in the list waits for it, and any
        // other order stands alone. Example: [B, D, A, C] with A owning B and C gives [D, A, B,
        // C].
        var addedGroupIds = new List<KvsOrderDto>();
        foreach (var orderDto in historyDtos)
        {
            if (addedGroupIds.Contains(orderDto))
            {
                continue;
            }

            var groupOrders = historyDtos.Where(order => order.GroupId == orderDto.Id && order != orderDto)
                .OrderBy(a => a.CreateDate);
            if (groupOrders.Any())
            {
                orderDto.IsOwnerGroup = true;
                addedGroupIds.Add(orderDto);
                addedGroupIds.AddRange(groupOrders);
            }
            else if (!historyDtos.Any(order => order.Id == orderDto.GroupId))
            {
                addedGroupIds.Add(orderDto);
            }
        }

        historyDtos.Clear();
        historyDtos.AddRange(addedGroupIds);
        
        if (historyDtos == null || !historyDtos.Any())
        {
            return false;
        }

        // An existing dictionary is kept, and TryAdd in AddHistoryData does not replace keys it
        // already holds.
        kvsData.HistoryDtos ??= new ConcurrentDictionary<int, KvsOrderDto>();
        // Shows the first entry of the reordered list, together with its group if it has one.
        AddHistoryData(historyDtos, historyDtos[0], kvsData);
        return true;
    }

    /// <summary>
    /// Returns whether the order shown at key 0 is in the list, with its index in indexCurrent, or
    /// -1 when it is not.
    /// </summary>
    public bool CheckHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, out int indexCurrent)
    {
        indexCurrent = -1;

        if (historyDtos == null)
        {
            return false;
        }

        if (!historyDtos.Any() && historyDtos.Count <= 1 && !kvsData.HistoryDtos.Any())
        {
            return false;
        }
        
        // Key 0 holds the first shown order, which for an expanded group is the owner.
        indexCurrent = historyDtos.IndexOf(kvsData.HistoryDtos[0]);
        if (indexCurrent >= 0)
        {
            return true;
        }
        return false;
    }

    public void ChangeCurrentHistory(List<KvsOrderDto> historyDtos, KvsDataDto kvsData, int pos, int indexCurrent)
    {
        // When a whole group is shown and the step is forward, counting starts from the last shown
        // member, so the step moves past the group rather than into it. Example: a group shown at
        // indices 2 to 4 with pos 1 starts from 4 and lands on 5.
        if (kvsData.HistoryDtos.Count > 1 && pos > 0)
        {
            indexCurrent = historyDtos.IndexOf(kvsData.HistoryDtos[kvsData.HistoryDtos.Count - 1]);
        }
        indexCurrent += pos;
        // Wraps around: with 5 orders, index 4 plus 1 gives 0, and index 0 minus 1 gives 4.
        if (indexCurrent >= historyDtos.Count)
        {
            indexCurrent = 0;
        }

        if (indexCurrent < 0)
        {
            indexCurrent = historyDtos.Count - 1;
        }

        // Cleared first because TryAdd keeps any key already present.
        if (kvsData.HistoryDtos.Any())
        {
            kvsData.HistoryDtos.Clear();
        }

        var order = historyDtos[indexCurrent];
        AddHistoryData(historyDtos, order, kvsData);
    }

    /// <summary>
    /// An owner brings itself and its members, and a member brings its owner and fellow members;
    /// the filter keeps the list order, so after the reordering in AddHistoryOrders the owner lands
    /// at key 0.
    /// </summary>
    private void AddHistoryData(List<KvsOrderDto> historyDtos, KvsOrderDto order, KvsDataDto kvsData)
    {
        var group = order.IsOwnerGroup
            ? historyDtos
                .Where(x =>
                            (x.GroupId == order.Id)
                            || x.Id == order.Id)
                .ToList()
            : order.GroupId.HasValue
                ? historyDtos
                    .Where(x =>
                                (x.GroupId == order.GroupId)
                                || x.Id == order.GroupId)?
                    .ToList()
                : null;

        if (group is { Count: > 1 } && group != null)
        {
            // Members whose owner is absent from the list are not expanded, and only the given
            // order is shown.
            if (!group.Any(orderGroup => orderGroup.IsOwnerGroup))
            {
                kvsData.HistoryDtos.TryAdd(0, order);
                return;
            }
            var i = 0;
            foreach (var orderGroup in group)
            {
                // Keys run 0, 1, 2 in list order, which CheckHistory and ChangeCurrentHistory rely
                // on to find the first and last shown entries.
                kvsData.HistoryDtos.TryAdd(i, orderGroup);
                i++;
            }
            return;
        }

        kvsData.HistoryDtos.TryAdd(0, order);
        return;
    }
}
