/*
 * Builds the display order of kitchen orders from a flat list, choosing one of three paths in
 * GetSortedOrders from the current settings: drive-thru buckets, presenter show time, or creation
 * time with optional out-of-turn overtaking. The drive-thru path runs four bucket passes in a
 * fixed order. Each pass appends to one shared result list and removes what it took from the
 * shared input list, so later passes see only leftovers. Most passes then call
 * GetMultiOrderListById so that group members follow the order that pulled them in. The settings
 * references can be swapped at any time through the Change methods and are read again on each
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services.Instance
{
    /// <summary>
    /// Сервис для сортировки заказов.
    /// </summary>
    public class SortService : ISortService
    {
        /// <summary>
        /// Глобальные настройки.
        /// </summary>
        private readonly ISettingsKvs settingsPlugin;
        /// <summary>
        /// Настройки системы.
        /// </summary>
        private ISettingsFrontKvs settingsKvs;
        /// <summary>
        /// Настройки терминала.
        /// </summary>
        private TerminalSettings terminalSettings;
        /// <summary>
        /// Интерфейс логгирования.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Конструктор сервиса для сортировки заказов.
        /// </summary>
        public SortService(
            ISettingsKvs settingsGlobal,
            ILog logger, ISettingsFrontKvs settingsKvs,
            TerminalSettings terminalSettings)
        {
            settingsPlugin = settingsGlobal;
            // Not readonly because ChangeSettingsKvs and ChangeTerminalSettings replace these
            // references between sort calls.
            this.settingsKvs = settingsKvs;
            this.terminalSettings = terminalSettings;
            this.logger = logger;
        }

        /// <summary>
        /// Смена настроек системы.
        /// </summary>
        /// <param name="newSettingsKvs">Новые настройки системы.</param>
        public void ChangeSettingsKvs(ISettingsFrontKvs newSettingsKvs)
        {
            // The new reference takes effect on the next read. Every use goes through ?. chains,
            // so null here just turns off the drive-thru and out-of-turn paths.
            settingsKvs = newSettingsKvs;
        }

        /// <summary>
        /// Смена настроек терминала.
        /// </summary>
        /// <param name="terminalSettingsToUpdate">Новые настройки терминала.</param>
        public void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate)
        {
            // Must not be null when GetSortedOrders reaches the role check, because TerminalRole
            // is read there without a null guard.
            terminalSettings = terminalSettingsToUpdate;
        }

        #region Кухня
        /// <summary>
        /// Метод сортировки заказов.
        /// </summary>
        /// <param name="orders">Список заказов для сортировки.</param>
        /// <returns>Отсортированный список заказов.</returns>
        public List<KvsOrderDto> GetSortedOrders(List<KvsOrderDto> orders)
        {
            // Null or empty input gives a new empty list, never the argument itself.
            if (orders == null || !orders.Any())
            {
                return new List<KvsOrderDto>();
            }
            logger.Info("[SortHelper.SortOrders] SortOrders start: ordersCount = {0} get to sort orders {1}",
                orders.Count, string.Join(", ", orders.Select(order => order.Id)));
            // All three drive-thru flags must be true. A null settings object or a null DriveThru
            // section makes each comparison false, which falls through to the other paths.
            if (settingsKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true &&
                settingsKvs?.DriveThru?.PaidInFrontEnable == true &&
                settingsKvs?.DriveThru?.StoredInFrontEnable == true)
            {
                // ToList makes a new list, so the Remove and Clear calls made by
                // SortDriveThruOrders change this copy and not the caller's list.
                orders = orders.Where(order => order.IsParkingOrder != true).ToList();
                logger.Info("[SortHelper.SortOrders] Get orders without parking: ordersCount = {0} get to sort orders {1}",
                orders.Count, string.Join(", ", orders.Select(order => order.Id)));
                return SortDriveThruOrders(orders);
            }

            // String == is an ordinal, case-sensitive match, so only the exact value "PRESENTER"
            // selects show-time ordering. Out-of-turn rules are not applied on this path.
            if (terminalSettings.TerminalRole == "PRESENTER")
            {
                return GetMultiOrderListById(orders.OrderBy(order => order.PresenterDateShown).ToList(), orders);
            }

            // The default path orders by CreateDate (OrderBy is stable for equal dates), then
            // expands groups against the full input.
            var sortedOrders = GetMultiOrderListById(orders.OrderBy(order => order.CreateDate).ToList(), orders);
            // Overtaking is applied only when the flag is explicitly true; a null section leaves
            // the creation-time order as is.
            return settingsKvs?.OvertakingRulesOutOfTurn?.OvertakingOutOfTurnEnable != true ? sortedOrders : GetOutOfTurnOrders(sortedOrders);
        }

        /// <summary>
        /// Сортировка заказов, выданных в окно выдачи.
        /// </summary>
        /// <param name="orders">Список заказов для сортировки.</param>
        /// <returns></returns>
        private List<KvsOrderDto> SortDriveThruOrders(List<KvsOrderDto> orders)
        {
            // The pass order decides the bucket order: paid, saved, not paid, then orders without
            // a background colour. Each pass removes its picks from orders, so an order lands in
            // the first bucket that matches it.
            var sortedListNew = new List<KvsOrderDto>();

            //Оплаченные
            SortPaidOrders(sortedListNew, orders);
            //Сохраненные
            SortSavedOrdersOrders(sortedListNew, orders);
            //Не оплаченные
            SortNotPaidOrders(sortedListNew, orders);
            //Без ColorBack
            SortWithoutBackgroundColorAndNotPaidOrders(sortedListNew, orders);

            // Anything still in orders matched no pass. It is logged and kept after the sorted
            // buckets.
            if (orders != null && orders.Any())
            {
                logger.Info(
                    "SortDriveThruOrders does not can sort order(s) with id = " +
                    string.Join(",", orders.Select(order => order.Id)));
                // A snapshot is needed because Clear would otherwise empty the list being
                // re-added.
                var oldOrders = orders.ToList();
                orders.Clear();
                // The sorted buckets are copied as they are; the Id check below applies only to
                // the leftovers. Leftovers keep their original relative order.
                orders.AddRange(sortedListNew);
                foreach (var order in oldOrders)
                {
                    if (!orders.Any(ord => ord.Id == order.Id))
                    {
                        orders.Add(order);
                    }
                }
            }
            else
            {
                orders.Clear();

                // Each Id is kept once, at its first position. The lookup is linear, so the copy
                // is quadratic in list size.
                foreach (var order in sortedListNew)
                {
                    if (!orders.Any(ord => ord.Id == order.Id))
                    {
                        orders.Add(order);
                    }
                }
            }

            // Returns the same list instance it received, now refilled.
            return orders;
        }

        /// <summary>
        /// Сортировка заказов, оплаченных в текущий сеанс.
        /// </summary>
        /// <param name="sortList">Список для добавления заказов.</param>
        /// <param name="orders">Список заказов для сортировки.</param>
        private void SortPaidOrders(List<KvsOrderDto> sortList, List<KvsOrderDto> orders)
        {
            List<KvsOrderDto> paidOrders;
            // GetSortedOrders enters the drive-thru path only with PaidInFrontEnable true. With
            // the settings unchanged during the call, that path runs the else branch.
            if (settingsKvs?.DriveThru?.PaidInFrontEnable != true)
            {
                if (settingsKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true)
                {
                    // Status is compared with the paid status string, ignoring case under the
                    // current culture. An empty or yellow background is also required.
                    paidOrders = orders?.Where(order
                        => (string.IsNullOrWhiteSpace(order.OrderBackgroundColor) ||
                            order.OrderBackgroundColor == BackgroundColors.YellowColor) && string.Equals(
                            order.OrderStatus, "Оплачен",
                            StringComparison.CurrentCultureIgnoreCase)).ToList();
                }
                else
                {
                    // Orders chosen in this branch are not removed from orders and are not
                    // group-expanded.
                    paidOrders = GetPaidOrdersWithoutDriveThruInfo(orders);
                }

                if (paidOrders != null && paidOrders.Any())
                {
                    sortList.AddRange(paidOrders.OrderBy(order => order.CreateDate));
                }
            }
            else
            {
                // Builds the paid bucket in three parts: orders with a PaymentTime ordered by
                // payment time and group-expanded, then paid-status orders without a PaymentTime,
                // then skip-car orders. Only after all three are collected are they appended and
                // removed from the pool.
                if (orders == null || !orders.Any())
                {
                    return;
                }

                var tempOrders = GetPaidOrders(orders);
                // Expansion runs against the full remaining pool, so unpaid members of a paid
                // group are pulled in here too. A null tempOrders becomes an empty list rather
                // than null.
                tempOrders = GetMultiOrderListById(tempOrders?.OrderBy(order => order.PaymentTime).ToList(), orders);
                var paidOrdersWithoutDriveThru = GetPaidOrdersWithoutDriveThruInfo(orders);
                if (paidOrdersWithoutDriveThru != null && paidOrdersWithoutDriveThru.Any())
                {
                    if (tempOrders == null)
                    {
                        tempOrders = new List<KvsOrderDto>();
                    }

                    tempOrders.AddRange(paidOrdersWithoutDriveThru.OrderBy(order => order.CreateDate));
                }

                // An order passes this filter and the one below only when its status equals both
                // settingsPlugin.SkipCar and the paid status string, ignoring case.
                var skipCarOrders = orders?.Where(order =>
                    order.IsSkipCar && string.Equals(order
                            .OrderStatus,
                        settingsPlugin.SkipCar,
                        StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
                if (skipCarOrders != null && skipCarOrders.Any())
                {
                    var paidOrdersWithoutDriveThru1 =
                        GetPaidOrdersWithoutDriveThruInfo(skipCarOrders);
                    if (paidOrdersWithoutDriveThru1 != null && paidOrdersWithoutDriveThru1.Any())
                    {
                        tempOrders.AddRange(paidOrdersWithoutDriveThru1.OrderBy(order => order.CreateDate));
                    }
                }

                if (tempOrders == null || !tempOrders.Any())
                {
                    return;
                }

                logger.Info(
                    "SortHelper: SortOrders found paidOrders for add" +
                    $" count = {tempOrders.Count} - " +
                    string.Join(", ", tempOrders.Select(order => order.Id)));
                sortList.AddRange(tempOrders);

                // List.Remove drops the first matching element. A call for an item that is already
                // gone returns false and changes nothing.
                foreach (var order in tempOrders)
                {
                    orders.Remove(order);
                }
            }
        }

        /// <summary>
        /// Получение оплаченных заказов.
        /// </summary>
        /// <param name="orders">Исходный список заказов.</param>
        private List<KvsOrderDto> GetPaidOrders(List<KvsOrderDto> orders)
        {
            // Returns null, not an empty list, for null or empty input. Callers must allow for
            // that.
            if (orders == null || !orders.Any())
            {
                return null;
            }

            List<KvsOrderDto> arrayPaidOrders;
            if (settingsKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true)
            {
                // GroupId == null keeps standalone orders and group owners. Yellow is accepted
                // only for orders created on the payment terminal.
                arrayPaidOrders = orders.Where(order =>
                        order.PaymentTime != null &&
                        (string.IsNullOrWhiteSpace(order.OrderBackgroundColor) ||
                         order.OrderBackgroundColor == BackgroundColors.GreenColor ||
                         (order.CreatedOnPaymentTerminal &&
                          order.OrderBackgroundColor == BackgroundColors.YellowColor)) &&
                        order.GroupId == null)
                    .ToList();
            }
            else
            {
                arrayPaidOrders = orders.Where(order =>
                        order.PaymentTime != null &&
                        (string.IsNullOrWhiteSpace(order.OrderBackgroundColor) ||
                         order.OrderBackgroundColor == BackgroundColors.GreenColor) &&
                        order.GroupId == null)
                    .ToList();
            }

            if (!orders.Any())
            {
                return arrayPaidOrders;
            }

            // Picks group members whose GroupId matches no Id in the list, meaning the owner is
            // absent, for example because an earlier pass removed it. The nested All call makes
            // this scan quadratic.
            var lastMultiPaidOrders = orders?.Where(order =>
                    order.GroupId != null &&
                    order.PaymentTime != null &&
                    (order.OrderBackgroundColor == BackgroundColors.GreenColor ||
                     string.IsNullOrWhiteSpace(order.OrderBackgroundColor)) &&
                    orders.All(orderDto => orderDto.Id != order.GroupId))
                .ToList();
            if (settingsKvs?.DriveThru?.CreatedOnPaymentTerminalEnable == true)
            {
                // When this flag is on, yellow orphaned members are accepted without the
                // CreatedOnPaymentTerminal check used above.
                var lastYellowMultiPaidOrders = orders?.Where(order =>
                        order.GroupId != null &&
                        order.PaymentTime != null &&
                        order.OrderBackgroundColor == BackgroundColors.YellowColor &&
                        orders.All(orderDto => orderDto.Id != order.GroupId))
                    .ToList();
                if (lastYellowMultiPaidOrders != null && lastYellowMultiPaidOrders.Any())
                {
                    lastMultiPaidOrders.AddRange(lastYellowMultiPaidOrders);
                }
            }

            if (lastMultiPaidOrders == null || !lastMultiPaidOrders.Any())
            {
                return arrayPaidOrders;
            }

            // Standalone orders come first and orphans after them; the caller then reorders the
            // whole set by PaymentTime.
            arrayPaidOrders.AddRange(lastMultiPaidOrders);
            return arrayPaidOrders;
        }

        /// <summary>
        /// Получение оплаченных заказов без информации окна выдачи.
        /// </summary>
        /// <param name="orders">Исходный список заказов.</param>
        /// <returns></returns>
        private List<KvsOrderDto> GetPaidOrdersWithoutDriveThruInfo(List<KvsOrderDto> orders)
        {
            if (orders == null)
            {
                return null;
            }

            // Covers orders marked paid by status that carry no PaymentTime.
            return orders.Where(order =>
                order.PaymentTime == null &&
                string.Equals(order.OrderStatus, "Оплачен", StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Сортировка сохраненных заказов.
        /// </summary>
        /// <param name="sortList">Список для добавления заказов.</param>
        /// <param name="orders">Список заказов для сортировки.</param>
        private void SortSavedOrdersOrders(List<KvsOrderDto> sortList, List<KvsOrderDto> orders)
        {
            if (settingsKvs?.DriveThru?.StoredInFrontEnable != true)
            {
                return;
            }

            // A null list is not caught here, because null?.Any() is null rather than false. It
            // flows on to an empty expansion and adds nothing.
            if (orders?.Any() == false)
            {
                return;
            }

            // Takes only orders that have a SaveTime and a green or empty background.
            var savedOrders = orders?
                .Where(order => order.SaveTime != null &&
                                (string.IsNullOrWhiteSpace(order.OrderBackgroundColor) || order.OrderBackgroundColor == BackgroundColors.GreenColor)).ToList();
            if (savedOrders?.Any() == false)
            {
                return;
            }

            // Ordered by SaveTime; expansion draws on what earlier passes left in orders.
            savedOrders = GetMultiOrderListById(savedOrders?.OrderBy(order => order.SaveTime).ToList(), orders);
            if (savedOrders == null)
            {
                return;
            }

            logger.Info(
                "SortHelper: SortOrders found savedOrders for add" +
                $" count = {savedOrders.Count} - " +
                string.Join(", ", savedOrders.Select(order => order.Id)));
            sortList.AddRange(savedOrders);
            foreach (var order in savedOrders)
            {
                orders?.Remove(order);
            }
        }

        /// <summary>
        /// Сортировка неоплаченных заказов.
        /// </summary>
        /// <param name="sortList">Список для добавления заказов.</param>
        /// <param name="orders">Список заказов для сортировки.</param>
        private void SortNotPaidOrders(List<KvsOrderDto> sortList, List<KvsOrderDto> orders)
        {
            if (orders == null || !orders.Any())
            {
                return;
            }

            var tempNotPaidOrders = new List<KvsOrderDto>();
            // With parking off, parking orders are excluded from this bucket. With parking on,
            // every non-paid order is taken.
            if (settingsKvs?.DriveThru?.ParkingEnable != true)
            {
                var notPaidOrders = orders.Where(order => !order.IsParkingOrder && !string.Equals(order
                            .OrderStatus,
                        "Оплачен",
                        StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
                if (notPaidOrders != null && notPaidOrders.Any())
                {
                    tempNotPaidOrders.AddRange(notPaidOrders);
                }
            }
            else
            {
                var notPaidOrders = orders.Where(order => !string.Equals(order
                            .OrderStatus, "Оплачен",
                        StringComparison.CurrentCultureIgnoreCase)).ToList();
                if (notPaidOrders != null && notPaidOrders.Any())
                {
                    tempNotPaidOrders.AddRange(notPaidOrders);
                }
            }

            if (!tempNotPaidOrders.Any())
            {
                return;
            }

            // Ordered by CreateDate and expanded, so paid members of an unpaid group also move
            // into this bucket.
            tempNotPaidOrders = GetMultiOrderListById(tempNotPaidOrders.OrderBy(order =>
                    order.CreateDate)
                .ToList(), orders);
            if (tempNotPaidOrders == null)
            {
                return;
            }

            logger.Info(
                "SortHelper: SortOrders found notPaidOrders for add" +
                $" count = {tempNotPaidOrders.Count} - " +
                string.Join(", ", tempNotPaidOrders.Select(order => order.Id)));
            sortList.AddRange(tempNotPaidOrders);

            // Removal leaves only unmatched orders for the next pass and for the leftover step in
            // SortDriveThruOrders.
            foreach (var order in tempNotPaidOrders)
            {
                orders.Remove(order);
            }
        }

        /// <summary>
        /// Получение списка отсортированных припаркованных заказов.
        /// </summary>
        /// <param name="orders">Список заказов для отображения.</param>
        /// <returns>Список отфильтрованных заказов.</returns>
        public List<KvsOrderDto> GetSortedParkedOrders(List<KvsOrderDto> orders)
        {
            // Without parking enabled there is no parked list, even when orders are supplied.
            if (settingsKvs?.DriveThru?.ParkingEnable != true)
            {
                return new List<KvsOrderDto>();
            }

            if (orders == null || !orders.Any())
            {
                return new List<KvsOrderDto>();
            }

            // Ordered by ParkingTime, then each order is followed by its group as found by
            // GetMultiOrderParkedListById.
            orders = GetMultiOrderParkedListById(orders?.OrderBy(order => order.ParkingTime).ToList(), orders);
            if (orders == null)
            {
                return new List<KvsOrderDto>();
            }

            logger.Info(
                "SortHelper: SortOrders found parkedOrders for add" +
                $" count = {orders.Count} - " +
                string.Join(", ", orders.Select(order => order.Id)));
            return orders;
        }
        #endregion

        #region Дисплей/История
        /// <summary>
        /// Сортировка заказов истории.
        /// </summary>
        /// <param name="orders">Заказы истории.</param>
        /// <returns>Отсортированный список заказов.</returns>
        public List<KvsOrderDto> SortHistoryOrders(ConcurrentDictionary<int, KvsOrderDto> orders)
        {
            // The result is empty unless there is at least one order and every order is done.
            if (orders == null || !orders.Any() || !orders.All(order => order.Value.IsDone))
            {
                return new List<KvsOrderDto>();
            }

            if (orders.Count == 1)
            {
                return new List<KvsOrderDto> { orders.First().Value };
            }

            var historyOrders = new List<KvsOrderDto>();
            // Reads keys 0 through Count-1, so the dictionary is expected to be keyed by
            // consecutive integers from 0. A missing key throws KeyNotFoundException.
            for (var i = 0; i < orders.Count; i++)
            {
                historyOrders.Add(orders[i]);
            }

            var sortedMulti = GetMultiOrderHistoryListById(historyOrders);
            logger.Info(
                "SortHelper: SortHistoryOrders found sortedMulti for add" +
                $" count = {sortedMulti.Count} - " +
                string.Join(", ", sortedMulti.Select(order => order.Id)));
            // The result is always a new list, even when GetMultiOrderHistoryListById hands back
            // its input unchanged.
            var result = new List<KvsOrderDto>();
            foreach (var order in sortedMulti)
            {
                result.Add(order);
            }

            return result;
        }

        /// <summary>
        /// Сортировка заказов без цвета фона и неоплаченных заказов.
        /// </summary>
        /// <param name="sortList">Список для добавления заказов.</param>
        /// <param name="orders">Список заказов для сортировки.</param>
        private void SortWithoutBackgroundColorAndNotPaidOrders(List<KvsOrderDto> sortList, List<KvsOrderDto> orders)
        {
            // This pass runs only when parking is enabled.
            if (settingsKvs?.DriveThru?.ParkingEnable != true)
            {
                return;
            }

            if (orders == null || !orders.Any())
            {
                return;
            }

            // Takes non-paid orders with no background colour that earlier passes left in orders.
            var tempNotPaidOrders = orders.Where(order =>
                    string.IsNullOrWhiteSpace(order.OrderBackgroundColor) && !string.Equals(order.OrderStatus,
                        "Оплачен",
                        StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            if (tempNotPaidOrders == null || !tempNotPaidOrders.Any())
            {
                return;
            }

            tempNotPaidOrders = GetMultiOrderListById(tempNotPaidOrders.OrderBy(order =>
                    order.CreateDate)
                .ToList(), orders);
            if (tempNotPaidOrders == null)
            {
                return;
            }

            logger.Info(
                "SortHelper: SortOrders found withoutBackgroundColorAndNotPaidOrders for add" +
                $" count = {tempNotPaidOrders.Count} - " +
                string.Join(", ", tempNotPaidOrders.Select(order => order.Id)));
            sortList.AddRange(tempNotPaidOrders);

            foreach (var order in tempNotPaidOrders)
            {
                orders.Remove(order);
            }
        }
        #endregion

        #region Групповые заказы
        /// <summary>
        /// Получение групповых заказов.
        /// </summary>
        /// <param name="uniqueOrders">Исходный список заказов.</param>
        /// <param name="orders">Полный список заказов.</param>
        private List<KvsOrderDto> GetMultiOrderListById(
            List<KvsOrderDto> uniqueOrders, List<KvsOrderDto> orders)
        {
            // A null source gives an empty list, never null, which makes the null checks after the
            // calls unnecessary.
            if (uniqueOrders == null)
            {
                return new List<KvsOrderDto>();
            }

            var tempMulties = new List<KvsOrderDto>();
            foreach (var uniqueOrder in uniqueOrders)
            {
                // An order already emitted as part of an earlier group keeps that earlier
                // position.
                if (tempMulties.Any(ord => ord.Id == uniqueOrder.Id))
                {
                    continue;
                }

                // Matches the order itself, its members (GroupId equal to its Id) and its siblings
                // (same non-null GroupId). When the full list is null nothing matches, so the
                // result is empty.
                var tempOrderListById = orders?.Where(order =>
                        order.GroupId == uniqueOrder.Id || order.Id == uniqueOrder.Id || (order.GroupId != null && order.GroupId == uniqueOrder.GroupId))
                    .ToList();
                if (tempOrderListById == null || !tempOrderListById.Any())
                {
                    continue;
                }

                // An owner that has at least one member is placed first, even if a member has an
                // earlier CreateDate. Example: sorted [A owner, C, B with GroupId A] gives A, B,
                // C.
                if (uniqueOrder.IsOwnerGroup && tempOrderListById.Any(ord => ord.GroupId == uniqueOrder.Id))
                {
                    tempMulties.Add(uniqueOrder);
                }

                // The rest of the group follows in CreateDate order. Ids already emitted are
                // skipped, so each order appears once.
                foreach (var multiOrder in tempOrderListById.OrderBy(order => order.CreateDate))
                {
                    if (tempMulties.Any(ord => ord.Id == multiOrder.Id))
                    {
                        continue;
                    }

                    tempMulties.Add(multiOrder);
                }
            }

            return tempMulties;
        }

        /// <summary>
        /// Получение групповых заказов.
        /// </summary>
        /// <param name="uniqueOrders">Исходный список заказов.</param>
        /// <param name="orders">Полный список заказов.</param>
        private List<KvsOrderDto> GetMultiOrderParkedListById(
            List<KvsOrderDto> uniqueOrders, List<KvsOrderDto> orders)
        {
            if (uniqueOrders == null)
            {
                return new List<KvsOrderDto>();
            }

            var tempMulties = new List<KvsOrderDto>();
            foreach (var uniqueOrder in uniqueOrders)
            {
                if (tempMulties.Any(ord => ord.Id == uniqueOrder.Id))
                {
                    continue;
                }

                // Group membership is decided by IsMulti(uniqueOrder) together with the order
                // itself.
                var tempOrderListById = orders.Where(o => o.Id == uniqueOrder.Id || o.IsMulti(uniqueOrder)).ToList();
                var sortedTempOrders = tempOrderListById.OrderBy(order => order.CreateDate);
                // Unlike GetMultiOrderListById, the matched orders are added without checking
                // which are already in the result.
                tempMulties.AddRange(sortedTempOrders);
            }

            return tempMulties;
        }

        /// <summary>
        /// Получение групповых заказов.
        /// </summary>
        /// <param name="uniqueOrders">Исходный список заказов.</param>
        private List<KvsOrderDto> GetMultiOrderHistoryListById(List<KvsOrderDto> uniqueOrders = null)
        {
            if (uniqueOrders == null)
            {
                return new List<KvsOrderDto>();
            }

            // When every order is a non-owner group member, the input list itself is returned
            // unchanged.
            if (uniqueOrders.All(order => !order.IsOwnerGroup && order.GroupId != null))
            {
                return uniqueOrders;
            }

            var tempMulties = new List<KvsOrderDto>();
            foreach (var uniqueOrder in uniqueOrders)
            {
                if (tempMulties.Any(ord => ord.Id == uniqueOrder.Id))
                {
                    continue;
                }

                if (uniqueOrder.GroupId != null)
                {
                    // A member is emitted here only when its owner is absent from the list.
                    // Otherwise it is placed later, under its owner.
                    if (!uniqueOrders.Any(order =>
                        order.IsOwnerGroup && order.Id == uniqueOrder?.GroupId))
                    {
                        tempMulties.Add(uniqueOrder);
                    }

                    continue;
                }

                // An order without a GroupId is emitted at its own position, followed by its
                // members ordered by CreateDate. Example: [B with GroupId A, A owner, C] gives A,
                // B, C.
                tempMulties.Add(uniqueOrder);
                var tempOrderListById = uniqueOrders.Where(order => order.GroupId == uniqueOrder.Id)
                    .ToList();
                if (tempOrderListById == null || !tempOrderListById.Any())
                {
                    continue;
                }

                foreach (var multiOrder in tempOrderListById.OrderBy(order => order.CreateDate))
                {
                    if (tempMulties.Any(ord => ord.Id == multiOrder.Id))
                    {
                        continue;
                    }

                    // Owners are never placed inside another order's member run.
                    if (!multiOrder.IsOwnerGroup)
                    {
                        tempMulties.Add(multiOrder);
                    }
                }
            }

            return tempMulties;
        }
        #endregion

        /// <summary>
        /// Сортировка отсортированных заказов с учетом параметров перегоняемости заказов.
        /// </summary>
        /// <param name="sortOrders">Список отсортированных заказов.</param>
        /// <returns>Список отсортированных заказов.</returns>
        private List<KvsOrderDto> GetOutOfTurnOrders(List<KvsOrderDto> sortOrders)
        {
            // Out-of-turn candidates have an OutOfTurnIsTrueFirstChanged time and no
            // OutOfTurnIsFalseFirstChanged time, or one later than the true time.
            var outOfTurnOrders = sortOrders.Where(o =>
                o.OutOfTurnIsTrueFirstChanged != null &&
                (o.OutOfTurnIsFalseFirstChanged == null ||
                 o.OutOfTurnIsTrueFirstChanged < o.OutOfTurnIsFalseFirstChanged)).ToList();
            if (!outOfTurnOrders.Any())
            {
                return sortOrders;
            }

            // Orders still flagged out of turn come first, then the rest, each group ordered by
            // the time it was first flagged.
            var outOfTurnSorted = outOfTurnOrders.Where(o => o.IsOutOfTurn == true)
                .OrderBy(o => o.OutOfTurnIsTrueFirstChanged)
                .ToList();
            outOfTurnSorted.AddRange(outOfTurnOrders
                .Where(o => o.IsOutOfTurn != true)
                .OrderBy(o => o.OutOfTurnIsTrueFirstChanged)
            );
            outOfTurnOrders = outOfTurnSorted;
            // If every order is a candidate, the reordered list is the whole result.
            if (outOfTurnOrders.Count == sortOrders.Count)
            {
                return outOfTurnOrders;
            }

            var sorted = new Dictionary<Guid, KvsOrderDto>();
            // The configured start number is 1-based and defaults to 1. Subtracting one gives the
            // 0-based slot where the out-of-turn block may first appear.
            var targetOrderNumber = (settingsKvs
                                            ?.OvertakingRulesOutOfTurn
                                            ?.OvertakingStartOrderNumber ?? 1) - 1;
            // Zero or negative start numbers clamp to slot 0, the top of the list.
            targetOrderNumber = targetOrderNumber > 0 ? targetOrderNumber : 0;
            var isFirstPosSaved = true;
            var i = 0;
            // Example: start number 2 gives target 1. [N1, N2, N3, X], with X a candidate, gives
            // N1, X, N2, N3: X is inserted before N2, and later skipped as a duplicate.
            foreach (var order in sortOrders)
            {
                // i still advances for orders already placed with the block, so slot counting
                // follows positions in sortOrders.
                if (sorted.ContainsKey(order.Id))
                {
                    ++i;
                    continue;
                }

                // The block goes in before the first order at or past the target slot that is not
                // currently out of turn. If no order qualifies, the block is never inserted and
                // orders keep their positions.
                if (isFirstPosSaved && i >= targetOrderNumber &&
                    (order.IsOutOfTurn != true ||
                     (order.OutOfTurnIsTrueFirstChanged != null &&
                      order.OutOfTurnIsFalseFirstChanged != null &&
                      order.OutOfTurnIsFalseFirstChanged <
                      order.OutOfTurnIsTrueFirstChanged))
                )
                {
                    foreach (var special in outOfTurnOrders)
                    {
                        sorted.Add(special.Id, special);
                    }

                    if (!sorted.ContainsKey(order.Id))
                    {
                        sorted.Add(order.Id, order);
                    }

                    isFirstPosSaved = false;
                    ++i;
                    continue;
                }

                // A candidate met before the insertion point stays where it is and is taken out of
                // the block so it is not added twice.
                if (isFirstPosSaved && outOfTurnOrders.Contains(order))
                {
                    outOfTurnOrders.Remove(order);
                }

                sorted.Add(order.Id, order);
                ++i;
            }

            // The result is read back from the dictionary's Values.
            return sorted.Values.ToList();
        }
    }
}
