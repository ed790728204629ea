/*
 * Builds snapshots of a kitchen display terminal's state and pushes them to one client through the
 * communicator, as text messages that start with a command word followed by JSON or plain values.
 * A full send builds a new KvsDataDto from kvsData's metadata plus the sorted active and parked
 * order lists, stores the incoming lists back into kvsData, and compares the result with the
 * recentData snapshot of the last send. That comparison decides whether to skip the send, send
 * "OnlyDataChanged", or send "KitchenOrderChanged". After a send, recentData is refreshed with
 * cloned orders. Every public method takes locker, and the private helpers are only called while
 * it is held.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Brarovo.Communication.Interfaces;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.Instance;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using StopWatch = System.Diagnostics.Stopwatch;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
    public class Sender : ISender
    {
        /// <summary>
        /// Guards clientId, settingsFrontKvs, recentData, terminalRecent and the shared kvsData.
        /// Monitor locks are reentrant, so ChangeSettingsKvs can call ChangeZoom, which locks
        /// again, without deadlocking.
        /// </summary>
        private readonly object locker = new object();

        private readonly ILog logger;

        private readonly ICommunicatorServer communicator;

        /// <summary>
        /// Snapshot of what was last sent, used to suppress duplicate sends and as the source of
        /// order lists for history packages. It is null until the first send or after
        /// ClearRecentData.
        /// </summary>
        private KvsDataDto recentData;

        /// <summary>
        /// Live terminal state shared by reference: the sending methods overwrite its order lists,
        /// OrdersCount and Zoom in place.
        /// </summary>
        private readonly KvsDataDto kvsData;

        private string clientId;

        private ISettingsFrontKvs settingsFrontKvs;

        private readonly ISortService sortService;

        private ICounter counter;

        /// <summary>
        /// Last main-terminal info sent. SendMainTerminalInfo uses it to skip repeats by name.
        /// </summary>
        private MainTerminalDto terminalRecent;

        public Sender(string clientId, ICounter counter, KvsDataDto kvsData, ISettingsKvs settingsPlugin, ISettingsFrontKvs settingsFrontKvs,
            ICommunicatorServer communicator, ILog logger)
        {
            this.clientId = clientId;
            this.communicator = communicator;
            this.counter = counter;
            this.logger = logger;
            this.kvsData = kvsData;
            this.settingsFrontKvs = settingsFrontKvs;
            // The sort service gets the terminal settings of kvsData at construction. Later
            // changes reach it only through ChangeSettingsKvs and ChangeTerminalSettings.
            sortService = new SortService(settingsPlugin, logger, settingsFrontKvs, kvsData?.TerminalSettings);
        }

        /// <summary>
        /// Forgets both snapshots, so the next Send cannot be suppressed as unchanged and the next
        /// SendMainTerminalInfo is always sent.
        /// </summary>
        public void ClearRecentData()
        {
            lock (locker)
            {
                if(recentData != null)
                    recentData = null;

                if (terminalRecent != null)
                    terminalRecent = null;
            }
        }

        public void ChangeClientId(string client)
        {
            lock (locker)
            {
                // The id is compared case-insensitively, so a change only in letter case keeps the
                // old id.
                if (!string.Equals(clientId, client, StringComparison.CurrentCultureIgnoreCase))
                {
                    clientId = client;
                }
            }
        }

        public void ChangeSettingsKvs(ISettingsFrontKvs settingsKvsToUpdate)
        {
            lock (locker)
            {
                settingsFrontKvs = settingsKvsToUpdate;
                sortService?.ChangeSettingsKvs(settingsFrontKvs);
                // Reapplies the zoom defaults at once, so kvsData.Zoom follows the new settings
                // without waiting for a send.
                ChangeZoom();
            }
        }

        public void ChangeTerminalSettings(TerminalSettings terminalSettingsToUpdate)
        {
            lock (locker)
            {
                sortService.ChangeTerminalSettings(terminalSettingsToUpdate);
            }
        }

        public void ChangeZoom()
        {
            lock (locker)
            {
                if (kvsData == null)
                    return;

                if (kvsData.Zoom == null)
                    kvsData.Zoom = new Zoom();

                // When the settings have no zoom, the layout falls back to 4 columns by 2 rows.
                // Unlike CreateZoom, this overwrites an existing zoom.
                var columns = settingsFrontKvs?.Zoom?.Columns ?? 4;
                if (kvsData.Zoom.Columns != columns)
                    kvsData.Zoom.Columns = columns;

                var rows = settingsFrontKvs?.Zoom?.Rows ?? 2;
                if (kvsData.Zoom.Rows != rows)
                    kvsData.Zoom.Rows = rows;
            }
        }

        public void SendPluginStatus(PluginStatusDto status)
        {
            lock (locker)
            {
                var json = SerializeHelper.Serialize(status);
                communicator.Send(clientId, "PluginStatus " + json);
            }
        }

        /// <summary>
        /// Runs without its own lock because all its callers already hold locker. It only fills in
        /// a missing zoom and never changes an existing one.
        /// </summary>
        private void CreateZoom()
        {
            if (kvsData == null)
                return;

            if (kvsData.Zoom != null)
                return;

            kvsData.Zoom = new Zoom();
            kvsData.Zoom.Columns = settingsFrontKvs?.Zoom?.Columns ?? 4;
            kvsData.Zoom.Rows = settingsFrontKvs?.Zoom?.Rows ?? 2;
        }

        public void SendAverage(AverageResult averageResult)
        {
            lock (locker)
            {
                // The message carries the hourly and business-day averages separated by a slash,
                // for example "AverageChanged 12.5/10".
                communicator.Send(clientId, $"AverageChanged {averageResult.ResultAverageByHour}/{averageResult.ResultAverageByBusinessDay}");
            }
        }

        /// <summary>
        /// Resends the orders already held in kvsData. It returns false when the rebuilt snapshot
        /// compares equal to recentData and nothing was sent.
        /// </summary>
        public bool Send()
        {
            lock (locker)
            {
                var old = GetDataDtoByOld();
                return SendData(old);
            }
        }

        public bool SendWithOldOrdersError()
        {
            lock (locker)
            {
                var old = GetDataDtoByOld();
                // The flag is set only on the outgoing DTO, so it takes part in the comparison
                // with recentData and in the message, but kvsData keeps no trace of it.
                old.HasOldOrdersError = true;
                return SendData(old);
            }
        }

        private KvsDataDto GetDataDtoByOld()
        {
            // ToList copies are needed because GetOrderDataToSend clears kvsData's lists before
            // refilling them from its arguments. Passing the live lists would leave them empty.
            var oldParkOrders = kvsData.ParkedOrderList?.ToList();
            var oldOrders = kvsData.OrderList?.ToList();
            return GetOrderDataToSend(oldOrders, oldParkOrders);
        }

        public bool Send(OrderedDictionary orders)
        {
            // Parking is read before the lock. When it is off, parking orders go into the main
            // list, so three orders with one parking order all end up in OrderList.
            var isEnabledParking = settingsFrontKvs?.DriveThru?.ParkingEnable ?? false;

            lock (locker)
            {
                StopWatch timer = null;
                if (logger.IsTraceEnabled)
                    timer = StopWatch.StartNew();

                var allOrders = new List<KvsOrderDto>();
                var parkingOrders = new List<KvsOrderDto>();
                // Each value is cast to KvsOrderDto by the foreach, so a value of any other type
                // throws InvalidCastException. The dictionary's insertion order is kept going into
                // sorting.
                foreach (KvsOrderDto order in orders.Values)
                {
                    if (order.IsParkingOrder && isEnabledParking)
                        parkingOrders.Add(order);
                    else
                        allOrders.Add(order);
                }

                timer?.Stop();
                // When trace logging is off the timer stays null and the elapsed value is logged
                // as empty.
                logger.Trace($"[Sender.Send(OrderedDictionary orders)] SeparationOrdersForSend {timer?.Elapsed.TotalMilliseconds}");

                var data = GetOrderDataToSend(allOrders, parkingOrders);
                return SendData(data);
            }
        }

        public void SendError(string errorMessage, int tryCount)
        {
            lock (locker)
            {
                var oldParkedOrders = kvsData.ParkedOrderList?.ToList();
                var oldAllOrders = kvsData.OrderList?.ToList();

                KvsDataDto data = GetOrderDataToSend(oldAllOrders, oldParkedOrders);

                // The error lives only on the outgoing DTO and, once sent, in recentData.
                // ClearError later checks recentData for it.
                data.ExceptionMessage = errorMessage;
                data.TryCount = tryCount;
                // This overrides the count GetOrderDataToSend took from counter, keeping the count
                // from the last send.
                data.OrdersCount = recentData?.OrdersCount ?? 0;

                SendData(data);
            }
        }

        public void ClearError()
        {
            lock (locker)
            {
                // Does nothing unless the last sent snapshot carries a non-blank error. Repeated
                // calls therefore send at most one clearing update.
                if (recentData == null || string.IsNullOrWhiteSpace(recentData.ExceptionMessage))
                    return;

                var oldParkedOrders = kvsData.ParkedOrderList?.ToList();
                var oldAllOrders = kvsData.OrderList?.ToList();

                KvsDataDto data = GetOrderDataToSend(oldAllOrders, oldParkedOrders);

                data.ExceptionMessage = string.Empty;
                data.TryCount = 0;
                data.OrdersCount = recentData?.OrdersCount ?? 0;

                SendData(data);
            }
        }

        /// <summary>
        /// The sorted copies go into the outgoing DTO, while kvsData keeps the unsorted incoming
        /// lists. The history list is carried over from recentData, and OrdersCount is refreshed
        /// from counter into both objects.
        /// </summary>
        private KvsDataDto GetOrderDataToSend(List<KvsOrderDto> orders, List<KvsOrderDto> parkingOrders)
        {
            StopWatch stopWatch = null;
            if (logger.IsTraceEnabled)
                stopWatch = StopWatch.StartNew();

            var data = FillDataWithoutOrdersDto();

            stopWatch?.Restart();
            data.OrderList = sortService.GetSortedOrders(orders)?.ToList();
            stopWatch?.Stop();
            logger.Trace($"[Sender.GetOrderDataToSend]sortHelper.GetSortedOrders {stopWatch?.Elapsed.TotalMilliseconds}");

            stopWatch?.Restart();
            data.ParkedOrderList = sortService.GetSortedParkedOrders(parkingOrders)?.ToList();
            stopWatch?.Stop();
            logger.Trace($"[Sender.GetOrderDataToSend]sortHelper.GetSortedParkedOrders {stopWatch?.Elapsed.TotalMilliseconds}");
            stopWatch?.Restart();

            data.HistoryList = recentData?.HistoryList;
            // Passing a null orders list would make AddRange throw, while a null or empty parked
            // list just leaves ParkedOrderList empty.
            kvsData.OrderList.Clear();
            kvsData.OrderList.AddRange(orders);
            kvsData.ParkedOrderList.Clear();
            if (parkingOrders != null && parkingOrders.Any())
                kvsData.ParkedOrderList.AddRange(parkingOrders);

            kvsData.OrdersCount = counter.Count;
            data.ExceptionMessage = kvsData.ExceptionMessage;
            data.TryCount = kvsData.TryCount;
            data.OrdersCount = kvsData.OrdersCount;

            return data;
        }

        /// <summary>
        /// Builds a history package that reuses the active and parked lists of the last send
        /// instead of re-sorting kvsData. The given history orders are copied, and null becomes an
        /// empty list.
        /// </summary>
        private KvsDataDto GetDataHistoryToSend(List<KvsOrderDto> orders)
        {
            var data = FillDataWithoutOrdersDto();
            StopWatch stopWatch = null;
            if (logger.IsTraceEnabled)
                stopWatch = StopWatch.StartNew();

            data.OrderList = recentData?.OrderList?.ToList();
            data.ParkedOrderList = recentData?.ParkedOrderList?.ToList();
            stopWatch?.Stop();
            logger.Trace($"[Sender.GetDataHistoryToSend]sortHelper.GetSortedOrders {stopWatch?.Elapsed.TotalMilliseconds}");
            stopWatch?.Restart();

            data.ExceptionMessage = recentData?.ExceptionMessage;
            // With no prior send, the error, try count and orders count default to null, 0 and 0.
            data.TryCount = recentData?.TryCount ?? 0;
            data.OrdersCount = recentData?.OrdersCount ?? 0;
            data.HistoryList = orders != null ? orders.ToList() : new List<KvsOrderDto>();

            return data;
        }

        private KvsDataDto FillDataWithoutOrdersDto()
        {
            // HistoryDtos starts empty so outgoing snapshots never share kvsData's history
            // dictionary. The Zoom set here is replaced just below.
            var data = new KvsDataDto
            {
                Id = kvsData.Id,
                IsActive = kvsData.IsActive,
                Name = kvsData.Name,
                Zoom = kvsData.Zoom,
                HistoryDtos = new System.Collections.Concurrent.ConcurrentDictionary<int, KvsOrderDto>()
            };

            // The fallback uses the same 4 by 2 defaults as ChangeZoom when no zoom setting exists.
            data.Zoom = kvsData.Zoom ?? new Zoom
            {
                Columns =  settingsFrontKvs?.Zoom?.Columns ?? 4,
                Rows = settingsFrontKvs?.Zoom?.Rows ?? 2
            };

            if (kvsData.TerminalSettings == null)
                return data;

            // The terminal settings are copied into a new instance through Update, so the outgoing
            // DTO holds its own settings object.
            data.TerminalSettings = new TerminalSettings();
            data.TerminalSettings.Update(kvsData.TerminalSettings);

            return data;
        }

        /// <summary>
        /// Returns false without sending when CompareTo rates data equal to recentData. Otherwise
        /// it sends either the small or the full form and returns true.
        /// </summary>
        private bool SendData(KvsDataDto data)
        {
            CreateZoom();

            StopWatch stopWatch = null;
            if (logger.IsTraceEnabled)
                stopWatch = StopWatch.StartNew();

            if (data.CompareTo(recentData) == 0)
            {
                stopWatch?.Stop();
                logger.Trace($"[Sender.SendData]data.CompareTo(RecentData) == 0 {stopWatch?.Elapsed.TotalMilliseconds}");

                // The ids and order numbers are joined only for the info log, which helps trace
                // why a send was skipped.
                var ids = string.Join(",", data.OrderList.Select(x => x.Id));
                var numbers = string.Join(",", data.OrderList.Select(x => x.OrderNumber));
                logger.Info($"[Sender.SendData] No fresh data to send to terminal \"{data.TerminalSettings?.Code}\" name = \"{data.Name}\" ordersCount = \"{data.OrdersCount}\". OrderIds: {ids}; OrderNumbers: {numbers}.");
                return false;
            }

            // The small form is chosen only when the layout is unchanged and CompareOrders
            // matches. A change of rows or columns always forces the full "KitchenOrderChanged"
            // message so the client can re-lay out.
            if (data.Zoom?.Columns == recentData?.Zoom?.Columns
                && data.Zoom?.Rows == recentData?.Zoom?.Rows
                && data.CompareOrders(recentData))
            {
                SendSmallData(data);
            }
            else
            {
                SendKitchenOrderChanged(data);
            }
            return true;
        }

        /// <summary>
        /// Pushes only the current counter value, without comparing against recentData, so it is
        /// sent even when nothing changed. It refreshes recentData's metadata but leaves its order
        /// lists untouched.
        /// </summary>
        public void SendOrdersCount()
        {
            lock (locker)
            {
                var count = counter.Count;
                CreateZoom();
                kvsData.OrdersCount = count;

                var data = new KvsDataSmall(kvsData);

                UpdateRecentWithoutOrders(data);

                // This stopwatch runs whether or not trace logging is on, and the timings are
                // logged at info level.
                StopWatch stopWatch = StopWatch.StartNew();
                var serialize = SerializeHelper.Serialize(data);
                stopWatch.Stop();
                logger.Info($"[Sender.SendOrdersCount] smallData.Serialize {stopWatch.Elapsed.TotalMilliseconds}");
                logger.Info($"[Sender.SendOrdersCount] Send data to code = \"{data.Code}\" name = \"{data.Name}\" ordersCount = \"{data.OrdersCount}\"");

                stopWatch.Restart();
                communicator.Send(clientId, "OnlyDataChanged " + serialize);
                stopWatch.Stop();
                logger.Info($"[Sender.SendOrdersCount] communicator.Send {stopWatch.Elapsed.TotalMilliseconds}");
            }
        }

        public void SendHistoryOrders()
        {
            lock (locker)
            {
                // History comes from kvsData.HistoryDtos sorted by the sort service. It is always
                // sent as a full message marked as a history package, with no duplicate check.
                var orders = sortService.SortHistoryOrders(kvsData.HistoryDtos);
                var data = GetDataHistoryToSend(orders);
                data.HistoryPackage = true;
                SendKitchenOrderChanged(data);
            }
        }

        public void SendEmptyHistoryOrders()
        {
            lock (locker)
            {
                // The ShowingHistoryIsEmpty flag tells the client there is no history, rather than
                // leaving it to infer that from the empty list.
                var data = GetDataHistoryToSend(new List<KvsOrderDto>());
                data.ShowingHistoryIsEmpty = true;
                data.HistoryPackage = true;
                SendKitchenOrderChanged(data);
            }
        }

        /// <summary>
        /// Records the snapshot before serializing, so recentData reflects this send even if
        /// communicator.Send throws.
        /// </summary>
        private void SendKitchenOrderChanged(KvsDataDto data)
        {
            CreateZoom();

            StopWatch stopWatch = null;
            if (logger.IsTraceEnabled)
                stopWatch = StopWatch.StartNew();

            UpdateRecentData(data);
            stopWatch?.Stop();
            logger.Trace($"[Sender.SendKitchenOrderChanged]UpdateRecentData {stopWatch?.Elapsed.TotalMilliseconds}");

            stopWatch = StopWatch.StartNew();
            var serialize = SerializeHelper.Serialize(data);
            stopWatch.Stop();
            logger.Info($"[Sender.SendKitchenOrderChanged]data.Serialize {stopWatch.Elapsed.TotalMilliseconds}");

            logger.Info($"[Sender.SendKitchenOrderChanged] Send order to code = \"{data.TerminalSettings?.Code}\" name = \"{data.Name}\" ordersCount = \"{data.OrdersCount}\"");
            stopWatch.Restart();
            communicator.Send(clientId, "KitchenOrderChanged " + serialize);
            stopWatch.Stop();
            logger.Info($"[Sender.SendKitchenOrderChanged]communicator.Send {stopWatch.Elapsed.TotalMilliseconds}");
        }

        private void SendSmallData(KvsDataDto data)
        {
            CreateZoom();

            StopWatch stopWatch = null;
            if (logger.IsTraceEnabled)
                stopWatch = StopWatch.StartNew();

            UpdateRecentData(data);
            stopWatch?.Stop();
            logger.Trace($"[Sender.SendSmallData] UpdateRecentData {stopWatch?.Elapsed.TotalMilliseconds}");

            // The compact KvsDataSmall form leaves out the order lists, because the caller has
            // checked they match the last send. OrdersCount is set again explicitly on the small
            // form.
            var smallData = new KvsDataSmall(data);
            smallData.OrdersCount = data.OrdersCount;
            stopWatch = StopWatch.StartNew();
            var serialize = SerializeHelper.Serialize(smallData);
            stopWatch.Stop();
            logger.Info($"[Sender.SendSmallData] smallData.Serialize {stopWatch.Elapsed.TotalMilliseconds}");
            logger.Info($"[Sender.SendSmallData] Send order to code = \"{data.TerminalSettings?.Code}\" name = \"{data.Name}\" ordersCount = \"{data.OrdersCount}\"");

            stopWatch.Restart();
            communicator.Send(clientId, "OnlyDataChanged " + serialize);
            stopWatch.Stop();
            logger.Info($"[Sender.SendSmallData] communicator.Send {stopWatch.Elapsed.TotalMilliseconds}");
        }

        /// <summary>
        /// Metadata is copied first, which also creates recentData when it is missing. Each order
        /// list is then replaced with clones, so later changes to the sent objects do not alter the
        /// snapshot.
        /// </summary>
        private void UpdateRecentData(KvsDataDto old)
        {
            UpdateRecentWithoutOrders(old);

            FillOrdersListFromOld(recentData.OrderList, old.OrderList);

            FillOrdersListFromOld(recentData.ParkedOrderList, old.ParkedOrderList);

            FillOrdersListFromOld(recentData.HistoryList, old.HistoryList);
        }

        /// <summary>
        /// Accepts either a full DTO, wrapped as KvsDataSmall, or a small one directly. recentData
        /// is created even when the argument is neither type, and in that case no fields are
        /// copied.
        /// </summary>
        private void UpdateRecentWithoutOrders<T>(T data) where T : class
        {
            KvsDataSmall _data = null;
            if (data is KvsDataDto kvsDataDto)
                _data = new KvsDataSmall(kvsDataDto);
            else if (data is KvsDataSmall kvsDataSmall)
                _data = kvsDataSmall;

            if (recentData == null)
                recentData = new KvsDataDto();

            if(_data is null)
                return;

            recentData.Id = _data.Id;
            recentData.IsActive = _data.IsActive;
            recentData.Name = _data.Name;

            if (_data.TerminalSettings != null)
            {
                if (recentData.TerminalSettings == null)
                    recentData.TerminalSettings = new TerminalSettings();
                recentData.TerminalSettings.Update(_data.TerminalSettings);
            }

            // recentData gets its own Zoom instance, so a later change to kvsData.Zoom cannot make
            // the next comparison see an unchanged layout.
            if (_data.Zoom != null)
                recentData.Zoom = new Zoom { Rows = _data.Zoom.Rows, Columns = _data.Zoom.Columns};

            recentData.ExceptionMessage = _data.ExceptionMessage;
            recentData.TryCount = _data.TryCount;
            recentData.OrdersCount = _data.OrdersCount;
        }

        private void FillOrdersListFromOld(List<KvsOrderDto> toFill, List<KvsOrderDto> old)
        {
            // The same list on both sides is skipped, since clearing toFill would also empty the
            // source.
            if (toFill == old) 
                return;

            if (toFill == null)
                toFill = new List<KvsOrderDto>();

            if (toFill.Any())
                toFill.Clear();

            if (old == null || !old.Any())
                return;

            foreach (var item in old)
            {
                // Each order is added as its own Clone, cast back to KvsOrderDto.
                KvsOrderDto clone = item.Clone() as KvsOrderDto;
                toFill.Add(clone);
            }
        }

        public void SendMainTerminalInfo(MainTerminalDto mainTerminalDto)
        {
            lock (locker)
            {
                if (mainTerminalDto == null)
                    return;

                // A repeat with the same name, compared case-insensitively, is dropped even when
                // the color differs. The message sends the name and color separated by a space.
                if (terminalRecent != null && string.Equals(mainTerminalDto.Name, terminalRecent.Name, StringComparison.CurrentCultureIgnoreCase))
                    return;

                terminalRecent = mainTerminalDto;
                communicator.Send(clientId,
                    "MainTerminalChanged " + mainTerminalDto.Name + " " + mainTerminalDto.Color);
            }
        }
    }
}
