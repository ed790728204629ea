/*
 * Drives the main order display screen and exposes bound properties for the zones, status and
 * error banners. Payment details become extended order entries added to the orders zone. Update
 * notices are applied only inside a configured time window. A time checker toggles hiding of order
 * numbers. Setup fetches the hide interval and the layout services in two background tasks whose
 * failures are only logged, so the screen keeps running without them.
 */
using Avalonia.Controls;
using FrontLightning.Common.RequestClients;
using KVS.Models.Data;
using KVS.Models.Updates;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using LoadingStatus.UI;
using LoadingStatus.UI.Enums;
using NLog;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using OrderDispatchInfo = Brarovo.Front.Api.Lightning.Domain.External.OrderDispatchInfo;
using Path = Avalonia.Controls.Shapes.Path;
using Brarovo.Front.Api.Lightning.Domain.External;

namespace KVS.ViewModels.Implementations.Kvs
{
    public partial class KvsViewModel : ViewModelBase, IKvsViewModel, INetworkPrinter
    {
        private const string EXCEPTION_FAKE_MESSAGE_STOPPING_FRONT = "AVALONIA STOPPING FRONT";

        private readonly ILogger logger;
        private readonly KVSView view;
        private readonly TimersUpdater timersUpdater;
        /// <summary>
        /// Replaced with a new instance each time the hide interval is fetched.
        /// </summary>
        private ITimeChecker timeChecker;
        private readonly IViewAppService appService;
        private readonly ISettings settings;
        private readonly List<string> diningTablesNumbersForListing;
        private readonly IClientUpdater clientUpdater;
        private BackgroundNetworkPrinter printer;

        private string defaultProgramTitle;
        private bool defaultShownParked;
        private bool IsShowParked;
        /// <summary>
        /// Each bound property raises a change notification only when the assigned value differs,
        /// through ReactiveUI's RaiseAndSetIfChanged.
        /// </summary>
        public string ProgramTitle
        {
            get => programTitle;
            set => this.RaiseAndSetIfChanged(ref programTitle, value);
        }

        public IKvsStyleViewModel KvsStyleViewModel
        {
            get => kvsStyleViewModel;
            set => this.RaiseAndSetIfChanged(ref kvsStyleViewModel, value);
        }

        public bool IsFullScreen
        {
            get => isFullScreen;
            set => this.RaiseAndSetIfChanged(ref isFullScreen, value);
        }
        public DateTime Updated
        {
            get => updated;
            set => this.RaiseAndSetIfChanged(ref updated, value);
        }

        public IKvsPluginStatusViewModel PluginStatus
        {
            get => pluginStatus;
            set => this.RaiseAndSetIfChanged(ref pluginStatus, value);
        }

        public bool IsNeedPlaySound
        {
            get => isNeedPlaySound;
            set => this.RaiseAndSetIfChanged(ref isNeedPlaySound, value);
        }

        public IOrdersViewModel ZoneOrders
        {
            get => zoneOrders;
            set => this.RaiseAndSetIfChanged(ref zoneOrders, value);
        }

        public IZoneDViewModel ZoneD
        {
            get => zoneD;
            set => this.RaiseAndSetIfChanged(ref zoneD, value);
        }

        public IZoneCViewModel ZoneC
        {
            get => zoneC;
            set => this.RaiseAndSetIfChanged(ref zoneC, value);
        }

        public bool HasError
        {
            get => hasError;
            set => this.RaiseAndSetIfChanged(ref hasError, value);
        }

        public string ExceptionMessage
        {
            get => exceptionMessage;
            set => this.RaiseAndSetIfChanged(ref exceptionMessage, value);
        }

        public bool TryCountMessageVisible
        {
            get => tryCountMessageVisible;
            set => this.RaiseAndSetIfChanged(ref tryCountMessageVisible, value);
        }

        public string TryCountMessage
        {
            get => tryCountMessage;
            set => this.RaiseAndSetIfChanged(ref tryCountMessage, value);
        }

        public bool ShowingErrorWithTimer
        {
            get => showingErrorWithTimer;
            set => this.RaiseAndSetIfChanged(ref showingErrorWithTimer, value);
        }

        public string ExceptionMessageWithTimer
        {
            get => exceptionMessageWithTimer;
            set => this.RaiseAndSetIfChanged(ref exceptionMessageWithTimer, value);
        }

        public bool IsPreLoading
        {
            get => isPreLoading;
            set => this.RaiseAndSetIfChanged(ref isPreLoading, value);
        }

        private void SendKvsMessages(IPaymentDetails obj)
        {
            AddOrderPaymentToKvs(obj);
        }

        private void AddOrderPaymentToKvs(IPaymentDetails obj)
        {
            // Wraps the payment's print data as an extended order and adds it to the orders zone,
            // so a payment shows up as an order entry.
            var orderInfoExtended = new OrderInfoExtended(obj.OrderPrintData, true);
            zoneOrders.AddOrder(orderInfoExtended);
        }

        /// <summary>
        /// Waits two seconds, then applies the update only when the current time falls between
        /// UPDATE_FROM and UPDATE_TO. Outside that window it sets AwaitingWindowTime on the
        /// periodic updater instead of updating.
        /// </summary>
        private async Task ClientUpdaterReaction(UpdateStatus args)
        {
            await Task.Delay(2000);

            if (appService.IsNowTimeInInterval(UPDATE_FROM, UPDATE_TO))
            {
                clientUpdater.ProceedUpdateProcess(args);
            }
            else
            {
                logger.Info($"Current time does not finds in showing update window time: UPDATE_FROM = {UPDATE_FROM}; UPDATE_TO = {UPDATE_TO}.");
                periodicUpdater.AwaitingWindowTime = true;
            }
        }


        private void InitTimeChecker()
        {
            // Reads the hide interval and its number list from the terminal service, converts the
            // bounds to DateTime and builds a new time checker that the callback below drives.
            async Task GetListIndexInterval()
            {
                var interval = await terminalService.GetZoneCHideNumsInterval();
                var startHideTime = appService.ConvertStringToDateTime(interval.From);
                var finishHideTime = appService.ConvertStringToDateTime(interval.To);
                var hideNums = interval.NumsList;

                // Called by the time checker. Inside the interval, numbers are always hidden. When
                // the zone is set to show numbers, the restaurant's hide list is also applied to
                // orders and added as empty dining tables, with both tasks awaited together.
                // Outside the interval with numbers shown, both zones run ProccessRing in
                // parallel; otherwise nothing happens.
                async Task showHideNumbersCallback(ITimeChecker timeChecker)
                {
                    if (timeChecker.IsInInterval())
                    {
                        if (zoneOrders.IsNeedToShowingNumbers)
                        {
                            zoneOrders.HideNumbers();
                            var newHideNumbers = zoneOrders.HideNumbersFromRestaurant(hideNums);
                            await Task.WhenAll(zoneOrders.UpdatedOrdersHideNumbersFromBrarovo(newHideNumbers),
                                               zoneD.AddEmptyDiningTables(newHideNumbers));
                        }
                        else
                        {
                            zoneOrders.HideNumbers();
                        }
                    }
                    else
                    {
                        if (zoneOrders.IsNeedToShowingNumbers)
                        {
                            await Task.WhenAll(zoneOrders.ProccessRing(),
                                               zoneD.ProccessRing());
                        }
                    }
                }

                // Assigns the field, not the callback parameter of the same name, so the view
                // model keeps the configured checker.
                timeChecker = new TimeChecker(shouldInitializeAutomatically: true);
                InitTimeChecker(startHideTime, finishHideTime, showHideNumbersCallback, timeChecker);
            }

            async Task GetAllLayoutServices()
            {
                // Hands the fetched layout service items to the orders zone.
                var allLayoutServices = await terminalService.GetAllLayoutServices();
                zoneOrders.CheckAllLayoutServices(allLayoutServices.Items);
            }

            // Both tasks are started without awaiting them, so InitTimeChecker returns before the
            // interval or the layout services are fetched.
            DoBackgroundTask(GetListIndexInterval, "Failed to perform GetListIndexInterval", onlyLogException: true);
            DoBackgroundTask(GetAllLayoutServices, "Failed to perform GetAllLayoutServices", onlyLogException: true);
        }

        /// <summary>
        /// Wires the callback and the interval bounds into the checker and calls Init last, so Init
        /// runs with these values already set.
        /// </summary>
        private void InitTimeChecker(DateTime start, DateTime finish, Func<ITimeChecker, Task> callback, ITimeChecker timeChecker)
        {
            timeChecker.DoCallBackToShowNumbers = callback;
            timeChecker.Start = start;
            timeChecker.Finish = finish;
            timeChecker.Init();
        }

    }
}
