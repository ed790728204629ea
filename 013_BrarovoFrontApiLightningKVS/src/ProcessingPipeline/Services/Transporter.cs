/*
 * Rearranges kitchen orders across three pipeline levels. It gathers the orders of all levels and
 * builds one ordered list, using either a plain queue rule or a drive-thru rule chosen from the
 * KVS settings. It then walks that list and pulls orders upward, so the first level and then the
 * second each hold up to ten of them. Transporting is the entry point: it works only when some
 * level reports a change, runs the redistribution inside each level's SafeAction, and sends the
 * first level if it ended up changed. Priority orders (parking or out-of-turn) get an extra pass
 * with no count limit that pulls them onto the first level. The two settings fields can be
 * replaced at runtime and are read again on every redistribution.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Helpers;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
    /// <summary>
    /// Класс выполняющий физическое перемещение заказов по уровням в соответствии с конфигурацией
    /// </summary>
    public class Transporter : ITransporter
    {
        #region fields

        /// <summary>
        /// Настройки ККС
        /// </summary>
        private ISettingsFrontKvs settingsFrontKvs;

        /// <summary>
        /// Хранилище БД
        /// </summary>
        private readonly IStorageService storageService;

        /// <summary>
        /// Количество заказов выводимых на уровни L1 и L2
        /// </summary>
        private const int countOrdersForLevelL1L2 = 10;

        /// <summary>
        /// Текущие настройки терминала
        /// </summary>
        private TerminalSettings terminalSettings;

        /// <summary>
        /// Маска соусов
        /// </summary>
        private readonly string sauceMask;

        #endregion

        #region constructor

        /// <summary>
        /// Инициализирует экземпляр класса
        /// </summary>
        /// <param name="settingsFrontKvs">Настройки ККС</param>
        /// <param name="terminalSettings">Настройки терминала</param>
        /// <param name="storageService">Хранилище БД</param>
        /// <param name="sauceMask">Маска соусов</param>
        public Transporter(ISettingsFrontKvs settingsFrontKvs, TerminalSettings terminalSettings, IStorageService storageService, string sauceMask)
        {
            this.settingsFrontKvs = settingsFrontKvs;
            this.terminalSettings = terminalSettings;
            this.storageService = storageService;
            this.sauceMask = sauceMask;

        }

        #endregion

        #region public methods

        /// <summary>
        /// Выполняет перемещение заказов по уровням
        /// </summary>
        /// <param name="levels">Уровни конвейера</param>
        public void Transporting(IProcessingQueueLevel[] levels)
        {
            // The array must hold at least three levels. Index 0 is the only level that Send is
            // called on here.
            var l1 = levels[0];
            var l2 = levels[1];
            var l3 = levels[2];

            // When no level carries a change flag, the call does nothing.
            if (l1.IsChanged || l2.IsChanged || l3.IsChanged)
            {
                // The three SafeAction calls are nested in the fixed order l1, l2, l3. The
                // redistribution runs inside all three, while Send on l1 runs only inside l1's.
                l1.SafeAction(() =>
                {
                    l2.SafeAction(() =>
                    {
                        l3.SafeAction(() =>
                        {
                            // Cleared before the redistribution, so that afterwards the flag
                            // reflects only changes made during it, such as a background colour
                            // change on an order held by l1.
                            l1.IsChanged = false;

                            TransportingOrders(l1, l2, l3);

                            // The l2 and l3 flags are cleared only after TransportingOrders has
                            // returned normally.
                            l2.IsChanged = l3.IsChanged = false;
                        });
                    });

                    // Sending happens after the SafeAction calls of l2 and l3 have returned, but
                    // still inside l1's.
                    if (l1.IsChanged)
                    {
                        l1.Send();
                        l1.IsChanged = false;
                    }
                });
            }
        }

        /// <summary>
        /// Меняет настройки ККС в процессе выполнения
        /// </summary>
        /// <param name="settingsFrontKvsToUpdate">Настройки ККС которые нужно установить</param>
        public void ChangeSettingsKvs(ISettingsFrontKvs settingsFrontKvsToUpdate)
        {
            // The new settings take effect at the next TransportingOrders call; nothing is
            // recomputed here.
            this.settingsFrontKvs = settingsFrontKvsToUpdate;
        }

        /// <summary>
        /// Меняет настройки терминала в процессе выполнения
        /// </summary>
        /// <param name="terminalSettingsToUpdate">Настройки терминала которые нужно установить</param>
        public void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate)
        {
            // Read at the next redistribution, where TerminalRole picks the sort key of queue
            // mode.
            this.terminalSettings = terminalSettingsToUpdate;
        }

        #endregion

        #region private methods        

        /// <summary>
        /// Перемещение заказов по уровням
        /// </summary>
        /// <param name="l1">Уровень 1</param>
        /// <param name="l2">Уровень 2</param>
        /// <param name="l3">Уровень 3</param>
        private void TransportingOrders(IProcessingQueueLevel l1, IProcessingQueueLevel l2,
            IProcessingQueueLevel l3)
        {
            #region Вычисление списков заказов

            try
            {
                // sortedOrders is the main ordering. orderedOutOfTurnOrders is filled only in
                // drive-thru mode with parking, and outOfTurnOrders only in queue mode; each feeds
                // a later pass without a count limit.
                List<KvsOrderDto> sortedOrders = new List<KvsOrderDto>(), 
                    orderedOutOfTurnOrders = new List<KvsOrderDto>(),
                    outOfTurnOrders = new List<KvsOrderDto>();

                // Queue mode is used when there are no settings, no drive-thru section, or all
                // four drive-thru features are off. Because settingsFrontKvs may be null in this
                // branch, later reads of it use null-conditional access.
                if (settingsFrontKvs == null || settingsFrontKvs.DriveThru == null || 
                     (!settingsFrontKvs.DriveThru.PaidInFrontEnable &&
                      !settingsFrontKvs.DriveThru.StoredInFrontEnable &&
                      !settingsFrontKvs.DriveThru.ParkingEnable && 
                      !settingsFrontKvs.DriveThru.CreatedOnPaymentTerminalEnable))
                {
                    #region Очередь

                    sortedOrders.AddRange(l1.GetOrders());
                    sortedOrders.AddRange(l2.GetOrders());
                    sortedOrders.AddRange(l3.GetOrders());

                    // The role is matched as an exact string. A presenter orders by when the order
                    // was shown there; every other role orders by creation date.
                    if (terminalSettings.TerminalRole == "PRESENTER")
                    {
                        sortedOrders = sortedOrders.OrderBy(o => o.PresenterDateShown).ToList();
                    }
                    else
                    {
                        sortedOrders = sortedOrders.OrderBy(o => o.CreateDate).ToList();

                        // Only an explicit true enables the split; a null settings object or rule
                        // section leaves all orders in the normal list.
                        if (settingsFrontKvs?.OvertakingRulesOutOfTurn?.OvertakingOutOfTurnEnable == true)
                        {
                            // An order counts as out of turn if it is flagged now, or if both
                            // timestamps exist and it was first set to true before it was first
                            // set to false. Example: true first at minute 1 and false first at
                            // minute 5 keeps it out of turn even though IsOutOfTurn is now false.
                            outOfTurnOrders = sortedOrders.Where(o =>
                            {
                                return o.IsOutOfTurn == true || 
                                    (o.OutOfTurnIsTrueFirstChanged.HasValue &&
                                        o.OutOfTurnIsFalseFirstChanged.HasValue && 
                                        o.OutOfTurnIsTrueFirstChanged < o.OutOfTurnIsFalseFirstChanged);
                            }).ToList();

                            if(outOfTurnOrders.Count > 0)
                            {
                                // This filter is the exact negation of the one above, so each
                                // order lands in exactly one list. Since OrderBy is stable, both
                                // lists keep creation-date order.
                                sortedOrders = sortedOrders.Where(o =>
                                {
                                    return (o.IsOutOfTurn != true) && ((!o.OutOfTurnIsTrueFirstChanged.HasValue ||
                                        !o.OutOfTurnIsFalseFirstChanged.HasValue) ||
                                        o.OutOfTurnIsTrueFirstChanged >= o.OutOfTurnIsFalseFirstChanged);
                                }).ToList();
                            }
                        }
                    }
                    #endregion
                }
                else
                {
                    #region DriveThru
                    List<KvsOrderDto> l3StoredIn, l3PaidIn, toPackOrders, l2StoredIn, l2PaidIn, readyOrders, l1StoredIn,
                        l1PaidIn, finalReadyOrders;

                    // With parking, each level returns a fourth group. The parking orders of all
                    // three levels are merged and ordered by ParkingTime to form the priority
                    // list.
                    if (settingsFrontKvs.DriveThru.ParkingEnable)
                    {
                        l3.GetOrdersByGroups(out l3StoredIn, out l3PaidIn, out toPackOrders, out var l3Parking);
                        l2.GetOrdersByGroups(out l2StoredIn, out l2PaidIn, out readyOrders, out var l2Parking);
                        l1.GetOrdersByGroups(out l1StoredIn, out l1PaidIn, out finalReadyOrders, out var l1Parking);

                        orderedOutOfTurnOrders.AddRange(l1Parking);
                        orderedOutOfTurnOrders.AddRange(l2Parking);
                        orderedOutOfTurnOrders.AddRange(l3Parking);

                        orderedOutOfTurnOrders = orderedOutOfTurnOrders.OrderBy(a => a.ParkingTime).ToList();
                    }
                    else
                    {
                        l3.GetOrdersByGroups(out l3StoredIn, out l3PaidIn, out toPackOrders);
                        l2.GetOrdersByGroups(out l2StoredIn, out l2PaidIn, out readyOrders);
                        l1.GetOrdersByGroups(out l1StoredIn, out l1PaidIn, out finalReadyOrders);
                    }

                    // bars collects the stored-in groups, eats the paid-in groups and readies the
                    // third groups, each taken from l1, then l2, then l3.
                    var bars = new List<KvsOrderDto>();
                    bars.AddRange(l1StoredIn);
                    bars.AddRange(l2StoredIn);
                    bars.AddRange(l3StoredIn);

                    var eats = new List<KvsOrderDto>();
                    eats.AddRange(l1PaidIn);
                    eats.AddRange(l2PaidIn);
                    eats.AddRange(l3PaidIn);

                    var readies = new List<KvsOrderDto>();
                    readies.AddRange(finalReadyOrders);
                    readies.AddRange(readyOrders);
                    readies.AddRange(toPackOrders);

                    if (settingsFrontKvs.DriveThru.PaidInFrontEnable || settingsFrontKvs.DriveThru.StoredInFrontEnable)
                    {
                        var zoneOrders = new  List<KvsOrderDto>();
                        zoneOrders.AddRange(bars);
                        zoneOrders.AddRange(eats);
                        foreach (var order in zoneOrders)
                        {
                            // Colours are set before bars and eats are re-sorted, against the eats
                            // and readies lists as gathered. A true result for an order still on
                            // l1 marks l1 changed, so Transporting sends it.
                            if (OrdersBackgroundColorHelper.SetBackgroundColors(order, eats, readies, settingsFrontKvs, storageService,
                                sauceMask) && l1.OrderContains(order))
                            {
                                l1.IsChanged = true;
                            }
                        }
                    }
                   
                    // Final order: stored-in orders by PaymentTime, then paid-in orders by
                    // SaveTime, then ready orders in level order without sorting.
                    bars = bars.OrderBy(o => o.PaymentTime).ToList();
                    eats = eats.OrderBy(o => o.SaveTime).ToList();

                    sortedOrders.AddRange(bars);
                    sortedOrders.AddRange(eats);
                    sortedOrders.AddRange(readies);
                    #endregion
                }
                #endregion

                #region Сортировка и перемещение по уровням
                // The per-level limit in the first pass is 10. Priority passes set it to 0, which
                // disables the switch to l2, so every priority order goes to l1.
                int currentCountOrders = countOrdersForLevelL1L2;
                var isCircleNeeded = true;
                // At most two passes run: the normal list, then one priority list. Queue mode
                // never fills the parking list and drive-thru mode never fills the out-of-turn
                // list.
                while (isCircleNeeded)
                {
                    var actualCountOrders = 0;
                    var actualLevel = l1;

                    // ordersId holds the ids already pulled in this pass, including group members
                    // pulled along, so they are neither moved nor counted again. orderedGroupsId
                    // makes a group already on the level count once.
                    var ordersId = new List<Guid>();
                    var orderedGroupsId = new List<Guid>();

                    //Разложить полученные заказы по уровням
                    foreach (var actualOrder in sortedOrders)
                    {
                        //Игнорирование уже перемещённых заказов
                        if (ordersId.Any(o => o == actualOrder.Id))
                        {
                            continue;
                        }

                        if (!actualLevel.OrderContains(actualOrder))
                        {
                            //Вывод заказа на уровень L1 из L2 или L3, либо на уровень L2 из L3
                            if (actualLevel == l1 || (actualLevel == l2 && !l1.OrderContains(actualOrder)))
                            {
                                var levelToPull = actualLevel == l1 && l2.OrderContains(actualOrder) ? l2 : l3;
                                var pulledOrder = levelToPull.PullOrder(actualOrder, out var pulledOrderChange, out var pullOrderGroup, out var pulledOrderLayers);
                                var ordersResult = new List<KvsOrderDto>{ pulledOrder };
                                ordersResult.AddRange(pullOrderGroup);

                                // Layer entries are appended after change entries, and
                                // deduplication keeps the last entry per Id. Changes [A(old), B]
                                // plus layers [A(new)] become [A(new), B], in order of first
                                // appearance.
                                pulledOrderChange.AddRange(pulledOrderLayers);

                                if (pulledOrderChange.Count > 1)
                                {
                                    var group = pulledOrderChange.GroupBy(m => m.Id);

                                    pulledOrderChange = new List<KvsOrderDto>();

                                    foreach (var g in group)
                                    {
                                       pulledOrderChange.Add(g.Last());
                                    } 
                                }

                                // The pulled order and its group members go onto the current level
                                // together, but they count as one order toward the limit.
                                actualLevel.PushOrders(ordersResult.ToArray(), pulledOrderChange);

                                actualCountOrders++;
                                ordersId.AddRange(ordersResult.Select(a => a.Id).ToList());
                            }
                        }
                        else
                        {
                            //Заказ уже находится на уровне, группа учитывается один раз
                            if (!(actualOrder.GroupId.HasValue && orderedGroupsId.Contains(actualOrder.GroupId.Value)))
                            {
                                if (actualOrder.GroupId.HasValue)
                                {
                                    orderedGroupsId.Add(actualOrder.GroupId.Value);
                                }

                                actualCountOrders++;
                            }
                        }

                        //Если уровень заполнен - переход на следующий уровень
                        if (actualCountOrders >= currentCountOrders && currentCountOrders != 0)
                        {
                            if (actualLevel == l2)
                            {
                                break;
                            }

                            orderedGroupsId = new List<Guid>();
                            actualCountOrders = 0;
                            actualLevel = l2;
                        }
                    }

                    //Если обработан список приоритетных заказов - он очищается, иначе запуск повторного цикла для приоритетных заказов
                    if (sortedOrders == orderedOutOfTurnOrders && orderedOutOfTurnOrders.Count > 0)
                    {
                        orderedOutOfTurnOrders = new List<KvsOrderDto>();
                    }

                    if (sortedOrders == outOfTurnOrders && outOfTurnOrders.Count > 0)
                    {
                        outOfTurnOrders = new List<KvsOrderDto>();
                    }

                    // Parking orders take precedence over out-of-turn orders when the next pass is
                    // chosen.
                    if (orderedOutOfTurnOrders.Count > 0)
                    {
                        sortedOrders = orderedOutOfTurnOrders;
                        currentCountOrders = 0;
                    }
                    else if (outOfTurnOrders.Count > 0)
                    {
                        sortedOrders = outOfTurnOrders;
                        currentCountOrders = 0;
                    }
                    else
                    {
                        isCircleNeeded = false;
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                // The exception goes to the caller. If it leaves l3's SafeAction, the reset of the
                // l2 and l3 flags that follows the TransportingOrders call is not reached.
                throw e;
            }
        }

        #endregion
    }
}
