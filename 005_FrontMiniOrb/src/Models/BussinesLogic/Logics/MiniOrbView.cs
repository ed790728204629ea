/*
 * Holds the state of a small order-display screen and turns incoming text messages into
 * MiniOrbWindow snapshots passed to the ViewAction delegate. Order data and plugin status arrive
 * through Processing, retry errors through ProcessingErrors, and kvs component statuses through
 * the checker's Changed event. Each of these locks lockOrders before touching the shared fields
 * and ends in InternalViewUpdate, which rebuilds the window from those fields. Until both status
 * sets report only Success or Show, the window carries the combined status list instead of the
 * error message. GetOrderIdByNumberFromRemote resolves a remote bump by position in the most
 * recently built window.
 */
namespace FrontMiniOrb.Models.BussinesLogic.Logics
{
    using FrontLightning.CommonMiniOrb.Helpers;
    using Constants = Brarovo.Front.Api.Lightning.Domain.Constants;
    using System.Collections.Generic;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
    using FrontLightning.CommonMiniOrb.Communication.Interfaces;
    using FrontLightning.CommonMiniOrb.Configs;
    using Brarovo.Front.Api.Lightning.Domain;
    using Brarovo.Front.Api.Lightning.Domain.Window;
    using Brarovo.Front.Api.Lightning.Domain.Interfaces;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Window;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using System.Linq;
    using System;
    using Brarovo.Front.Api.Lightning.Domain.Dto;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;
    using global::LoadingStatus.Checker;
    using Brarovo.LoadingStatus.Common.Interfaces;
    using global::LoadingStatus.Helpers;
    using global::LoadingStatus.Helpers.Enums;
    using Brarovo.LoadingStatus.Common.Helpers;

    public class MiniOrbView
    {
        #region Fields
        private readonly IMiniOrbFrontLightnSettings frontSettings = null;

        private readonly string kvsName = string.Empty;

        private readonly object lockOrders = new();

        private readonly ILog logger;

        private WindowBase window;

        private MiniOrbDataDto miniOrbData;

        private string terminalName = string.Empty;

        private string exceptionMessage = string.Empty;

        private List<MiniOrbOrderDto> allOrders;

        private int tryCount;

        private readonly IErrorParser errorParser;

        private int retriesCount;

        private PluginStatusDto pluginStatusDto;

        private PluginStatusDto kvsStatusDto;

        private readonly IComponentChecker<IComponentDefinitionState> checker;
        /// <summary>
        /// True only when both status DTOs exist, both have at least one component, and every
        /// component is Success or Show. An empty status list therefore counts as still loading.
        /// </summary>
        private bool LoadingStatusIsSuccess =>
            pluginStatusDto != null
            && kvsStatusDto != null
            && pluginStatusDto.ComponentStatuses.Any()
            && pluginStatusDto.ComponentStatuses.All(s => s.Status == Status.Success || s.Status == Status.Show)
            && kvsStatusDto.ComponentStatuses.Any()
            && kvsStatusDto.ComponentStatuses.All(s => s.Status == Status.Success || s.Status == Status.Show);

        /// <summary>
        /// Set to true when the old-orders error is put on screen and back to false by
        /// HideOldOrdersError; nothing in this class reads it.
        /// </summary>
        public bool EnabledHidingErrorWithTimer;

        /// <summary>
        /// One-shot flag: set by HideOldOrdersError and cleared by the next CreateMiniOrbWindow, so
        /// only one window carries HidingErrorWithTimer.
        /// </summary>
        private bool hidingErrorWithTimer;

        /// <summary>
        /// One-shot flag raised by KitchenOrderChanged; CreateMiniOrbWindow consumes it and moves
        /// the state into isNeedShowErrorOldOrders.
        /// </summary>
        private bool showingOldOrdersError;

        /// <summary>
        /// Stays true after the old-orders error is first shown, so every later window repeats it
        /// until HideOldOrdersError clears it.
        /// </summary>
        private bool isNeedShowErrorOldOrders;

        private readonly IEventViewerHelper eventViewerHelper;

        private bool enablePagination = false;

        private int activePage;
        #endregion

        #region Events
        private event IAgent.AgentEventHandler ViewAction;
        #endregion

        public MiniOrbView(
            IComponentChecker<IComponentDefinitionState> checker,
            IMiniOrbFrontLightnSettings frontSettings,
            IAgent.AgentEventHandler action,
            string kvsName,
            IErrorParser errorParser,
            IEventViewerHelper eventViewerHelper,
            ILog logger)
        {
            this.frontSettings = frontSettings;
            this.kvsName = kvsName;
            this.ViewAction = action;
            this.window = new WindowBase();
            this.logger = logger;
            this.errorParser = errorParser;
            this.eventViewerHelper = eventViewerHelper;
            this.checker = checker;
            // The handler takes lockOrders, so status changes are serialized with message
            // processing.
            this.checker.Changed += Checker_Changed;
        }

        /// <summary>
        /// Rebuilds the kvs status from the checker's current states and redraws without refilling
        /// orders.
        /// </summary>
        private void Checker_Changed(IComponentChecker<IComponentDefinitionState> sender)
        {
            this.logger.Trace($"Get event Checker_Changed. sender.ComponentStates.Count() = {sender.ComponentStates.Count()}. sender.Ids = {string.Join(", ", sender.ComponentStates.Select(state => state.Id))}");
            lock (lockOrders)
            {
                kvsStatusDto = ComponentDefinitionStateHelper.FillPluginStatusDto(sender.ComponentStates.ToArray());
                InternalViewUpdate();
            }
        }

        private void FillOrdersForSend()
        {
            // Must run before allOrders is replaced, because it diffs the previous allOrders
            // against the incoming OrderList.
            LogOrders();

            // If miniOrbData is still null, allOrders ends up empty rather than null, so the
            // window is built without positions.
            allOrders = new List<MiniOrbOrderDto>();
            if (miniOrbData != null)
            {
                allOrders.AddRange(miniOrbData.OrderList);
                FillDataForSend();
            }
        }

        /// <summary>
        /// Logs a Remove entry for each order that left the list and a New entry for each that
        /// arrived. Example: previous {A, B}, incoming {B, C} gives Remove A and New C. oldOrders
        /// merges both lists so the routing status can be looked up for either kind. A duplicate Id
        /// in either list makes ToDictionary throw.
        /// </summary>
        private void LogOrders()
        {
            if (miniOrbData == null)
            {
                return;
            }

            List<MiniOrbOrderDto> oldOrders = new();
            if (miniOrbData.OrderList?.Any() == true)
            {
                oldOrders.AddRange(miniOrbData.OrderList);
            }

            if (allOrders?.Any() == true)
            {
                oldOrders.AddRange(allOrders);
            }

            var newNormalOrders = miniOrbData.OrderList?.ToDictionary(order => order.Id, order => order.OrderNumber) ?? new Dictionary<Guid, string>();
            var currentNormalOrders = allOrders?
                                          .ToDictionary(order => order.Id, order => order.OrderNumber)
                                      ?? new Dictionary<Guid, string>();

            var deletedOrders = currentNormalOrders
                .Where(o => !newNormalOrders.ContainsKey(o.Key))
                .ToDictionary(p => p.Key, p => p.Value);

            var addedOrders = newNormalOrders
                .Where(o => !currentNormalOrders.ContainsKey(o.Key))
                .ToDictionary(p => p.Key, p => p.Value);

            foreach (var order in deletedOrders)
            {
                var existsOrder = oldOrders.FirstOrDefault(o => o.Id == order.Key);
                logger.StructureLoggingInfo(
                    "Find {EventType} from UI order {OrderId} for terminal {Terminal} order number {OrderNumber}. " +
                    "BalanserStatus:{BalanserStatus}.",
                    "Remove",
                    order.Key.ToString(),
                    kvsName,
                    order.Value,
                    Convert.ToString(existsOrder?.RoutingData?.Status));
            }
            foreach (var order in addedOrders)
            {
                var existsOrder = oldOrders.FirstOrDefault(o => o.Id == order.Key);
                logger.StructureLoggingInfo(
                    "Find {EventType} from UI order {OrderId} for terminal {Terminal} order number {OrderNumber}. " +
                    "BalanserStatus:{BalanserStatus}.",
                    "New",
                    order.Key.ToString(),
                    kvsName,
                    order.Value,
                    Convert.ToString(existsOrder?.RoutingData?.Status));
            }
        }

        /// <summary>
        /// Copies terminal name, error state, pagination and active page from miniOrbData into
        /// fields that CreateMiniOrbWindow reads.
        /// </summary>
        private void FillDataForSend()
        {
            if (miniOrbData == null)
            {
                return;
            }

            if (!string.Equals(terminalName, miniOrbData.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                terminalName = miniOrbData.Name;
            }

            if (!string.IsNullOrWhiteSpace(miniOrbData.ExceptionMessage))
            {
                exceptionMessage = miniOrbData.ExceptionMessage;
                tryCount = miniOrbData.TryCount;
                // retriesCount falls back to 5 without settings; when there is no error it is left
                // as it was.
                retriesCount = frontSettings?.TryCount ?? 5;
            }
            else
            {
                exceptionMessage = string.Empty;
                tryCount = 0;
            }

            // In effect pagination is on exactly while OrdersCount exceeds Limit. With Limit 10, a
            // count of 12 enables it and a count of 10 disables it.
            if (!enablePagination && miniOrbData.OrdersCount > miniOrbData.Limit)
            {
                enablePagination = true;
            }
            else if (miniOrbData.OrdersCount <= miniOrbData.Limit)
            {
                enablePagination = false;
            }

            if (activePage != miniOrbData.ActivePage)
            {
                activePage = miniOrbData.ActivePage;
            }
        }

        /// <summary>
        /// Builds a fresh window on every update from the current fields; it also mutates each
        /// order's OrderNumber into its display form.
        /// </summary>
        private MiniOrbWindow CreateMiniOrbWindow()
        {
            var miniOrbWindow = new MiniOrbWindow();
            // An error message is shown only once loading has succeeded; before that, the status
            // list replaces it.
            if (LoadingStatusIsSuccess && !string.IsNullOrWhiteSpace(exceptionMessage))
            {
                miniOrbWindow.ExceptionMessage = exceptionMessage;
                miniOrbWindow.TryCount = tryCount;
                miniOrbWindow.RetriesCount = retriesCount;
            }

            if (!LoadingStatusIsSuccess)
            {
                var kvsViewStatusDto = LoadingSatusDataHelper.FillPluginStatus(kvsStatusDto);
                var pluginViewStatusDto = LoadingSatusDataHelper.FillPluginStatus(pluginStatusDto);
                // The plugin statuses are appended after the kvs statuses into a single list for
                // display.
                kvsViewStatusDto.ComponentStatuses.AddRange(pluginViewStatusDto.ComponentStatuses);

                miniOrbWindow.PluginStatus = kvsViewStatusDto;
            }

            miniOrbWindow.EnablePagination = enablePagination;
            miniOrbWindow.ActivePage = activePage;
            var miniOrbPositions = new List<MiniOrbPosition>();
            // Logs only on the first showing; afterwards isNeedShowErrorOldOrders alone keeps the
            // flag on each rebuilt window.
            if (showingOldOrdersError || isNeedShowErrorOldOrders)
            {
                if (showingOldOrdersError)
                {
                    logger.Info("Need show old orders error");
                }
                showingOldOrdersError = false;
                isNeedShowErrorOldOrders = true;
                EnabledHidingErrorWithTimer = true;
                miniOrbWindow.ShowingOldOrdersError = true;
            }

            if (hidingErrorWithTimer)
            {
                hidingErrorWithTimer = false;
                miniOrbWindow.HidingErrorWithTimer = true;
            }

            // Before the first order update, the window has no positions and IsFullScreen is not
            // set.
            if (allOrders == null)
            {
                return miniOrbWindow;
            }

            // With an external number, mobile orders use MiniOrbExternalNumberCountMOP (default 4)
            // and others use MiniOrbExternalNumberCount (default 6), plus SpecialPrefix if
            // present. Otherwise the last MiniOrbInternalNumberCount characters are kept (default
            // 2). For example, "1057" becomes "57".
            foreach (var order in allOrders)
            {
                var externalNumber = !string.IsNullOrWhiteSpace(order.ExternalNumber)
                    ? order.IsMobile ? order.GetOrderExternalNumberBySettings(frontSettings?.MiniOrbExternalNumberCountMOP ?? 4) : order.GetOrderExternalNumberBySettings(frontSettings?.MiniOrbExternalNumberCount ?? 6)
                    : String.Join("", order.OrderNumber.TakeLast(frontSettings?.MiniOrbInternalNumberCount ?? 2));

                if (!string.IsNullOrWhiteSpace(order.ExternalNumber))
                {
                    if (!string.IsNullOrWhiteSpace(order.SpecialPrefix))
                    {
                        order.OrderNumber = order.SpecialPrefix + externalNumber;
                    }
                    else
                    {
                        order.OrderNumber = externalNumber;
                    }
                }
                else
                {
                    // Because the order is changed in place, a later rebuild trims the
                    // already-short number again; with an unchanged count, "57" stays "57".
                    order.OrderNumber = String.Join("", order.OrderNumber.TakeLast(frontSettings?.MiniOrbInternalNumberCount ?? 2));
                }

                if (order.MiniOrbBumpTime is not null)
                {
                    logger.Info($"Order ID {order.Id} after bump. Bump time: {order.MiniOrbBumpTime:O}");
                }
                else
                {
                    logger.Info($"Order ID {order.Id} not bumped yet.");
                }
                // Orders not yet shown get the current time, so they sort after every order that
                // has a shown time.
                miniOrbPositions.Add(new MiniOrbPosition(order.Id, order.OrderNumber, order.MiniOrbDateShown ?? DateTime.Now, order.MiniOrbBumpTime));
            }

            miniOrbWindow.IsFullScreen = frontSettings?.IsFullScreen ?? false;
            // This order defines the zero-based index used by GetOrderIdByNumberFromRemote.
            miniOrbPositions = miniOrbPositions.OrderBy(x => x.ShowTime).ToList();
            miniOrbWindow.MiniOrbPositions.AddRange(miniOrbPositions);

            return miniOrbWindow;
        }

        /// <summary>
        /// Callers already hold lockOrders, so ViewAction runs inside the lock. Storing window
        /// keeps remote bump lookups in line with what was last sent.
        /// </summary>
        private void InternalViewUpdate(bool needReFeelOrders = false)
        {
            if (needReFeelOrders)
            {
                FillOrdersForSend();
            }

            window = CreateMiniOrbWindow();

            // Only the millisecond component of the time is logged.
            logger.Info($"Before ViewAction: {DateTime.Now.Millisecond}");
            ViewAction.Invoke(window);
            logger.Info($"After ViewAction: {DateTime.Now.Millisecond}");
        }

        /// <summary>
        /// Messages have the form "&lt;Prefix&gt; &lt;payload&gt;", and the payload is everything
        /// after the first space. Messages of any other prefix, or blank ones, are ignored.
        /// </summary>
        public void Processing(string message)
        {
            lock (lockOrders)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (message.StartsWith("PluginStatus"))
                    {
                        // Plugin status updates are dropped once loading has succeeded, so the
                        // stored plugin status stops changing from then on.
                        if (!LoadingStatusIsSuccess)
                        {
                            var index = message.IndexOf(' ');
                            var pluginStatus = message.Substring(index + 1, message.Length - (index + 1));
                            pluginStatusDto = SerializeHelper.Deserialize<PluginStatusDto>(pluginStatus);
                            InternalViewUpdate();
                        }
                    }
                    else if (message.StartsWith("KitchenOrderChanged"))
                    {
                        this.KitchenOrderChanged(message);
                    }
                }
            }
        }

        /// <summary>
        /// The payload is merged into the existing miniOrbData by InfoHelper. The old-orders flag
        /// is only raised here, never cleared. The redraw then refills allOrders.
        /// </summary>
        private void KitchenOrderChanged(string message)
        {
            var index = message.IndexOf(' ');
            var kitchenOrdersChanged = message.Substring(index + 1, message.Length - (index + 1));
            miniOrbData = InfoHelper.FillMiniOrbData(miniOrbData, kitchenOrdersChanged);
            if (miniOrbData.HasOldOrdersError)
            {
                showingOldOrdersError = miniOrbData.HasOldOrdersError;
            }

            InternalViewUpdate(needReFeelOrders: true);
        }

        /// <summary>
        /// Errors are ignored entirely until loading has succeeded.
        /// </summary>
        public void ProcessingErrors(string message, int tryCount, int retriesCount)
        {
            logger.Error("KVSBussinesLogic:ProcessingForErrors - Get error " + message);
            lock (lockOrders)
            {
                if (!LoadingStatusIsSuccess)
                {
                    return;
                }

                exceptionMessage = errorParser.GetInternalErrorText(message);
                // While retries remain, the parsed error is shown with its counters. Example: with
                // retriesCount 3, tries 1 and 2 show the parsed text, and try 3 falls through to
                // the final-retry text.
                if (tryCount < retriesCount || retriesCount == 0)
                {
                    this.tryCount = tryCount;
                    this.retriesCount = retriesCount;
                    InternalViewUpdate();
                    return;
                }

                // Without settings, or with TryCount of 0 or less, exceptionMessage already holds
                // the parsed text but no redraw happens.
                if (frontSettings != null)
                {
                    var advToolTimeEnd = frontSettings.TryCount;
                    if (advToolTimeEnd > 0 && tryCount >= retriesCount)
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
        /// Does not redraw; the cleared message disappears at the next update. FillDataForSend can
        /// set it again from miniOrbData.
        /// </summary>
        public void ClearProcessingErrors()
        {
            lock (lockOrders)
            {
                exceptionMessage = string.Empty;
                tryCount = 0;
            }
        }

        /// <summary>
        /// number is a zero-based index into the sorted positions of the last built window.
        /// Guid.Empty is returned if no MiniOrbWindow has been built yet or if the index is past
        /// the end.
        /// </summary>
        internal Guid GetOrderIdByNumberFromRemote(int number)
        {
            lock (lockOrders)
            {
                logger.Info($"Get bump from com adapter for number=\"{number}\"");
                if (window is not MiniOrbWindow miniOrbWindow)
                {
                    return Guid.Empty;
                }

                if (miniOrbWindow.MiniOrbPositions == null || miniOrbWindow.MiniOrbPositions.Count <= 0 || miniOrbWindow.MiniOrbPositions.Count < number + 1)
                {
                    return Guid.Empty;
                }

                var orderId = miniOrbWindow.MiniOrbPositions[number]?.OrderId;
                logger.Info($"send \"{Constants.IdOperations.OrderBump}\" number = \"{number}\"");
                return orderId ?? Guid.Empty;
            }
        }

        public PluginStatusDto GetTerminalStatus()
        {
            //теоретически отправлять можно напрямую, но меняем объект для соответвия структуре FrontMiniOrb
            List<ComponentStatusDto> statusDtos = new List<ComponentStatusDto>();
            // Without kvs status the result is empty even if a plugin status exists.
            if (kvsStatusDto == null)
            {
                return new PluginStatusDto() { ComponentStatuses = statusDtos.ToArray() };
            }
            foreach (var item in kvsStatusDto.ComponentStatuses)
            {
                var kvsStatus = new ComponentStatusDto()
                {
                    Id = item.Id,
                    Messages = item.Messages.ToArray(),
                    Status = item.Status
                };

                statusDtos.Add(kvsStatus);
            }
            // Plugin statuses follow the kvs ones, matching the order used for display in
            // CreateMiniOrbWindow.
            foreach (var item in pluginStatusDto?.ComponentStatuses ?? Array.Empty<ComponentStatusDto>())
            {
                var pluginStatus = new ComponentStatusDto()
                {
                    Id = item.Id,
                    Messages = item.Messages.ToArray(),
                    Status = item.Status
                };

                statusDtos.Add(pluginStatus);
            }

            return new PluginStatusDto() { ComponentStatuses = statusDtos.ToArray() };
        }

        /// <summary>
        /// Returns true only if the old-orders error was being shown. It then arms the one-shot
        /// hiding flag and redraws, so the next window carries HidingErrorWithTimer.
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
            }
            return false;
        }
    }
}
