/*
 * Builds and refreshes a BumpInfoData record from a kitchen order's data DTO and the live order,
 * changing the record in place. CreateBumpInfo and UpdateBumpInfo first merge order-level and
 * item-level actions keyed by terminal code. They then copy amount and print time from the order's
 * product items, matched by id. UpdateBumpInfoForAverage separately syncs flags, order number,
 * shown date and write-off name from a KvsOrderDto.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.KVS.Domain;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers
{
    public static class BumpInfoDataHelper
    {
        public static BumpInfoData CreateBumpInfo(IKitchenOrder order, KitchenOrderDataDto orderData, DateTime timeCreated)
        {
            // A deleted DTO yields no record at creation, while UpdateBumpInfo still accepts one
            // and stores its deleted flag.
            if ((orderData == null) || orderData.deleted || (orderData.actions?.Any() != true))
            {
                return null;
            }

            // Deleted is not set here; Id comes from the order and the time from the caller.
            var bumpInfo = new BumpInfoData
            {
                Id = order.Id,
                TimeCreated = timeCreated,
                Clear = orderData.clear
            };

            AddActionAndItemsToBumpInfo(bumpInfo, orderData);

            AddPositionInfoFromOrder(order, bumpInfo);

            return bumpInfo;
        }

        public static void UpdateBumpInfo(IKitchenOrder order, BumpInfoData bumpInfo, KitchenOrderDataDto orderData)
        {
            if (bumpInfo == null)
            {
                return;
            }

            // Without actions nothing changes, including Clear and Deleted.
            if ((orderData == null) || (orderData.actions?.Any() != true))
            {
                return;
            }

            bumpInfo.Clear = orderData.clear;
            bumpInfo.Deleted = orderData.deleted;

            AddActionAndItemsToBumpInfo(bumpInfo, orderData);

            AddPositionInfoFromOrder(order, bumpInfo);
        }

        public static void UpdateBumpInfoForAverage(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            if (bumpInfo == null)
            {
                return;
            }

            // Each field is written only when it differs, which ends in the same state as plain
            // assignment.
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

            // The comparison ignores case under the current culture, so stored "a12" against
            // incoming "A12" keeps the stored casing.
            if (!string.Equals(orderDto.OrderNumber, bumpInfo.OrderNumber, StringComparison.CurrentCultureIgnoreCase))
            {
                bumpInfo.OrderNumber = orderDto.OrderNumber;
            }

            if (bumpInfo.DateShown != orderDto.DateShown)
            {
                bumpInfo.DateShown = orderDto.DateShown;
            }

            // The DTO's WriteOffName is stored in WriteOffData.
            if (!string.Equals(orderDto.WriteOffName, bumpInfo.WriteOffData, StringComparison.CurrentCultureIgnoreCase))
            {
                bumpInfo.WriteOffData = orderDto.WriteOffName;
            }
        }

        private static void AddActionAndItemsToBumpInfo(BumpInfoData bumpInfo, KitchenOrderDataDto orderData)
        {
            if (orderData?.actions?.Any() != true)
            {
                return;
            }

            // Actions are matched by terminalCode. An unseen terminal adds a Clone of the action.
            // A matched one that differs by CompareTo takes only bumpToStatusCode. Stored actions
            // missing from the DTO are kept.
            foreach (var action in orderData.actions)
            {
                var kvsAction = bumpInfo.Actions.FirstOrDefault(info => info.terminalCode == action.terminalCode);
                if (kvsAction == null)
                {
                    bumpInfo.Actions.Add(action.Clone() as KVSActionDto);
                }
                else if (kvsAction.CompareTo(action) != 0)
                {
                    kvsAction.bumpToStatusCode = action.bumpToStatusCode;
                }
            }

            // Items are merged only after the actions, and only when the DTO lists any.
            if (orderData?.items?.Any() != true)
            {
                return;
            }

            foreach (var item in orderData.items)
            {
                // Items without actions are skipped even if new, so they never enter the record.
                if (item.actions?.Any() == true)
                {
                    var bumpItem = bumpInfo.Items.FirstOrDefault(info => info.id == item.id);
                    if (bumpItem == null)
                    {
                        bumpInfo.Items.Add(new BumpItemData(item));
                    }
                    else if (item.CompareTo(bumpItem) != 0)
                    {
                        // A changed item takes the deleted flag, then merges its own actions by
                        // terminal code with the same rules as the order level.
                        bumpItem.deleted = item.deleted;

                        foreach (var action in item.actions)
                        {
                            var kvsAction = bumpItem.actions.FirstOrDefault(info => info.terminalCode == action.terminalCode);
                            if (kvsAction == null)
                            {
                                bumpItem.actions.Add(action.Clone() as KVSActionDto);
                            }
                            else if (kvsAction.CompareTo(action) != 0)
                            {
                                kvsAction.bumpToStatusCode = action.bumpToStatusCode;
                            }
                        }
                    }
                }
            }
        }

        private static void AddPositionInfoFromOrder(IKitchenOrder order, BumpInfoData bumpInfo)
        { 
            if (order == null)
            {
                return;
            }

            if (bumpInfo == null) 
            {
                return;
            }

            if (bumpInfo.Items?.Any() != true)
            {
                return;
            }

            // Only product items count. A bump item with id 5 and no order item 5 keeps its
            // earlier Amount and PrintTime.
            var items = order.Items?.OfType<IKitchenOrderProductItem>().ToList();
            if (items?.Any() != true)
            {
                return;
            } 

            foreach (var bumpItem in bumpInfo.Items) 
            {
                if (bumpItem != null)
                {
                    var item = items.FirstOrDefault(orderItem => orderItem.Id == bumpItem.id);
                    if (item != null)
                    {
                        bumpItem.Amount = item.Amount;
                        bumpItem.PrintTime = item.PrintTime;
                    }
                }
            }
        }
    }
}
