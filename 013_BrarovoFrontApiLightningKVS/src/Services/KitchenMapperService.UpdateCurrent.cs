using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    // Members of the mapper that its other parts call.
    public partial class KitchenMapperService : IKitchenMapperService
    {
        /// <summary>
        /// Stores the order's positions, status and colour in the order cache.
        /// </summary>
        public void UpdateCurrent(KvsOrderDto orderDto, IKitchenOrder order = null, bool isClearBackgroundColor = false)
        {
            storageService.UpdateOrderInfo(orderDto, sauceMask, order, isClearBackgroundColor);
        }

        /// <summary>
        /// The items of a deleted or paid order stay as they were shown, as Updater keeps them.
        /// </summary>
        private bool IsCanUpdateOrderItems(IKitchenOrder order, KvsOrderDto orderDto)
        {
            return order != null && orderDto?.RoutingData?.deleted != true && orderDto?.RoutingData?.paid != true;
        }

        /// <summary>
        /// Puts back the arrows the cache holds for each item and its modifiers.
        /// </summary>
        private void RestoreModifiersArrows(KvsOrderDto orderDto, OrderInfoCashed infoCashed)
        {
            foreach (var item in orderDto?.Items ?? new List<KitchenItemProductDto>())
            {
                var current = GetCurrentPositionInfo(item, infoCashed?.CurrentPositions);
                if (current == null)
                {
                    continue;
                }

                item.IsDown = current.IsDown;
                RestoreModifiersFromDatabase(item, infoCashed, null);
            }
        }

        /// <summary>
        /// Gives the item's modifiers the arrows the cache holds for them.
        /// </summary>
        private void RestoreModifiersFromDatabase(KitchenItemProductDto item, OrderInfoCashed infoCashed,
            IList<IKitchenOrderCookingItem> productsInOrder)
        {
            var current = GetCurrentPositionInfo(item, infoCashed?.CurrentPositions);
            foreach (var modifier in current == null ? new List<ModifierDto>() : item.Modifiers ?? new List<ModifierDto>())
            {
                var info = CurrentPositionInfo.GetModifierInfo(modifier, current);
                if (info != null)
                {
                    modifier.IsRight = info.IsRight;
                }
            }
        }

        /// <summary>
        /// True when the list already holds this order item.
        /// </summary>
        private bool CheckEqualsKitchenProductItem(KitchenItemProductDto item, IKitchenOrderProductItem productItem)
        {
            return item.Id == productItem.Id;
        }

        /// <summary>
        /// On a drive-thru runner terminal, a skipped-forward order shows the runner's skip label,
        /// and an order that a terminal has checked counts as done.
        /// </summary>
        private void SetOrderFieldsForDTRunner(KvsOrderDto orderDto, TerminalSettings terminalSettings, ISettingsFrontKvs settingsFrontKvs)
        {
            var runner = settingsFrontKvs?.DriveThru?.DTRunner;
            if (orderDto == null || runner == null ||
                !string.Equals(terminalSettings?.TerminalRole, "DTRUNNER", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            if (orderDto.SkipForward == true)
            {
                orderDto.OriginName = runner.SkipOrder;
                orderDto.OriginBackgroundColor = runner.SkipBackgroundColor;
                orderDto.IsVisibleOriginName = true;
                orderDto.ShowOnlyPictureOrigin = false;
            }

            var states = externalDataHelper.GetKitchenOrderDataSerialized<KitchenOrderStates>(orderDto.Id,
                orderDto.AllExternalData, "Brarovo.Front.Api.KDSBalancePlugin.States");
            orderDto.IsDone = states?.states?.Any(state => state.state == KitchenOrderStatus.Checked) == true;
        }

        /// <summary>
        /// With overtaking on, an order of raised cooking priority goes out of turn. The times it
        /// first became and stopped being out of turn are kept from the cache.
        /// </summary>
        private void SetIsOutOfTurn(IKitchenOrder order, KvsOrderDto orderDto, ISettingsFrontKvs settingsFrontKvs,
            TerminalSettings terminalSettings, OutOfTurnInfo cached)
        {
            if (settingsFrontKvs?.OvertakingRulesOutOfTurn?.OvertakingOutOfTurnEnable != true || order == null || orderDto == null)
            {
                return;
            }

            orderDto.IsOutOfTurn = order.CookingPriority > 0;
            orderDto.OutOfTurnIsTrueFirstChanged = cached?.OutOfTurnIsTrueFirstChanged ?? (orderDto.IsOutOfTurn == true ? DateTime.Now : null);
            orderDto.OutOfTurnIsFalseFirstChanged = cached?.OutOfTurnIsFalseFirstChanged ??
                (orderDto.IsOutOfTurn == false && cached?.IsOutOfTurn == true ? DateTime.Now : null);
        }

        private sealed partial class PositionFilter
        {
            private readonly KitchenItemProductDto item;
            private readonly KitchenMapperService mapperService;

            internal PositionFilter(KitchenItemProductDto item, KitchenMapperService mapperService)
            {
                this.item = item;
                this.mapperService = mapperService;
            }
        }
    }
}
