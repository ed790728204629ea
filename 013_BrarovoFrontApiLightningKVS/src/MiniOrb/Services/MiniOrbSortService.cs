/*
 * Fills a display model with one page of orders taken from another model. The source orders are
 * sorted by MiniOrbDateShown, and the page is cut out using the source's Limit.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services;

public class MiniOrbSortService : IMiniOrbSortService
{
    private readonly Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger;

    public MiniOrbSortService(Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Clear empties the existing list object, which also affects any other holder of that
    /// reference, before a new list replaces it.
    /// </summary>
    private void ResetAndFilterOrders(MiniOrbDataDto data, MiniOrbDataDto kvsData, int page)
    {
        data.OrderList.Clear();
        data.OrderList = GetOrdersByPage(kvsData, page);
    }


    public void GetSortedOrders(MiniOrbDataDto data, MiniOrbDataDto kvsData, int page)
    {
        ResetAndFilterOrders(data, kvsData, page);
        logger.Info($"[MiniOrbSortHelper.{nameof(this.GetSortedOrders)}] Get only normal orders count = {data.OrderList.Count}");
    }

    private List<MiniOrbOrderDto> GetOrdersByPage(MiniOrbDataDto kvsData, int page)
    {
        logger.Info($"Need take top {kvsData.Limit} orders from page {page}. Pages count {kvsData.PagesCount}");
        logger.Info($"Sorting {kvsData.OrderDtos.Count} orders by MiniOrbDateShown.");

        Stopwatch sw = null;
        if (logger.IsTraceEnabled)
        {
            sw = Stopwatch.StartNew();
        }

        // The sort is ascending and stable, so orders with equal MiniOrbDateShown keep the
        // dictionary's enumeration order.
        var listOfOrders = kvsData.OrderDtos.Values.OrderBy(order => order.MiniOrbDateShown).ToList();
        sw?.Stop();
        logger.Trace($"Get sorted orders end {sw?.ElapsedMilliseconds}");
        // Pages are zero-based. For example, page 2 with Limit 10 skips 20 orders and takes up to
        // 10. A page past the end, or a Limit of 0, yields an empty list.
        var pageOrders = listOfOrders.Skip(page * kvsData.Limit).Take(kvsData.Limit).ToList();
        logger.Info($"Took orders count {pageOrders.Count}:");
        sw?.Restart();
        foreach (var order in pageOrders)
        {
            logger.Info($"Order ID: {order.Id}, MiniOrbDateShown: {order.MiniOrbDateShown}, " +
                              $"MiniOrbBumpTime: {order.MiniOrbBumpTime}");
        }
        sw?.Stop();
        logger.Trace($"Log orders took end {sw?.ElapsedMilliseconds}");
        
        return pageOrders;
    }
}
