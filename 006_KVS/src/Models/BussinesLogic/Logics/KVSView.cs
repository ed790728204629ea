/*
 * Keeps the display state of one order-screen terminal and turns it into a window model that it
 * hands to the ViewAction delegate. Text commands, error reports, component-checker events and
 * remote calls each update the shared fields, mostly under lockOrders, and then call
 * InternalViewUpdate. InternalViewUpdate refills the order lists from kvsData when asked, then
 * runs KVSPartsWindow. KVSPartsWindow builds the grid in this order: active parts, a parked-page
 * row, selection, history row and counters. Parked pages and history pages are cut so that a group
 * of parts sharing an Id, or linked through IsMulti, is not split across the edge of a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using FrontLightning.Common.Communication.Interfaces;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Helpers;
using KVS.Models.Interfaces;
using LoadingStatus.Checker;
using LoadingStatus.Helpers;
using LoadingStatus.Helpers.Enums;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Window;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using BackgroundColors = Brarovo.Front.Api.Lightning.Domain.Entities.BackgroundColors;

namespace KVS.Models.BussinesLogic.Logics
{
    /// <summary>
    /// The grid size comes from zoom, which is Columns by Rows cells. Each DTO expands into one or
    /// more Order parts, and each part fills one cell. Public members return ids or notices and
    /// change selection, paging or held-scroll mode. A later rebuild then shows the result.
    /// </summary>
    public class KVSView
    {
        private readonly IFrontLightnSettings frontSettings;
        private readonly ILog logger;
        private WindowBase window;
        private bool changeGrid;
        /// <summary>
        /// Holds the pending terminal status text from a ChangeTerminalStatus message, or
        /// kvsData.IsActive as "True" or "False". KVSPartsWindow clears it after each build.
        /// </summary>
        private string status;
        /// <summary>
        /// Holds the pending arrow step for the selection, where a positive value moves to higher
        /// indexes. SetSelected resets it to 0 after applying it. In held-scroll mode, SetSelected
        /// reverses its sign first, and KVSOrders reads it before that reversal.
        /// </summary>
        private int changeActiveOrder;
        /// <summary>
        /// Holds the pending history step. A value of 1 moves one page forward, any other non-zero
        /// value moves one page back, and 0 means no step. ChangeCurrentPartForHistory resets it.
        /// </summary>
        private int changeHistoryOrder;
        private KvsDataDto kvsData;
        /// <summary>
        /// Holds a flat index over all parked pages in all blocks, counted in order. A value of -1
        /// means no page is chosen yet, so KVSOrders starts at the first page.
        /// </summary>
        private int currentParkedPage;
        private int currentHistoryPage;
        private Zoom zoom;
        private bool changeStatus;


        /// <summary>
        /// Stays null until the first UpdateRemoteControllerStatus call. After that, only a change
        /// in value triggers a rebuild.
        /// </summary>
        private bool? comConnectionStatus;
        private bool comConnectionError;
        private string average;
        private bool changeAverage;
        private int tryCount;
        /// <summary>
        /// Holds the last arrow value recorded while history exists. ChangeCurrentPartForHistory
        /// moves the page only while this is non-zero, and clears it on every call.
        /// </summary>
        private int HistoryCommand;
        private string mainTerminal;
        private bool changeMainTerminal;
        private readonly IErrorParser errorParser;
        private int retriesCount;

        /// <summary>
        /// Holds the status sent in PluginStatus messages. Together with kvsStatusDto, which the
        /// component checker fills, it decides between showing the error message and showing the
        /// component status list.
        /// </summary>
        private PluginStatusDto pluginStatusDto;
        private PluginStatusDto kvsStatusDto;
        private readonly IComponentChecker<IComponentDefinitionState> checker;
        private readonly IEventViewerHelper eventViewerHelper;

        private bool touchScreenDisabled;
        private bool touchScreenDisableHavePriority;
        /// <summary>
        /// Set by ChangeActiveTouchScreen. It is used only when the terminal settings do not force
        /// the touch screen off. When it is null, the value comes from frontSettings.
        /// </summary>
        private bool? touchScreenRemoteChangedValue;
        private readonly ICanDisableComPort comPortDisabler;
        private bool showingHistoryIsEmpty;
        private bool hidingErrorWithTimer;
        private bool showingOldOrdersError;
        private bool isNeedHidingErrorHistory;
        /// <summary>
        /// Stays true while the old-orders notice must be included in every build.
        /// HideOldOrdersError clears it, and showing the empty-history notice clears it too.
        /// </summary>
        private bool isNeedShowErrorOldOrders;

        /// <summary>
        /// Holds the Ids of the visible parts in the active group. An empty list means nothing is
        /// selected, and SetSelected then picks the first visible part. GetOrderToBump,
        /// GetOrderParkingInfos and GetOrderForSkipingInfos read only its first entry.
        /// </summary>
        private List<Guid> selectedKvsId = new List<Guid>();
        private readonly string kvsName = string.Empty;
        public bool IsHeldScroll { get; set; }
        /// <summary>
        /// Guards the order lists, the selection, paging and the window. Monitor locks are
        /// re-entrant, so the nested InternalViewUpdate calls made by HideOldOrdersError,
        /// GetOrderToBump and others on the same thread do not block.
        /// </summary>
        private readonly object lockOrders = new object();
        private List<KvsOrderDto> orders = new List<KvsOrderDto>();
        private List<KvsOrderDto> parkedOrders = new List<KvsOrderDto>();
        private List<KvsOrderDto> historyOrders = new List<KvsOrderDto>();
        private InfoHelper infoHelper;
        private event IAgent.AgentEventHandler ViewAction;
        private string terminalName = string.Empty;
        private string exceptionMessage = string.Empty;
        /// <summary>
        /// Holds parts of a kitchen-mode group whose bump was deferred. KVSOrders removes them from
        /// the active grid so that the rest of the group moves into view. It drops an entry as soon
        /// as that part is no longer laid out.
        /// </summary>
        private List<Order> bumpingOrderParts = new List<Order>();
        /// <summary>
        /// Holds the history parts from the last FillHistoryOrders call. IsAllHistoryShown rebuilds
        /// the pages from this list to find the last page.
        /// </summary>
        private List<Order> currentHistory = new List<Order>();
        public bool LoadingHistory { get; set; }

        public bool EnabledHidingErrorWithTimer { get; set; }

        /// <summary>
        /// True only when both status DTOs exist, both have at least one component, and every
        /// component is Success or SuccessWithWarnings. A null DTO, an empty array or any other
        /// status makes it false. While it is false, PluginStatus messages are still accepted and
        /// ProcessingErrors is ignored.
        /// </summary>
        private bool LoadingStatusIsSuccess =>
            pluginStatusDto != null && kvsStatusDto != null &&
            pluginStatusDto.ComponentStatuses.Length != 0 &&
            pluginStatusDto.ComponentStatuses.All(s =>
                s.Status == Status.Success || s.Status == Status.SuccessWithWarnings) &&
            kvsStatusDto.ComponentStatuses.Length != 0 &&
            kvsStatusDto.ComponentStatuses.All(s => s.Status == Status.Success ||
                                                    s.Status == Status.SuccessWithWarnings);


        /// <summary>
        /// The checker subscription is made here, so Changed events can trigger rebuilds from the
        /// start. window starts as a plain WindowBase, so every "window is KVSParts" branch is
        /// skipped until the first KVSPartsWindow result is stored.
        /// </summary>
        public KVSView(IComponentChecker<IComponentDefinitionState> checker, IFrontLightnSettings frontSettings, IAgent.AgentEventHandler action, string kvsName, IErrorParser errorParser, IEventViewerHelper eventViewerHelper, ICanDisableComPort comPortDisabler, ILog logger)
        {
            infoHelper = new InfoHelper(frontSettings);
            this.checker = checker;
            this.frontSettings = frontSettings;
            this.kvsName = kvsName;
            ViewAction = action;
            window = new WindowBase();
            this.logger = logger;
            this.errorParser = errorParser;
            this.eventViewerHelper = eventViewerHelper;
            this.checker.Changed += Checker_Changed;
            this.comPortDisabler = comPortDisabler;
        }

        /// <summary>
        /// Runs on whichever thread raises Changed. It takes lockOrders so the status swap and the
        /// rebuild cannot interleave with message processing.
        /// </summary>
        private void Checker_Changed(IComponentChecker<IComponentDefinitionState> sender)
        {
            lock (lockOrders)
            {
                kvsStatusDto = ComponentDefinitionStateHelper.FillPluginStatusDto(sender.ComponentStates.ToArray());
                InternalViewUpdate();
            }
        }

        /// <summary>
        /// Отдает данные для отправки на клиент JSON формате Клиенту
        /// </summary>
        /// <returns>JSON в  формате Клиенту с данными заказов</returns>
        private List<Order> KVSOrders()
        {
            // count is the grid capacity; for example, 4 columns and 2 rows give 8 cells. zoom
            // must already be set, which KVSPartsWindow ensures before calling this method.
            var count = zoom.Columns * zoom.Rows;
            var allRows = new List<KvsOrderDto>();
            allRows.AddRange(orders);
            // The settings decide how many rows one order block may use for this grid size. The
            // value is 9 when no settings object was given.
            var maxRows = frontSettings?.GetMaxRowsInBlock(zoom.Columns * zoom.Rows) ?? 9;
            var allShowOrders = new List<Order>();
            var ret = new List<Order>();

            // FillOrder can split one DTO into several parts. ret therefore holds parts in the
            // order of the active list, with the parts of each DTO kept together.
            foreach (var fullRow in allRows)
            {
                ret.AddRange(infoHelper.FillOrder(kvsData, fullRow, maxRows));
            }

            allShowOrders.AddRange(ret);

            var park = new List<Order>();
            if (parkedOrders?.Count > 0)
            {
                foreach (var parkRow in parkedOrders?.ToList() ?? new List<KvsOrderDto>())
                {
                    park.AddRange(infoHelper.FillOrder(kvsData, parkRow, maxRows));
                }
            }

            // allShowOrders holds every active part followed by every parked part, before any
            // trimming. ClearLastOrderWithBreak uses it to see whether a group continues past the
            // last shown part.
            allShowOrders.AddRange(park);
            // The deferred-bump list is first narrowed to the parts still present in ret, then
            // those parts are removed from ret. For example, if parts 1 and 2 of a 3-part group
            // were deferred, ret now starts that group at part 3.
            if (bumpingOrderParts.Any())
            {
                bumpingOrderParts = bumpingOrderParts.Where(o => ret.Any(r => r.Id == o.Id && r.CurrentPart == o.CurrentPart)).ToList();
                ret = ret.Where(o => !bumpingOrderParts.Any(p => p.Id == o.Id && p.CurrentPart == o.CurrentPart)).ToList();
            }

            // A blank cell is inserted before truncation, so the blank can push the last part of
            // the grid out of view.
            InsertEmptyOrder(ref ret);

            if (ret.Count > count)
            {
                ret = ret.Take(count).ToList();
            }

            // Outside held-scroll mode, the parked row always restarts at its first page.
            if (!IsHeldScroll)
            {
                currentParkedPage = -1;
            }

            // Only applies when the terminal is not a kitchen terminal: a group cut at the end of
            // the grid is removed completely. When parked parts exist and scroll is held, this is
            // always checked. Otherwise it is checked only when the first and last shown parts
            // belong to different groups, so a single group that fills the whole grid stays on
            // screen even if it is cut.
            if (!(kvsData?.TerminalSettings.IsKitchen ?? false) && ret.Count > 1)
            {
                if (park.Count > 0 && IsHeldScroll)
                {
                    ret = ClearLastOrderWithBreak(ret, allShowOrders);
                }
                else
                {
                    var firstPart = ret.First();
                    var lastPart = ret.Last();
                    if (lastPart.Id != firstPart.Id && !lastPart.IsMulti(firstPart))
                    {
                        ret = ClearLastOrderWithBreak(ret, allShowOrders);
                    }
                }
            }

            // parkCount is the number of cells the parked row may use. It stays one full row
            // unless active parts fill more than one row. In that case it becomes the number of
            // free cells, clamped between ceil(Columns/2) and Columns.
            if (park.Count > 0)
            {
                var parkCount = zoom.Columns;
                if (ret.Count > zoom.Columns)
                {
                    var half = (int)Math.Ceiling(zoom.Columns / 2.0);
                    // Worked example with 4x2 cells and 7 active parts: 8 - 7 = 1 free cell, which
                    // is raised to half = 2. Then 7 > 8 - 2, so one part is cut from a copy. If
                    // that cut splits a group, the group is dropped from the copy, and the parked
                    // count becomes 8 minus the copy size, capped at 4.
                    var lastRow = count - ret.Count;
                    if (lastRow < half)
                    {
                        lastRow = half;
                    }

                    if (lastRow > zoom.Columns)
                    {
                        lastRow = zoom.Columns;
                    }

                    parkCount = lastRow;
                    if (ret.Count > (count - parkCount))
                    {
                        var repres = new List<Order>();
                        repres.AddRange(ret);
                        // repres is a new list, so ret itself is not shortened here; only
                        // parkCount is computed. The actual trimming of ret happens when the
                        // parked page is appended.
                        var copy = repres;
                        var lastI = copy.Count + parkCount - count;
                        copy.RemoveRange(copy.Count - lastI, lastI);
                        copy = ClearLastOrderWithBreak(copy, allShowOrders);
                        var newParkedCount = count - copy.Count;
                        parkCount = newParkedCount > zoom.Columns ? zoom.Columns : newParkedCount;
                    }
                }

                // Outside held-scroll mode, only one page is built, because only the first page
                // can be shown. Page size is parkCount, and a parked group that fills a whole page
                // is paged at full grid size (count).
                var copysPrake = FillParkedOrdersPages(park, parkCount, count, IsHeldScroll ? null : 1);

                var currentPage = new List<Order>();
                var sumPage = copysPrake.Sum(ops => ops.Count);
                // The page index can point past the pages that exist after orders changed. In that
                // case it falls back to the first page.
                if (sumPage <= currentParkedPage)
                {
                    currentParkedPage = -1;
                }

                if (currentParkedPage == -1)
                {
                    if (copysPrake.Count > 0)
                    {
                        currentPage = copysPrake.First().First().ToList();
                        currentParkedPage = 0;
                    }
                }
                else
                {
                    currentPage = GetPageByIndex(currentParkedPage, copysPrake, out _, out _).ToList();
                }

                // In held-scroll mode, an arrow step changes parked page only when the selection
                // sits at the edge of the page. A positive step checks the page's first part and a
                // negative step checks its last part. SetSelected later applies the step within
                // the page with its sign reversed.
                if (IsHeldScroll)
                {
                    if (changeActiveOrder != 0)
                    {
                        if (currentPage.Count > 0)
                        {
                            var isRightMove = false;
                            if (changeActiveOrder > 0)
                            {
                                isRightMove = selectedKvsId.Contains(currentPage.First().Id);
                            }
                            else if (changeActiveOrder < 0)
                            {
                                isRightMove = selectedKvsId.Contains(currentPage.Last().Id);
                            }

                            if (isRightMove)
                            {
                                GetPageByIndex(currentParkedPage, copysPrake, out var pagesInBlock, out var indexHead);
                                if (changeActiveOrder > 0)
                                {
                                    // A positive step walks forward through the pages of a
                                    // multi-page block. From the block's last page, or from a
                                    // single-page block, it goes to the block before it, wraps to
                                    // the end, and snaps to that block's head. Example with blocks
                                    // [A],[B1,B2],[C] (indexes 0,1,2,3): 1 goes to 2, 2 goes to 0,
                                    // and 0 goes to -1, which wraps to 3.
                                    var isChange = false;
                                    if (pagesInBlock.Count > 1)
                                    {
                                        var i = indexHead + pagesInBlock.Count - 1;
                                        if (currentParkedPage < i)
                                        {
                                            currentParkedPage++;
                                        }
                                        else
                                        {
                                            currentParkedPage = indexHead - 1;
                                            isChange = true;
                                        }
                                    }
                                    else
                                    {
                                        currentParkedPage--;
                                        isChange = true;
                                    }

                                    if (isChange)
                                    {
                                        if (currentParkedPage < 0)
                                        {
                                            currentParkedPage = copysPrake.Sum(p => p.Count) - 1;
                                        }

                                        GetPageByIndex(currentParkedPage, copysPrake, out pagesInBlock, out indexHead);
                                        if (copysPrake.Count > 1)
                                        {
                                            currentParkedPage = indexHead;
                                        }
                                    }
                                }
                                else if (changeActiveOrder < 0)
                                {
                                    // A negative step walks back inside a multi-page block toward
                                    // its head. From the head it jumps to the first page after the
                                    // block, and from a single-page block it goes to the next
                                    // index, wrapping to 0 at the end. With the blocks above: 0
                                    // goes to 1, 1 (the head of B) goes to 3, and 3 wraps to 0.
                                    if (pagesInBlock.Count > 1)
                                    {
                                        if (currentParkedPage > indexHead)
                                        {
                                            currentParkedPage--;
                                        }
                                        else
                                        {
                                            currentParkedPage = indexHead + pagesInBlock.Count;
                                        }
                                    }
                                    else
                                    {
                                        currentParkedPage++;
                                    }

                                    if (currentParkedPage >= copysPrake.Sum(p => p.Count))
                                    {
                                        currentParkedPage = 0;
                                    }
                                }

                                currentPage = GetPageByIndex(currentParkedPage, copysPrake, out _, out _).ToList();
                            }
                        }
                    }
                }

                park = currentPage;
                // The chosen page is appended only in held-scroll mode or when it fits the parked
                // cells. A larger page, such as a big parked group paged at full grid size, is
                // left out. Active parts are cut from the end to make room, and a group cut by
                // that is removed. For example, 8 cells with 7 active and 2 parked parts cut 1
                // active part.
                if (IsHeldScroll || park.Count <= parkCount)
                {
                    var needRemoveCount = ret.Count + park.Count - count;
                    if (needRemoveCount > 0)
                    {
                        ret.RemoveRange(ret.Count - needRemoveCount, needRemoveCount);
                        ret = ClearLastOrderWithBreak(ret, allShowOrders);
                    }

                    ret.AddRange(park);
                }
            }

            // Part numbering and group links are computed over every laid-out part, not only the
            // shown ones. Active parts are checked against the active DTO list and parked parts
            // against the parked DTO list.
            infoHelper.SetNumberOfParts(allShowOrders);
            infoHelper.SetMulti(allShowOrders.Where(o => !o.ParkingTime.HasValue).ToList(), orders);
            infoHelper.SetMulti(allShowOrders.Where(o => o.ParkingTime.HasValue).ToList(), parkedOrders);
            return ret;
        }

        /// <summary>
        /// Получить страницу по индексу, также вернуться страницы, в которых он присутствует и индекс головной страницы
        /// </summary>
        /// <param name="index">искомый индекс</param>
        /// <param name="pages">сгруппированные страницы</param>
        /// <param name="orderPages">страницы с элементом</param>
        /// <param name="indexHead">индекс головной страницы</param>
        /// <returns></returns>
        private Order[] GetPageByIndex(int index, List<List<Order[]>> pages, out List<Order[]> orderPages, out int indexHead)
        {
            // Indexes are counted flat across all blocks in order. If the index is not found, an
            // empty page is returned and the outputs describe the last block. For example, with
            // blocks [X],[Y1,Y2], index 2 returns Y2, indexHead 1 and the two Y pages.
            orderPages = new List<Order[]>();
            indexHead = -1;
            var page = new Order[0];
            var i = -1;
            foreach (var pagesInBlock in pages)
            {
                orderPages = pagesInBlock;
                indexHead = i + 1;
                foreach (var ordersInPage in pagesInBlock)
                {
                    i++;
                    if (i == index)
                    {
                        page = ordersInPage;
                        break;
                    }
                }

                if (i == index)
                {
                    break;
                }
            }

            return page;
        }

        /// <summary>
        /// Returns blocks of pages. A block has more than one page only when one group fills a
        /// whole page window and FillBigOrderPages has to split it. Each window takes count parts
        /// from the current start. renderLimitPages caps the total number of pages, and the
        /// wrap-around join at the end runs only without a cap.
        /// </summary>
        private List<List<Order[]>> FillParkedOrdersPages(List<Order> parked, int count, int maxCountParts, int? renderLimitPages = null)
        {
            var copysPrake = new List<List<Order[]>>();
            if (parked.Any())
            {
                var parkedCommand = parked.Take(count).ToList();
                while (true)
                {
                    // The cap is checked before each new window. Once enough pages exist, the
                    // blocks are rebuilt, keeping exactly renderLimitPages pages in order, and the
                    // loop stops.
                    if (renderLimitPages.HasValue)
                    {
                        if (copysPrake.Count > 0)
                        {
                            if (copysPrake.Sum(l => l.Count) >= renderLimitPages.Value)
                            {
                                var repres = new List<List<Order[]>>();
                                var count1 = 0;
                                foreach (var page in copysPrake)
                                {
                                    var pages = new List<Order[]>();
                                    foreach (var part in page)
                                    {
                                        pages.Add(part);
                                        count1++;
                                        if (count1 == renderLimitPages.Value)
                                        {
                                            break;
                                        }
                                    }

                                    repres.Add(pages);
                                    if (count1 == renderLimitPages.Value)
                                    {
                                        break;
                                    }
                                }

                                copysPrake = repres;
                                break;
                            }
                        }
                    }

                    var firstPart = parkedCommand.First();
                    var lastPart = parkedCommand.Last();
                    // A window that starts and ends in the same group is treated as one group. All
                    // of that group's parked parts are collected and paged at maxCountParts. The
                    // block is skipped if its last part equals the end of the previous block, and
                    // the next window starts after the group's final part.
                    if (firstPart.Id == lastPart.Id || firstPart.IsMulti(lastPart))
                    {
                        var fullOrder = parked.Where(p => p.Id == firstPart.Id || p.IsMulti(firstPart)).ToList();
                        var parts = FillBigOrderPages(fullOrder, maxCountParts);
                        var lastFull = parts.Last().Last();
                        if (copysPrake.Count == 0 || copysPrake.Last().Last().Last() != lastFull)
                        {
                            copysPrake.Add(parts);
                        }

                        var indexEnd = parked.IndexOf(lastFull) + 1;
                        if (indexEnd >= parked.Count)
                        {
                            break;
                        }

                        parkedCommand = parked.GetRange(indexEnd, parked.Count - indexEnd).Take(count).ToList();
                    }
                    else
                    {
                        // In a mixed window, a trailing group that continues past the window is
                        // dropped. The page is then added unless it ends on the same part as the
                        // previous page.
                        var lastPartForCurrentOrderInShowList = parkedCommand.Last(); //the last order part, which we have shown
                        if (PartOrderIsNotLast(lastPartForCurrentOrderInShowList, parked))
                        {
                            parkedCommand = RemoverOrdersAt(lastPartForCurrentOrderInShowList, parkedCommand);
                        }

                        if (copysPrake.Count == 0 || (copysPrake.Last().Last().Last() != parkedCommand.Last()))
                        {
                            copysPrake.Add(new List<Order[]> { parkedCommand.ToArray() });
                        }

                        var lastPartOfPage = parkedCommand.Last();
                        var firstPartOfPage = parkedCommand.First();
                        //if the page does not show the whole order, then we should take the last part of the order
                        var currentLastPart = lastPartOfPage;
                        var richeLastPart = true;
                        // The next window starts at the first part outside the first group, so
                        // pages slide one group at a time and overlap. For example, with
                        // single-part groups A,B,C,D and count 2, the pages are [A,B], [B,C] and
                        // [C,D]. The last window [D] is not added because it ends where the
                        // previous page ended.
                        foreach (var part in parkedCommand)
                        {
                            if (part.Id != firstPartOfPage.Id && !part.IsMulti(firstPartOfPage))
                            {
                                currentLastPart = part;
                                richeLastPart = false;
                                break;
                            }
                        }

                        // When every part belongs to the first group, the next window starts after
                        // the last shown part. The loop ends once the start index passes the end
                        // of the list.
                        var indexEndCurrent = parked.IndexOf(currentLastPart);
                        if (richeLastPart)
                        {
                            indexEndCurrent++;
                        }

                        if (indexEndCurrent >= parked.Count)
                        {
                            break;
                        }

                        parkedCommand = parked.GetRange(indexEndCurrent, parked.Count - indexEndCurrent).Take(count).ToList();
                    }
                }

                // Without a cap, when the first and last blocks are single pages and neither is a
                // full page of one group, the last page is paged again followed by the first page.
                // This makes sliding pages that cross from the end back to the start. Continuing
                // the example: [C,D,A,B] yields [C,D], [D,A] and [A,B]. The last block is replaced
                // with these pages, and [A,B] is dropped because it matches the first page, giving
                // [A,B], [B,C], [C,D], [D,A].
                if (copysPrake.Count > 1 && !renderLimitPages.HasValue)
                {
                    var firstPage = copysPrake.First().ToList(); //head block
                    var lastPags = copysPrake.Last().ToList(); //black block
                    if (firstPage.Count == 1 && lastPags.Count == 1)
                    {
                        var first = firstPage.First().ToList();
                        var last = lastPags.First().ToList();
                        if (first.Count <= count)
                        {
                            if (!(first.Count == count && (first.First().Id == first.Last().Id || first.First().IsMulti(first.Last()))))
                            {
                                if (last.Count <= count)
                                {
                                    if (!(last.Count == count && (last.First().Id == last.Last().Id || last.First().IsMulti(last.Last()))))
                                    {
                                        var newHead = new List<Order>();
                                        newHead.AddRange(last);
                                        newHead.AddRange(first);
                                        var parts = FillParkedOrdersTailPages(newHead, count);
                                        if (parts.Any())
                                        {
                                            copysPrake.RemoveAt(copysPrake.Count - 1);
                                            if (parts.Last().First().Id == first.First().Id && parts.Last().Last().Id == first.Last().Id)
                                            {
                                                parts.RemoveAt(parts.Count - 1);
                                            }

                                            foreach (var part in parts)
                                            {
                                                copysPrake.Add(new List<Order[]> { part });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return copysPrake;
        }

        /// <summary>
        /// Uses the same sliding-window rule as the mixed branch of FillParkedOrdersPages, without
        /// special handling for big groups. The input list is shortened to the next start after
        /// each page. A page ending on the same part as the previous one is not added again.
        /// </summary>
        private List<Order[]> FillParkedOrdersTailPages(List<Order> parked, int count)
        {
            var copysPrake = new List<Order[]>();
            if (parked.Any())
            {
                var parkedCommand = parked.Take(count).ToList();
                while (true)
                {
                    var lastPartOfPage = parkedCommand.Last(); //the last order part, which we have shown
                    if (PartOrderIsNotLast(lastPartOfPage, parked))
                    {
                        parkedCommand = RemoverOrdersAt(lastPartOfPage, parkedCommand);
                    }

                    if (copysPrake.Count == 0 || (copysPrake.Last().Last() != parkedCommand.Last()))
                    {
                        copysPrake.Add(parkedCommand.ToArray());
                    }

                    var lastPartAtParkedPage = parkedCommand.Last();
                    var firstPartAtParkedPage = parkedCommand.First();

                    //if the page does not show the whole order, then we should take the last part of the order
                    var currentLastPart = lastPartAtParkedPage;
                    var richeLastPart = true;
                    foreach (var part in parkedCommand)
                    {
                        if (part.Id != firstPartAtParkedPage.Id && !part.IsMulti(firstPartAtParkedPage))
                        {
                            currentLastPart = part;
                            richeLastPart = false;
                            break;
                        }
                    }

                    var indexEndCurrent = parked.IndexOf(currentLastPart);
                    if (richeLastPart)
                    {
                        indexEndCurrent++;
                    }

                    if (indexEndCurrent >= parked.Count)
                    {
                        break;
                    }

                    parked = parked.GetRange(indexEndCurrent, parked.Count - indexEndCurrent);
                    parkedCommand = parked.Take(count).ToList();
                }
            }

            return copysPrake;
        }

        /// <summary>
        /// Splits one group's parts into pages of at most maxCountParts. Each continuation page
        /// normally restarts at the first part with the Id of the next unshown part, so a DTO cut
        /// by the page edge is shown whole. Example with A1,A2,B1,B2,B3 and a limit of 3:
        /// [A1,A2,B1], then [B1,B2,B3].
        /// </summary>
        private List<Order[]> FillBigOrderPages(List<Order> parkedOrder, int maxCountParts)
        {
            var parts = new List<Order[]>();
            if (parkedOrder.Any())
            {
                var showParts = parkedOrder.Take(maxCountParts).ToList();
                var endOfOrder = parkedOrder.Last();
                var lastShow = showParts.Last();
                parts.Add(showParts.ToArray());
                while (endOfOrder != lastShow)
                {
                    var currentIndex = parkedOrder.IndexOf(lastShow) + 1;
                    var nextPart = parkedOrder[currentIndex];
                    var startPart = parkedOrder.First(e => e.Id == nextPart.Id);

                    // If a page already starts at that first part, restarting there would repeat
                    // the same page. The page therefore starts at the next part itself. For
                    // example, A1 to A5 with a limit of 2 gives [A1,A2], [A3,A4], [A5].
                    if (parts.Any(p => p.First() == startPart))
                    {
                        currentIndex = parkedOrder.IndexOf(nextPart);
                        showParts = parkedOrder.GetRange(currentIndex, parkedOrder.Count - currentIndex).ToList();
                    }
                    else
                    {
                        currentIndex = parkedOrder.IndexOf(startPart);
                        showParts = parkedOrder.GetRange(currentIndex, parkedOrder.Count - currentIndex);
                    }

                    showParts = showParts.Take(maxCountParts).ToList();
                    parts.Add(showParts.ToArray());
                    lastShow = showParts.Last();
                }
            }

            return parts;
        }

        /// <summary>
        /// Проверить нужно ли убрать в конце страницы часть заказа
        /// </summary>
        /// <param name="showParts">Части заказа, которые показаны на странице</param>
        /// <param name="allParts">Все части полного заказа</param>
        /// <returns>Отредактированный список, в котором последний заказ является последним на странице</returns>
        private List<Order> ClearLastOrderWithBreak(List<Order> showParts, List<Order> allParts)
        {
            var ret = showParts;
            // An empty list is returned unchanged. For example, if the shown list is [A1,B1,B2]
            // and allParts continues with B3, the B group is cut, so the result is [A1].
            if (showParts.Count > 0)
            {
                var part = showParts.Last();
                if (PartOrderIsNotLast(part, allParts))
                {
                    ret = RemoverOrdersAt(part, showParts);
                }
            }

            return ret;
        }

        /// <summary>
        /// Отстает ту часть списка, которая присутствует в элемента
        /// </summary>
        /// <param name="part">элемент заказа</param>
        /// <param name="showParts">выводимый список заказов</param>
        /// <returns></returns>
        private List<Order> RemoverOrdersAt(Order part, List<Order> showParts)
        {
            // The cut is made at the first occurrence of the group in the list, so the result can
            // be empty when the group starts at index 0. Every caller here passes the list's own
            // last element, so First always finds a match.
            var lastPartInShowList =
                showParts.First(e => e.Id == part.Id || e.IsMulti(part)); //part for current order
            var index = showParts.IndexOf(lastPartInShowList); //index part for current order
            return showParts.Take(index).ToList();
        }

        /// <summary>
        /// Проверяет является ли <paramref name="partOrder"/> последним в выбранном списке. Если да, то может быть какая-то часть данного заказа не отобразилась из-за выборки, 
        /// поэтому нужно удалить заказы.
        ///
        /// Представим последовательно заказы 1, 1, 2, 2, 3, 4. Где 1, 2, 4 - id заказа, а 1, 1, 2, 2 - части заказа. Если вышло так, что отрендерели последний элемент в списке
        /// заказов, 2, то 3ий заказ не отобразится, потому как его не дошло до списка отрендеренных. Собственно, поэтому очень важно об этом помнить, потому как это влияет
        /// на все остальные процессы.  
        /// </summary>
        /// <param name="partOrder">заказ</param>
        /// <param name="allParts">список всех заказов частей заказов </param>
        /// <returns></returns>
        private bool PartOrderIsNotLast(Order partOrder, List<Order> allParts)
        {
            var haveOtherPartAfter = false;
            // A part not found in allParts gives IndexOf -1. The index becomes 0, so the part is
            // compared with the first element of allParts.
            var index = allParts.IndexOf(partOrder) + 1;
            if (index < allParts.Count)
            {
                var nextPart = allParts[index];
                haveOtherPartAfter = partOrder.Id == nextPart.Id || partOrder.IsMulti(nextPart);
            }

            return haveOtherPartAfter;
        }

        /// <summary>
        /// Отдает данные для отправки истории заказов на клиент JSON формате Клиенту
        /// </summary>
        /// <returns>JSON в  формате Клиенту с данными истории заказов</returns>
        private List<Order> FillHistoryOrders()
        {
            // An empty or missing history also resets the page and the cached history, so
            // IsAllHistoryShown then treats all history as shown.
            if (historyOrders == null || !historyOrders.Any())
            {
                currentHistory = new List<Order>();
                currentHistoryPage = 0;
                return new List<Order>();
            }

            var maxRows = frontSettings?.GetMaxRowsInBlock(zoom.Columns * zoom.Rows) ?? 9;
            var allOrders = new List<Order>();
            foreach (var row in historyOrders)
            {
                allOrders.AddRange(infoHelper.FillOrder(kvsData, row, maxRows));
            }

            infoHelper.SetNumberOfParts(allOrders);
            infoHelper.SetMulti(allOrders);
            currentHistory = allOrders;
            // History takes one row, so paging is needed only when there are more parts than
            // columns. Otherwise all parts are returned and the page resets to 0.
            if (allOrders?.Count > zoom?.Columns)
            {
                allOrders = ChangeCurrentPartForHistory(allOrders);
            }
            else
            {
                currentHistoryPage = 0;
            }

            return allOrders;
        }

        private List<Order> ChangeCurrentPartForHistory(List<Order> ret)
        {
            var orders = new List<Order>();
            // Pages have a width of one row, falling back to 4 columns, and are built with the
            // same group rule as big parked orders. For example, 7 single-part entries in 4
            // columns give pages of 4 and 3.
            var cols = zoom?.Columns ?? 4;
            var orderPages = FillBigOrderPages(ret, cols);
            if (orderPages.Count > 0)
            {
                if (HistoryCommand != 0)
                {
                    // A command recorded without a step, such as an arrow pressed at an edge,
                    // returns to page 0. Steps are clamped to the first and last page, with no
                    // wrap-around.
                    if (changeHistoryOrder == 0)
                    {
                        currentHistoryPage = 0;
                    }
                    else if (changeHistoryOrder == 1)
                    {
                        currentHistoryPage += 1;
                        if (currentHistoryPage >= orderPages.Count)
                        {
                            currentHistoryPage = orderPages.Count - 1;
                        }
                    }
                    else
                    {
                        currentHistoryPage -= 1;
                        if (currentHistoryPage < 0)
                        {
                            currentHistoryPage = 0;
                        }
                    }
                }

                if (orderPages.Count > 0 && currentHistoryPage >= 0 && currentHistoryPage < orderPages.Count)
                {
                    orders = orderPages[currentHistoryPage].ToList();
                }
                else if (orderPages.Count > 0)
                {
                    orders = orderPages.First().ToList();
                    currentHistoryPage = 0;
                }
            }
            else
            {
                currentHistoryPage = 0;
            }

            // Both values are cleared on every call, so a step is applied only once, even when the
            // next rebuild happens for another reason.
            HistoryCommand = 0;
            changeHistoryOrder = 0;

            return orders;
        }

        /// <summary>
        /// Compares the incoming kvsData lists with the lists currently held, by Id. It logs orders
        /// that left both incoming lists as "Remove" and orders that are in neither current list as
        /// "New". An order that only moved between the active and parked lists is not logged.
        /// ToDictionary throws if a list holds the same Id twice.
        /// </summary>
        private void LogOrders()
        {
            if (kvsData == null)
            {
                return;
            }

            var allOrders = new List<KvsOrderDto>();
            if (kvsData.OrderList?.Any() == true)
            {
                allOrders.AddRange(kvsData.OrderList);
            }

            if (kvsData.ParkedOrderList?.Any() == true)
            {
                allOrders.AddRange(kvsData.ParkedOrderList);
            }

            if (orders?.Any() == true)
            {
                allOrders.AddRange(orders);
            }

            if (parkedOrders?.Any() == true)
            {
                allOrders.AddRange(parkedOrders);
            }

            var newNormalOrders = kvsData.OrderList?.ToDictionary(order => order.Id, order => order.OrderNumber) ?? new Dictionary<Guid, string>();
            var newParkedOrders = kvsData.ParkedOrderList?.ToDictionary(order => order.Id, order => order.OrderNumber) ?? new Dictionary<Guid, string>();
            var currentNormalOrders = orders?.ToDictionary(order => order.Id, order => order.OrderNumber) ?? new Dictionary<Guid, string>();
            var currentParkedOrders = parkedOrders?.ToDictionary(order => order.Id, order => order.OrderNumber) ?? new Dictionary<Guid, string>();

            var removeOrder = currentNormalOrders
                .Where(o => !newNormalOrders.ContainsKey(o.Key) && !newParkedOrders.ContainsKey(o.Key))
                .Concat(currentParkedOrders.Where(o => !newNormalOrders.ContainsKey(o.Key) && !newParkedOrders.ContainsKey(o.Key)))
                .ToDictionary(p => p.Key, p => p.Value);

            var newOrders = newNormalOrders
                .Where(o => !currentNormalOrders.ContainsKey(o.Key) && !currentParkedOrders.ContainsKey(o.Key))
                .Concat(newParkedOrders.Where(o => !currentNormalOrders.ContainsKey(o.Key) && !currentParkedOrders.ContainsKey(o.Key)))
                .ToDictionary(p => p.Key, p => p.Value);

            foreach (var order in removeOrder)
            {
                // allOrders lists incoming orders before current ones, so details come from the
                // incoming entry when it exists.
                var foundOrder = allOrders.FirstOrDefault(o => o.Id == order.Key);

                logger.StructureLoggingInfo(
                    "Find {EventType} from UI order {OrderId} for terminal {Terminal} order number {OrderNumber}. "
                    + "SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
                    "Remove",
                    order.Key.ToString(),
                    kvsName,
                    order.Value,
                    Convert.ToString(foundOrder?.OriginName),
                    Convert.ToString(foundOrder?.RoutingData?.Status)
                );
            }

            foreach (var order in newOrders)
            {
                var foundOrder = allOrders.FirstOrDefault(o => o.Id == order.Key);

                logger.StructureLoggingInfo(
                    "Find {EventType} from UI order {OrderId} for terminal {Terminal} order number {OrderNumber}. "
                    + "SalesСhannel:{SalesСhannel}, BalanserStatus:{BalanserStatus}.",
                    "New",
                    order.Key.ToString(),
                    kvsName,
                    order.Value,
                    Convert.ToString(foundOrder?.OriginName),
                    Convert.ToString(foundOrder?.RoutingData?.Status)
                );
            }
        }

        private void FillOrdersForSend()
        {
            // Must run before the lists are replaced, because it compares the previous lists with
            // kvsData.
            LogOrders();
            orders = new List<KvsOrderDto>();
            parkedOrders = new List<KvsOrderDto>();
            // A null history means no history, which IsExistHistory and InsertHistoryOrder rely
            // on. It is filled only when the incoming list has entries.
            historyOrders = null;
            if (kvsData != null)
            {
                orders.AddRange(kvsData.OrderList);
                parkedOrders.AddRange(kvsData.ParkedOrderList);

                if (kvsData.HistoryList != null && kvsData.HistoryList.Count > 0)
                {
                    if (historyOrders == null)
                    {
                        historyOrders = new List<KvsOrderDto>();
                    }

                    historyOrders.AddRange(kvsData.HistoryList);
                }

                if (kvsData.TerminalSettings != null)
                {
                    // Turning the touch screen off from terminal settings takes priority over any
                    // remote choice. Turning it on only removes that priority.
                    touchScreenDisabled = kvsData.TerminalSettings.NeedDisableTouchScreenAndCom;
                    touchScreenDisableHavePriority = touchScreenDisabled ? true : false;
                    needShowWorkStatus = kvsData.TerminalSettings.NeedShowWorkStatus;
                }

                FillDataForSend();
            }
        }

        private bool needShowWorkStatus = true;
        /// <summary>
        /// Copies terminal-level values from kvsData into the fields that KVSPartsWindow reads. It
        /// is called after both full and partial data updates.
        /// </summary>
        private void FillDataForSend()
        {
            if (kvsData == null)
            {
                return;
            }

            if (!string.Equals(terminalName, kvsData.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                terminalName = kvsData.Name;
            }

            // A pending ChangeTerminalStatus value is kept and flagged. Otherwise the status falls
            // back to kvsData.IsActive.
            if (!string.IsNullOrEmpty(status))
            {
                changeStatus = true;
            }
            else if (string.IsNullOrWhiteSpace(status) || kvsData.IsActive)
            {
                status = kvsData.IsActive.ToString();
            }

            // A new grid size makes the old parked page index and the deferred-bump parts
            // meaningless, so both are reset.
            if (kvsData.Zoom != null && (zoom == null || zoom.Columns != kvsData.Zoom.Columns || zoom.Rows != kvsData.Zoom.Rows))
            {
                zoom = kvsData.Zoom;
                currentParkedPage = -1;
                if (bumpingOrderParts.Any())
                {
                    bumpingOrderParts.Clear();
                }
            }

            if (!string.IsNullOrWhiteSpace(kvsData.ExceptionMessage))
            {
                exceptionMessage = kvsData.ExceptionMessage;
                tryCount = kvsData.TryCount;
                // tryCount comes from the data, while the retry limit comes from settings and
                // defaults to 5.
                retriesCount = frontSettings?.TryCount ?? 5;
            }
            else
            {
                exceptionMessage = string.Empty;
                tryCount = 0;
            }

            // Held-scroll mode needs parked orders, so it is turned off when none remain.
            if (!parkedOrders.Any())
            {
                IsHeldScroll = false;
            }
        }

        /// <summary>
        /// Отдает данные о выбранной сетке и окне KVS для отправки на клиент JSON формате Клиенту
        /// </summary>
        /// <returns>JSON в  формате Клиенту с данными о выбранной сетке и окне KVS</returns>
        private KVSParts KVSPartsWindow(bool needReFeelOrders)
        {
            // The grid defaults to 4 columns and 2 rows when no zoom has arrived yet and no
            // settings are given.
            if (zoom == null)
            {
                zoom = new Zoom
                {
                    Columns = frontSettings?.ZoomColumns ?? 4,
                    Rows = frontSettings?.ZoomRows ?? 2
                };
            }
            else if (changeGrid)
            {
                zoom.Next();
                changeGrid = false;
            }

            var ret = new KVSParts { Zoom = zoom, IsFullScreen = frontSettings?.IsFullScreen ?? false, LoadingHistory = LoadingHistory };

            // The one-shot flag becomes the sticky isNeedHidingErrorHistory, which sets
            // ShowingHistoryIsEmpty in every build until HideEmptyHistoryMesssage. The two notices
            // exclude each other. HideOldOrdersError runs a nested rebuild and pushes it to
            // ViewAction before this build continues.
            if (showingHistoryIsEmpty || isNeedHidingErrorHistory)
            {
                if (showingHistoryIsEmpty)
                {
                    logger?.Info("Need show empty history");
                }

                showingHistoryIsEmpty = false;
                isNeedHidingErrorHistory = true;
                EnabledHidingErrorWithTimer = true;
                ret.ShowingHistoryIsEmpty = true;
                if (isNeedShowErrorOldOrders)
                {
                    HideOldOrdersError();
                }
            }

            if (showingOldOrdersError || isNeedShowErrorOldOrders)
            {
                if (showingOldOrdersError)
                {
                    logger?.Info("Need show old orders error");
                }

                showingOldOrdersError = false;
                isNeedShowErrorOldOrders = true;
                EnabledHidingErrorWithTimer = true;
                ret.ShowingOldOrdersError = true;
                if (isNeedHidingErrorHistory)
                {
                    HideEmptyHistoryMesssage();
                }
            }

            // This is a one-shot signal: it is sent in a single build after a notice is hidden,
            // then cleared.
            if (hidingErrorWithTimer)
            {
                hidingErrorWithTimer = false;
                ret.HidingErrorWithTimer = true;
            }

            // While loading succeeds, the current error message and retry counts are attached.
            // Otherwise the terminal's component statuses, followed by the plugin's, replace the
            // message.
            if (LoadingStatusIsSuccess)
            {
                SetExceptionMessage(ret);
            }
            else
            {
                var pluginStatus = LoadingSatusDataHelper.FillPluginStatus(kvsStatusDto);
                var status = LoadingSatusDataHelper.FillPluginStatus(pluginStatusDto);
                pluginStatus.ComponentStatuses.AddRange(status.ComponentStatuses);
                ret.PluginStatus = pluginStatus;
            }

            ret.ComStatus = comConnectionStatus;
            ret.ComError = comConnectionError;

            // Touch-screen precedence: terminal settings that force it off come first, then the
            // last remote choice, then the local setting.
            if (touchScreenDisableHavePriority)
            {
                ret.TouchScreenEnabled = !touchScreenDisabled;
            }
            else if (touchScreenRemoteChangedValue.HasValue)
            {
                ret.TouchScreenEnabled = touchScreenRemoteChangedValue.Value;
            }
            else
            {
                ret.TouchScreenEnabled = frontSettings?.IsActiveTouchscreenByKVS() ?? false;
            }

            ret.NeedShowWorkStatus = needShowWorkStatus;
            // Average, status and main-terminal changes return the previously sent window object
            // with only that field changed. The grid, selection, history and connection values
            // built above are not applied to it. The flag is cleared only when the previous window
            // is a KVSParts object; otherwise a full build follows.
            if (changeAverage)
            {
                if (window is KVSParts kVSParts)
                {
                    kVSParts.KvsBase ??= new KvsBase();
                    kVSParts.KvsBase.Average = average;
                    kVSParts.ChangeAverage = changeAverage;
                    changeAverage = false;
                    return kVSParts;
                }
            }

            if (changeStatus)
            {
                if (window is KVSParts kVSParts)
                {
                    kVSParts.KvsBase ??= new KvsBase();
                    kVSParts.KvsBase.Status = status;
                    kVSParts.ChangeStatus = changeStatus;
                    changeStatus = false;
                    status = string.Empty;
                    return kVSParts;
                }
            }

            if (changeMainTerminal)
            {
                if (window is KVSParts kVSParts)
                {
                    kVSParts.KvsBase ??= new KvsBase();
                    // mainTerminal is expected to be two space-separated tokens, a name and then a
                    // color. With fewer than two tokens, those fields keep the values set just
                    // above, or their previous values.
                    if (string.IsNullOrWhiteSpace(mainTerminal))
                    {
                        kVSParts.KvsBase.MainTerminal = string.Empty;
                        kVSParts.KvsBase.MainTerminalColor = BackgroundColors.BlackColor;
                    }

                    var arr = mainTerminal.Split(" ");
                    if (arr.Any() && arr.Length >= 2)
                    {
                        kVSParts.KvsBase.MainTerminal = arr[0];
                        kVSParts.KvsBase.MainTerminalColor = arr[1];
                    }

                    changeMainTerminal = false;
                    return kVSParts;
                }
            }


            // Layout must run before SetSelected, because selection is chosen only from the parts
            // placed in ret.Orders.
            ret.Orders.AddRange(KVSOrders());
            SetSelected(ret);

            if (!selectedKvsId.Any())
            {
                foreach (var order in ret.Orders)
                {
                    order.Selected = false;
                }
            }

            if (selectedKvsId.Any())
            {
                foreach (var order in ret.Orders)
                {
                    order.Selected = selectedKvsId.Contains(order.Id);
                }
            }

            ret.KvsBase = new KvsBase { MonitorName = terminalName };

            if (!string.IsNullOrWhiteSpace(status))
            {
                ret.KvsBase.Status = status;
            }

            if (!string.IsNullOrWhiteSpace(mainTerminal))
            {
                var arr = mainTerminal.Split(" ");
                if (arr.Any() && arr.Length >= 2)
                {
                    ret.KvsBase.MainTerminal = arr[0];
                    ret.KvsBase.MainTerminalColor = arr[1];
                }
            }

            // History is paged again only after an order refill or a pending history step.
            // Otherwise the previous window's history parts are reused as they are.
            if (needReFeelOrders || changeHistoryOrder != 0)
            {
                ret.HistoryOrders.AddRange(FillHistoryOrders());
            }
            else if(window is KVSParts kVSParts)
            {
                ret.HistoryOrders.AddRange(kVSParts.HistoryOrders);
            }
            
            // Status is sent once per build. The next build falls back to kvsData.IsActive only
            // when FillDataForSend runs again.
            status = string.Empty;
            // History goes into the grid before counting, and UpdateOrdersCount counts only parts
            // whose Id is in the active or parked lists.
            InsertHistoryOrder(ref ret);
            UpdateOrdersCount(ref ret);
            return ret;
        }

        /// <summary>
        /// Places history parts in the last grid row. It frees cells by removing, from the end,
        /// active parts in that row and then shown parked parts. Worked example on a 4x2 grid: the
        /// last row holds 2 active parts and 1 parked part, and there are 3 history parts. diff = 3
        /// - (4 - 3) = 2, so the 2 active parts of that row go.
        /// </summary>
        private void InsertHistoryOrder(ref KVSParts kvsParts)
        {
            if (historyOrders != null && historyOrders.Count > 0)
            {
                var historyOrder = kvsParts.HistoryOrders.ToArray();
                var startIndexForLastRow = zoom.Rows * zoom.Columns - zoom.Columns;
                var lastRowWithoutParkedOrders =
                    kvsParts.Orders.Where((p, index) => index >= startIndexForLastRow && !p.ParkingTime.HasValue)
                        .Reverse().ToList();
                var parkedOrder = kvsParts.Orders.Where(p => p.ParkingTime.HasValue).Reverse().Take(zoom.Columns)
                    .ToList();
                var diff = historyOrder.Length - (zoom.Columns - (lastRowWithoutParkedOrders.Count + parkedOrder.Count));
                if (diff > 0)
                {
                    var first = lastRowWithoutParkedOrders.Take(diff).ToList();
                    if (first.Any())
                    {
                        var delLastOrderPart = first.Last();
                        kvsParts.Orders.Remove(first);
                        diff -= first.Count();
                        // Outside kitchen mode, the rest of the removed group is also taken out,
                        // so no group is left half-shown. diff counts only the removed row parts,
                        // not the extra group parts.
                        if (!kvsData.TerminalSettings.IsKitchen)
                        {
                            var tail = kvsParts.Orders.Where(o => o.Id == delLastOrderPart.Id || o.IsMulti(delLastOrderPart)).ToList();
                            if (tail.Any())
                            {
                                kvsParts.Orders.Remove(tail);
                            }
                        }
                    }

                    if (diff > 0)
                    {
                        first = parkedOrder.Take(diff).ToList();
                        if (first.Any())
                        {
                            var delLastOrderPart = first.Last();
                            kvsParts.Orders.Remove(first);
                            var tail = kvsParts.Orders.Where(o => o.Id == delLastOrderPart.Id || o.IsMulti(delLastOrderPart)).ToList();
                            if (tail.Any())
                            {
                                kvsParts.Orders.Remove(tail);
                            }
                        }
                    }
                }

                // History parts go just before the first parked part, or at the end when none is
                // shown.
                var firstParkedOrder = kvsParts.Orders.FirstOrDefault(o => o.ParkingTime.HasValue);
                if (firstParkedOrder != null)
                {
                    kvsParts.Orders.InsertRange(kvsParts.Orders.IndexOf(firstParkedOrder), historyOrder);
                }
                else
                {
                    kvsParts.Orders.AddRange(historyOrder);
                }
            }
        }

        /// <summary>
        /// Leaves the window untouched when there is no message, so a cleared error simply
        /// disappears in the next build.
        /// </summary>
        private void SetExceptionMessage(KVSParts window)
        {
            if (!string.IsNullOrWhiteSpace(exceptionMessage))
            {
                window.ExceptionMessage = exceptionMessage;
                window.TryCount = tryCount;
                window.RetriesCount = retriesCount;
            }
        }
        /// <summary>
        /// Counts the visible, not-done parts whose Id is in the active or parked DTO lists,
        /// splitting them by IsParkingOrder only when parking is enabled. With parking disabled,
        /// every parked order counts as not shown.
        /// </summary>
        private void UpdateOrdersCount(ref KVSParts window)
        {
            var showOrderAllIds = window.Orders.Where(o => !o.IsDone).Select(o => o.Id.ToString()).ToArray();
            var allOrders = new List<KvsOrderDto>();
            if (parkedOrders != null)
            {
                allOrders.AddRange(parkedOrders);
            }

            if (orders != null)
            {
                allOrders.AddRange(orders);
            }

            var showOrderAll = allOrders.Where(e => showOrderAllIds.Contains(e.Id.ToString()))?.ToList();
            var countOrderShow = showOrderAll?.Count ?? 0;
            var countParkShow = 0;
            if (frontSettings?.ParkingEnable == true)
            {
                countOrderShow = showOrderAll?.Where(order => !order.IsParkingOrder)?.ToList()?.Count ?? 0;
                countParkShow = showOrderAll?.Where(order => order.IsParkingOrder)?.ToList()?.Count ?? 0;
            }

            if (countParkShow >= (parkedOrders?.Count ?? 0))
            {
                window.NotShownParkedCount = 0;
            }
            else
            {
                window.NotShownParkedCount = (parkedOrders?.Count ?? 0) - countParkShow;
            }

            if (countOrderShow >= (orders?.Count ?? 0))
            {
                window.OrdersCountWait = 0;
            }
            else
            {
                // Waiting count example: OrdersCount 20, 6 active shown and 3 parked gives 20 - 6
                // - 3 = 11. The count is 0 when every active order is shown.
                window.OrdersCountWait = (kvsData?.OrdersCount ?? 0) - countOrderShow - (parkedOrders?.Count ?? 0);
            }
        }

        /// <summary>
        /// Selection candidates are the parked parts in held-scroll mode, or otherwise the
        /// non-blank active parts, up to the grid size. The result always covers the whole visible
        /// group of the chosen part.
        /// </summary>
        private void SetSelected(KVSParts window)
        {
            List<Order> visibleOrders;
            if (IsHeldScroll)
            {
                visibleOrders = window.Orders.Where(order => order.ParkingTime.HasValue).Take(window.Zoom.Rows * window.Zoom.Columns).ToList();
                changeActiveOrder *= -1;
            }
            else
            {
                visibleOrders = window.Orders.Where(order => !order.ParkingTime.HasValue && !order.IsEmpty).Take(window.Zoom.Rows * window.Zoom.Columns).ToList();
            }

            if (visibleOrders.Count > 0)
            {
                var activeIndex = 0;
                if (selectedKvsId.Any())
                {
                    //select order from visible orders first
                    var activeOrders = visibleOrders.Where(o => selectedKvsId.Contains(o.Id)).ToList();
                    if (activeOrders.Count > 0)
                    {
                        // A step moves from the edge of the selected group and wraps at both ends.
                        // For example, with visible [A,B1,B2,C] and B selected, +1 starts at B2
                        // and lands on C, -1 starts at B1 and lands on A, and +1 from C lands on
                        // A.
                        var edgeOrder = changeActiveOrder > 0 ? activeOrders.Last() : activeOrders.First();
                        activeIndex = visibleOrders.IndexOf(edgeOrder);
                        if (activeIndex >= 0)
                        {
                            activeIndex += changeActiveOrder;
                        }

                        if (activeIndex < 0)
                        {
                            activeIndex = visibleOrders.Count - 1;
                        }

                        if (activeIndex >= visibleOrders.Count)
                        {
                            activeIndex = 0;
                        }
                    }
                    else if (changeActiveOrder < 0)
                    {
                        activeIndex = visibleOrders.Count - 1;
                    }
                    else
                    {
                        activeIndex = 0;
                    }
                }

                var activeOrder = visibleOrders[activeIndex];


                var selectedOrders = visibleOrders.Where(o => o.Id == activeOrder.Id || o.IsMulti(activeOrder)).ToList();
                selectedKvsId = selectedOrders.Select(o => o.Id).ToList();
            }
            else
            {
                selectedKvsId = new List<Guid>();
            }

            changeActiveOrder = 0;
        }

        /// <summary>
        /// changeStatus is cleared first. Only a flag set by FillOrdersForSend during this same
        /// call reaches KVSPartsWindow. The new window is stored before it is sent, so later
        /// queries read the grid the screen is showing.
        /// </summary>
        private void InternalViewUpdate(bool needReFeelOrders = false)
        {
            changeStatus = false;
            if (needReFeelOrders)
            {
                FillOrdersForSend();
            }
            window = KVSPartsWindow(needReFeelOrders);
            // The COM port is disabled again on every rebuild while terminal settings force the
            // touch screen off.
            if (touchScreenDisabled)
            {
                comPortDisabler.DisableComPort();
            }

            logger.Info($"Before ViewAction: {DateTime.Now.Millisecond}");

            ViewAction.Invoke(window);

            logger.Info($"After ViewAction: {DateTime.Now.Millisecond}");
        }

        /// <summary>
        /// Each message is a command word optionally followed by a space and a payload. A message
        /// without a space gives IndexOf -1, so the payload becomes the whole message. Unknown
        /// commands and blank messages change nothing.
        /// </summary>
        public void Processing(string message)
        {
            lock (lockOrders)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (message.StartsWith("PluginStatus"))
                    {
                        // Plugin status is accepted only while loading has not yet succeeded. Once
                        // both statuses are fully successful, later PluginStatus messages are
                        // ignored.
                        if (!LoadingStatusIsSuccess)
                        {
                            var index = message.IndexOf(' ');
                            var data = message.Substring(index + 1, message.Length - (index + 1));
                            pluginStatusDto = SerializeHelper.Deserialize<PluginStatusDto>(data);
                            InternalViewUpdate();
                            return;
                        }
                    }
                    else if (message.StartsWith("ChangeTerminalStatus"))
                    {
                        var arr = message.Split(" ");
                        // The payload must parse as a bool. For example, "ChangeTerminalStatus
                        // True" stores "True"; anything else is ignored.
                        if (arr.Any() && arr.Length >= 2 && bool.TryParse(arr[1], out _))
                        {
                            status = arr[1];
                            changeStatus = true;
                            InternalViewUpdate();
                            return;
                        }
                    }
                    else
                    {
                        if (message.StartsWith("KitchenOrderChanged"))
                        {
                            KitchenOrderChanged(message);
                            return;
                        }
                        if (message.StartsWith("OnlyDataChanged"))
                        {
                            // A partial update merges the payload into kvsData without refilling
                            // the order lists, so the grid is laid out again from the lists it
                            // already holds.
                            var index = message.IndexOf(' ');
                            var data = message.Substring(index + 1, message.Length - (index + 1));
                            kvsData = infoHelper.FillSmallKvsData(kvsData, data);
                             if (kvsData.TerminalSettings != null)
                            {
                                touchScreenDisabled = kvsData.TerminalSettings.NeedDisableTouchScreenAndCom;
                                touchScreenDisableHavePriority = touchScreenDisabled ? true : false;
                                needShowWorkStatus = kvsData.TerminalSettings.NeedShowWorkStatus;
                            }
                             if (kvsData.HasOldOrdersError)
                            {
                                showingOldOrdersError = kvsData.HasOldOrdersError;
                            }

                            FillDataForSend();
                            InternalViewUpdate();
                            return;
                        }
                        else if (message.StartsWith("AverageChanged"))
                        {
                            var arr = message.Split(" ");
                            if (arr.Any() && arr.Length >= 2)
                            {
                                average = arr[1];
                                changeAverage = true;
                                InternalViewUpdate();
                                return;
                            }
                        }
                        else if (message.StartsWith("MainTerminalChanged"))
                        {
                            // Everything after the first space is kept, so a payload such as "X Y"
                            // is later split into name X and color Y.
                            var index = message.IndexOf(' ');
                            var data = message.Substring(index + 1, message.Length - (index + 1));
                            mainTerminal = data;
                            changeMainTerminal = true;
                            InternalViewUpdate();
                            return;
                        }
                        else if (message.StartsWith("ChangeKvsTerminal"))
                        {
                            var index = message.IndexOf(' ');
                            var data = message.Substring(index + 1, message.Length - (index + 1));
                            if (string.IsNullOrWhiteSpace(data))
                            {
                                return;
                            }

                            // Switching to another terminal sends a NewKvsInfo object instead of a
                            // rebuilt window. Blank names and this terminal's own name are
                            // ignored.
                            if (string.Equals(data, kvsName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                return;
                            }

                            var windowNewKvs = new NewKvsInfo { KvsName = data };
                            ViewAction.Invoke(windowNewKvs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a full order update: merges the payload into kvsData, sets the history and
        /// notice flags, then rebuilds with the order lists refilled.
        /// </summary>
        private void KitchenOrderChanged(string message)
        {
            var index = message.IndexOf(' ');
            var data = message.Substring(index + 1, message.Length - (index + 1));
            kvsData = infoHelper.FillKvsData(kvsData, data);
            if (kvsData.HistoryPackage)
            {
                LoadingHistory = false;
            }

            if (kvsData.ShowingHistoryIsEmpty)
            {
                showingHistoryIsEmpty = true;
            }
            // HideOldOrdersError runs its own rebuild here, before the refill, using the order
            // lists as they were.
            if (kvsData.ShowingHistoryIsEmpty)
            {
                HideOldOrdersError();
            }
            if (kvsData.HasOldOrdersError)
            {
                showingOldOrdersError = kvsData.HasOldOrdersError;
            }

            InternalViewUpdate(needReFeelOrders: true);
        }

        /// <summary>
        /// Errors are shown only while loading has succeeded. While retries remain, or when
        /// retriesCount is 0, the parsed message is shown and written to the event log on the first
        /// try. Example with retriesCount 3: tries 1 and 2 show the message, and try 3 shows the
        /// final retry text, provided settings allow retries.
        /// </summary>
        public void ProcessingErrors(string message, int tryCount, int retriesCount)
        {
            logger.Error("KVSBussinesLogic:ProcessingForErrors - Get error " + message);
            lock (lockOrders)
            {
                if (LoadingStatusIsSuccess)
                {
                    exceptionMessage = errorParser.GetInternalErrorText(message);
                    if (tryCount < retriesCount || retriesCount == 0)
                    {
                        this.tryCount = tryCount;
                        this.retriesCount = retriesCount;

                        if (tryCount == 1)
                        {
                            eventViewerHelper?.WriteError(exceptionMessage);
                        }

                        InternalViewUpdate();
                        return;
                    }

                    if (frontSettings?.TryCount > 0 && tryCount >= retriesCount)
                    {
                        this.tryCount = tryCount;
                        this.retriesCount = retriesCount;

                        exceptionMessage = errorParser.GetRetryText(0, 0, true);

                        eventViewerHelper?.WriteError(exceptionMessage);
                        InternalViewUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Does not rebuild, so the message stays on screen until the next rebuild.
        /// </summary>
        public void ClearProcessingErrors()
        {
            lock (lockOrders)
            {
                exceptionMessage = string.Empty;
                tryCount = 0;
            }
        }

        private bool IsExistHistory()
        {
            return historyOrders != null && historyOrders.Any();
        }

        /// <summary>
        /// A history of 0 or 1 parts always counts as fully shown. With isBack true, the method
        /// reports true on the last page, which RunningRenderByArrow uses for a value of 1.
        /// Otherwise it reports true on page 0.
        /// </summary>
        private bool IsAllHistoryShown(bool isBack = false)
        {
            var allShow = true;
            if (currentHistory.Count > 1)
            {
                if (isBack)
                {
                    var history = FillBigOrderPages(currentHistory, zoom?.Columns ?? 4);
                    allShow = currentHistoryPage >= (history.Count - 1);
                }
                else
                {
                    allShow = currentHistoryPage <= 0;
                }
            }

            return allShow;
        }

        /// <summary>
        /// Does nothing when there are no active or parked orders, so the pending step is not kept.
        /// </summary>
        private void ChangeActiveOrder(int pos)
        {
            if (orders?.Count > 0 || parkedOrders?.Count > 0)
            {
                changeActiveOrder = pos;
                InternalViewUpdate();
            }
        }

        private void ChangeHistoryOrder(int pos)
        {
            if (historyOrders != null && historyOrders.Count > 0)
            {
                changeHistoryOrder = pos;
                InternalViewUpdate();
            }
        }

        /// <summary>
        /// When history exists, arrows page the history, and the method returns false when already
        /// at the edge so no request is sent. Otherwise arrows move the selection and the method
        /// returns true, even if no order exists to select.
        /// </summary>
        public bool RunningRenderByArrow(int val)
        {
            lock (lockOrders)
            {
                var isSendRequest = true;
                if (IsExistHistory())
                {
                    HistoryCommand = val;
                    if (!IsAllHistoryShown(val == 1))
                    {
                        ChangeHistoryOrder(val);
                    }
                    else
                    {
                        isSendRequest = false;
                    }
                }
                else
                {
                    ChangeActiveOrder(val);
                }

                return isSendRequest;
            }
        }

        public void ActiveHeldScroll()
        {
            lock (lockOrders)
            {
                if (frontSettings?.ParkingEnable == true)
                {
                    var oldState = IsHeldScroll;
                    // Entering held-scroll mode requires parked orders. Leaving it requires active
                    // orders, so with no active orders the mode stays on. Only a real change
                    // triggers a rebuild.
                    IsHeldScroll = IsHeldScroll ? !(orders?.Any() ?? false) : parkedOrders?.Any() == true;
                    if (oldState != IsHeldScroll)
                    {
                        InternalViewUpdate();
                    }
                }
            }
        }

        public void LoadingForHistory()
        {
            lock (lockOrders)
            {
                LoadingHistory = true;
                InternalViewUpdate();
            }
        }

        public void ParkModeReset()
        {
            lock (lockOrders)
            {
                // ActiveHeldScroll leaves the mode only when active orders exist and parking is
                // enabled.
                if (IsHeldScroll)
                {
                    ActiveHeldScroll();
                }
            }
        }


        public Guid? GetParkingToBump()
        {
            Guid? ret;
            lock (lockOrders)
            {
                if (!IsHeldScroll)
                {
                    // Outside held-scroll mode, the first parked order is returned. In held-scroll
                    // mode, Guid.Empty makes GetOrderToBump use the current selection.
                    ret = parkedOrders?.FirstOrDefault()?.Id;
                }
                else
                {
                    ret = GetOrderToBump(Guid.Empty);
                }
            }

            return ret;
        }

        public void UpdateRemoteControllerStatus(bool status, bool isError)
        {
            lock (lockOrders)
            {
                // Only the connection status is compared, so a change in isError alone is not
                // stored or shown.
                if (comConnectionStatus == status)
                {
                    return;
                }

                comConnectionStatus = status;
                comConnectionError = isError;

                InternalViewUpdate();
            }
        }

        public List<OrderParkingInfo> GetOrderParkingInfos()
        {
            lock (lockOrders)
            {
                var ret = new List<OrderParkingInfo>();
                if ((parkedOrders == null && orders == null) || !selectedKvsId.Any())
                {
                    return ret;
                }
                // The group is found from the first selected Id, searching active orders first and
                // then parked orders. All DTOs of that group are collected from both lists.
                var selectedIds = selectedKvsId.First();
                KvsOrderDto currentOrder = orders?.FirstOrDefault(o => o.Id == selectedIds);
                currentOrder = currentOrder ?? parkedOrders?.FirstOrDefault(o => o.Id == selectedIds);
                if (currentOrder is null)
                {
                    return ret;
                }
                var allKvsOrderPart = new List<KvsOrderDto>();
                if (orders != null)
                {
                    allKvsOrderPart = orders.Where(o => o.Id == currentOrder.Id || o.IsMulti(currentOrder)).ToList();
                }

                if (parkedOrders != null)
                {
                    allKvsOrderPart.AddRange(parkedOrders.Where(o =>
                        o.Id == currentOrder.Id || o.IsMulti(currentOrder)));
                }

                if (!allKvsOrderPart.Any())
                {
                    return ret;
                }

                foreach (var order in allKvsOrderPart)
                {
                    // One unpaid DTO empties the result, so a group goes to parking either whole
                    // or not at all. For example, if the second of three DTOs is unpaid, the
                    // result is empty.
                    if (order.RoutingData?.paid != true)
                    {
                        logger.Info($"Found unpaid order in group, can't send group to parking for order {order.Id}");

                        ret.Clear();
                        break;
                    }

                    ret.Add(new OrderParkingInfo { Id = order.Id, ParkingTime = order.ParkingTime });
                }

                return ret;
            }
        }

        public List<Guid> GetOrderForSkipingInfos()
        {
            lock (lockOrders)
            {
                var ret = new List<Guid>();
                if ((parkedOrders == null && orders == null) || !selectedKvsId.Any())
                {
                    return ret;
                }
                // Uses the same group lookup as GetOrderParkingInfos, and the same rule that one
                // unpaid DTO empties the result.
                var selectedIds = selectedKvsId.First();
                KvsOrderDto currentOrder = orders?.FirstOrDefault(o => o.Id == selectedIds);
                currentOrder = currentOrder ?? parkedOrders?.FirstOrDefault(o => o.Id == selectedIds);
                if (currentOrder is null)
                {
                    return ret;
                }
                var allKvsOrderPart = new List<KvsOrderDto>();
                if (orders != null)
                {
                    allKvsOrderPart = orders.Where(o => o.Id == currentOrder.Id || o.IsMulti(currentOrder)).ToList();
                }

                if (parkedOrders != null)
                {
                    allKvsOrderPart.AddRange(parkedOrders.Where(o => o.Id == currentOrder.Id || o.IsMulti(currentOrder)));
                }

                if (!allKvsOrderPart.Any())
                {
                    return ret;
                }

                foreach (var order in allKvsOrderPart)
                {
                    if (order.RoutingData?.paid != true)
                    {
                        logger.Info($"Found unpaid order in group, can't send group to parking for order {order.Id}");

                        ret.Clear();
                        break;
                    }

                    ret.Add(order.Id);
                }

                return ret;
            }
        }

        public Guid? GetOrderToBump(Guid? orderId)
        {
            lock (lockOrders)
            {
                Guid? ret = null;
                var bumpGuids = new List<Guid>();
                // An explicit Id must match an active DTO, or failing that a parked one. Otherwise
                // it gives null. Without an Id, the first selected Id is used.
                if (orderId.HasValue && orderId != Guid.Empty)
                {
                    var normalGuids = orders?.Where(e => e.Id == orderId)?.Select(e => e.Id);
                    if (normalGuids != null)
                    {
                        bumpGuids.AddRange(normalGuids);
                    }

                    if (!bumpGuids.Any() && parkedOrders?.Count > 0)
                    {
                        var parkGuids = parkedOrders?.Where(e => e.Id == orderId)?.Select(e => e.Id);
                        if (parkGuids != null)
                        {
                            bumpGuids.AddRange(parkGuids);
                        }
                    }
                }
                else
                {
                    bumpGuids.AddRange(selectedKvsId);
                }

                if (bumpGuids.Count > 0)
                {
                    ret = bumpGuids.FirstOrDefault();
                }

                // In kitchen mode a group is bumped only when its last visible part is the final
                // part. If that part is not the last one, or MultiOrderToRight is set, null is
                // returned and the visible parts are deferred. For example, with parts 1 and 2 of
                // 3 shown, those two are hidden, and the rebuild brings part 3 into view.
                if (ret.HasValue && kvsData.TerminalSettings.IsKitchen)
                {
                    if (this.window is KVSParts window)
                    {
                        var lastPartForCurrentOrder = window.Orders.Where(o => o.Id == ret.Value).LastOrDefault();
                        if (lastPartForCurrentOrder != null)
                        {
                            lastPartForCurrentOrder = window.Orders.Where(o => o.Id == lastPartForCurrentOrder.Id || o.IsMulti(lastPartForCurrentOrder)).LastOrDefault();
                            if (lastPartForCurrentOrder != null)
                            {
                                if (lastPartForCurrentOrder.MultiOrderToRight || lastPartForCurrentOrder.CurrentPart != lastPartForCurrentOrder.NumberOfParts)
                                {
                                    ret = null;
                                    bumpingOrderParts.AddRange(window.Orders.Where(o => bumpGuids.Contains(o.Id)));
                                    InternalViewUpdate();
                                }
                            }
                        }
                    }
                }

                return ret;
            }
        }

        public Guid? OrderIdByNumberFromCom(int number)
        {
            lock (lockOrders)
            {
                Guid? ret = null;
                logger.Info($"Get bump from com adapter for number=\"{number}\" allOrders is null? \"{orders == null}\" allOrders.Count = \"{orders?.Count}\"");
                if (window is not KVSParts showKvsParts)
                {
                    return ret;
                }

                // number is a zero-based cell index into the last sent window, which can include
                // blank cells and history parts. An index at or past the end gives null.
                if (showKvsParts.Orders is null || showKvsParts.Orders.Count <= 0 || showKvsParts.Orders.Count < (number + 1))
                {
                    return ret;
                }

                ret = showKvsParts.Orders[number]?.Id;
                logger.Info($"send \"{IdOperations.ShowingKVSByNumberFromCom}\" number = \"{number}\"");

                return ret;
            }
        }

        public void ChangeActiveTouchScreen(bool isActive)
        {
            // This check runs before the lock, so while terminal settings force the touch screen
            // off, remote changes are ignored without a rebuild.
            if (touchScreenDisabled && touchScreenDisableHavePriority)
            {
                return;
            }

            lock (lockOrders)
            {
                touchScreenRemoteChangedValue = isActive;
                InternalViewUpdate();
            }
        }

        public void ReturnFirstCell()
        {
            lock (lockOrders)
            {
                // Clearing the selection makes SetSelected pick the first visible active part.
                IsHeldScroll = false;
                changeActiveOrder = 0;
                selectedKvsId = new List<Guid>();
                InternalViewUpdate();
            }
        }
        /// <summary>
        /// Outside kitchen mode, a 2-part group that starts in the last cell of the first row and
        /// continues at the start of the second row gets a blank cell in front of it. For example,
        /// with 4 columns, [A,B,C,D1,D2] becomes [A,B,C,blank,D1,D2], so both parts move to the
        /// second row.
        /// </summary>
        private void InsertEmptyOrder(ref List<Order> orders)
        {
            if (zoom is null || kvsData?.TerminalSettings?.IsKitchen == true)
            {
                return;
            }

            if (orders.Count > zoom.Columns)
            {
                var lastItemInFirstRow = orders[zoom.Columns - 1];
                var first = orders.Where(o => o.Id == lastItemInFirstRow.Id || o.IsMulti(lastItemInFirstRow));
                if (first.Count() == 2 && orders[zoom.Columns] == first.Last())
                {
                    orders.Insert(zoom.Columns - 1, new Order
                    {
                        Id = Guid.NewGuid(),
                        IsEmpty = true
                    });
                }
            }
        }

        /// <summary>
        /// Returns true and rebuilds only when the notice was on. The rebuild also sends the
        /// one-shot hide signal and turns off the timer flag.
        /// </summary>
        public bool HideEmptyHistoryMesssage()
        {
            lock (lockOrders)
            {
                if (isNeedHidingErrorHistory)
                {
                    logger?.Info("Hide empty history");
                    EnabledHidingErrorWithTimer = false;
                    hidingErrorWithTimer = true;
                    isNeedHidingErrorHistory = false;
                    InternalViewUpdate();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Mirrors HideEmptyHistoryMesssage for the old-orders notice, including the one-shot hide
        /// signal and the rebuild.
        /// </summary>
        public bool HideOldOrdersError()
        {
            lock (lockOrders)
            {
                if (isNeedShowErrorOldOrders)
                {
                    logger?.Info("Hide old orders error");
                    EnabledHidingErrorWithTimer = false;
                    hidingErrorWithTimer = true;
                    isNeedShowErrorOldOrders = false;
                    InternalViewUpdate();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds copies of the component statuses, terminal components first and then plugin
        /// components, without taking lockOrders. When the terminal status has not arrived, the
        /// result is empty even if a plugin status exists.
        /// </summary>
        public PluginStatusDto GetTerminalStatus() 
        {
            var componentStatusDtos = new List<ComponentStatusDto>();

            if (kvsStatusDto == null)
            {
                return new PluginStatusDto
                {
                    ComponentStatuses = componentStatusDtos.ToArray()
                };
            }

            foreach (var cs in kvsStatusDto.ComponentStatuses)
            {
                var cst = new ComponentStatusDto
                {
                    Id = cs.Id,
                    Messages = cs.Messages.ToArray(),
                    Status = cs.Status
                };

                componentStatusDtos.Add(cst);
            }

            // The plug-in's status may not have come yet.
            foreach (var cs in pluginStatusDto?.ComponentStatuses ?? Array.Empty<ComponentStatusDto>())
            {
                var cst = new ComponentStatusDto
                {
                    Id = cs.Id,
                    Messages = cs.Messages.ToArray(),
                    Status = cs.Status
                };

                componentStatusDtos.Add(cst);
            }

            return new PluginStatusDto
            {
                ComponentStatuses = componentStatusDtos.ToArray()
            };
        }
    }
}
