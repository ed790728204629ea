namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

    /// <summary>
    /// Класс, скрывающий логику работы с запросами в базе данных
    /// </summary>
    public static class BumpStatesHelper
    {
        /// <summary>
        /// Создание статусов из запроса
        /// </summary>
        /// <param name="orderId">ID кухонного заказа</param>
        /// <param name="states">Статусы предметов кухонного заказа</param>
        /// <returns>Статусы кухонного заказа</returns>
        public static BumpStates CreateBumpStates(Guid orderId, KitchenOrderStates states)
        {
            // Both timestamps use local time and are set to the same moment on creation.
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
        /// Создаём список статусов предметов кухонного заказа
        /// </summary>
        /// <param name="states">Статусы предметов кухонного заказа из запроса</param>
        /// <returns>Список статусов предметов кухонного заказа</returns>
        private static List<ItemStates> CreateItemStatesList(KitchenOrderStates states)
        {
            var itemStatesList = new List<ItemStates>();
            // A null request or empty item list yields an empty list, never null, so the stored
            // record always has a list to merge into.
            if (states?.item_states == null || states.item_states.Any() == false)
                return itemStatesList;

            foreach (var item in states.item_states)
            {
                // Null entries in the request are dropped; the rest are cloned so the record does
                // not share objects with the request.
                if(item == null)
                    continue;
                itemStatesList.Add(item.Clone() as ItemStates);
            }

            return itemStatesList;
        }

        /// <summary>
        /// Создаём список статусов кухонного заказа
        /// </summary>
        /// <param name="states">Статусы кухонного заказа из запроса</param>
        /// <returns>Список статусов кухонного заказа</returns>
        private static List<KitchenOrderState> CreateStatesList(KitchenOrderStates states)
        {
            var statesList = new List<KitchenOrderState>();
            if (states?.states == null || states.states.Any() == false)
                return statesList;

            foreach (var state in states.states)
            {
                if (state == null) continue;
                // Order states without a terminal are never stored, since updates are keyed by
                // terminal.
                if (string.IsNullOrWhiteSpace(state.terminal)) continue;
                statesList.Add(state.Clone() as KitchenOrderState);
            }

            return statesList;
        }

        /// <summary>
        /// Добавить статусы в список
        /// </summary>
        /// <param name="statesOld">Старые статусы заказа</param>
        /// <param name="statesNew">Новые статусы заказа</param>
        private static void AddStatesToInfo(List<KitchenOrderState> statesOld, List<KitchenOrderState> statesNew)
        {
            // Incoming states with a blank terminal are skipped, matching what CreateStatesList
            // keeps when a record is first built.
            foreach (var state in statesNew)
            {
                if (string.IsNullOrWhiteSpace(state.terminal))
                    continue;
                // Terminals match case-insensitively under the current culture, so "K1" and "k1"
                // update the same stored state; a new state for an unknown terminal is added as a
                // copy.
                var comparison = statesOld.FirstOrDefault(
                    info => string.Equals(info.terminal, state.terminal,
                        StringComparison.CurrentCultureIgnoreCase));
                if (comparison == null)
                {
                    statesOld.Add(state.Clone() as KitchenOrderState);
                    continue;
                }

                // If the stored state compares equal to the incoming one, nothing is written;
                // otherwise only state and changed are copied over.
                if (comparison.CompareTo(state) == 0) continue;

                comparison.state = state.state;
                comparison.changed = state.changed;
            }
        }

        /// <summary>
        /// Добавить статусы предметов в список
        /// </summary>
        /// <param name="statesOld">Старые статусы предмета</param>
        /// <param name="statesNew">Новые статусы предмета</param>
        private static void AddItemStatesToInfo(List<KitchenOrderItemState> statesOld, List<KitchenOrderItemState> statesNew)
        {
            // Same merge rules as for order states, applied to the states of one item.
            foreach (var state in statesNew)
            {
                if (string.IsNullOrWhiteSpace(state.terminal))
                    continue;
                var comparison = statesOld.FirstOrDefault(
                    info => string.Equals(info.terminal, state.terminal,
                        StringComparison.CurrentCultureIgnoreCase));
                if (comparison == null)
                {
                    statesOld.Add(state.Clone() as KitchenOrderItemState);
                    continue;
                }

                if (comparison.CompareTo(state) == 0) continue;
                comparison.state = state.state;
                comparison.changed = state.changed;
            }
        }


        /// <summary>
        /// Обновить статусы заказа кухни и его предметов
        /// </summary>
        /// <param name="currentStateInfo">Существующие статусы заказа кухни</param>
        /// <param name="orderState">Новые статусы заказа кухни</param>
        public static void UpdateStates(BumpStates currentStateInfo, KitchenOrderStates orderState)
        {
            // A record read without item states gets an empty list so the merge below can add to
            // it.
            if (currentStateInfo.item_states == null)
                currentStateInfo.item_states = new List<ItemStates>();
            
            if (orderState?.item_states != null && orderState.item_states.Any())
            {
                foreach (var state in orderState.item_states)
                {
                    // Item states are matched by id; an incoming item with no stored match is
                    // stored as a copy, so later edits to the request do not reach the record.
                    var item = currentStateInfo.item_states.FirstOrDefault(info => info.id == state.id);
                    if (item == null)
                    {
                        currentStateInfo.item_states.Add(state.Clone() as ItemStates);
                        continue;
                    }

                    if (item.CompareTo(state) == 0) continue;
                    
                    if (item.states == null)
                        item.states = new List<KitchenOrderItemState>();
                    // Quantity, name and product id are refreshed whenever CompareTo reports a
                    // difference.
                    item.productQty = state.productQty;
                    item.name = state.name;
                    item.productId = state.productId;
                    if (state.states != null && item.states.IsEquals(state.states) == false)
                    {
                        // An incoming item without a states list leaves the stored states
                        // untouched.
                        AddItemStatesToInfo(item.states, state.states);
                        continue;
                    }
                }
            }

            
            // An empty or missing list of order states leaves the stored order states untouched
            // rather than clearing them.
            if (orderState?.states == null || orderState.states.Any() == false)
                return;
            // The list is created only when there is something to merge into it.
            if (currentStateInfo.states == null)
                currentStateInfo.states = new List<KitchenOrderState>();
            AddStatesToInfo(currentStateInfo.states, orderState.states);
        }
    }
}
