/*
 * Holds a plain snapshot of a zone C view model for automated tests, built by the static Clone
 * that reads the displayed values from an IZoneCLegoViewModel once. Its properties raise no change
 * notifications, and ManualUpdate and SendAction have empty bodies, so the snapshot keeps the
 * values it was given.
 */
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.ViewModels.KvsLego.Zones.ForTests
{
    public class ZoneCLegoViewModelAutoTests : IZoneCLegoViewModelAutoTests
    {
        /// <summary>
        /// Clone never assigns OrdersCount, so a cloned snapshot reports 0 here unless a caller
        /// sets it afterwards.
        /// </summary>
        public int OrdersCount { get; set; }

        public bool IsVisibleOrderWaiting { get; set; }

        public string TextOrderWaitingBackground { get; set; }

        public string OrderWaiting { get; set; }

        public bool IsVisibleNotShownParked { get; set; }

        public int ColumnNotShown { get; set; }

        public string NotShownParkedOrdersBackground { get; set; }

        public string NotShownParkedOrders { get; set; }

        public string RemoteControllerForeground { get; set; }

        public string TextWorkingForeground { get; set; }

        public string TouchScreenStatus { get; set; }

        public string WorkStatus { get; set; }

        public string MonitorName { get; set; }

        public string Timer { get; set; }

        public bool TouchScreenEnabled { get; set; }

        public string TouchScreenStatusForeground { get; set; }

        public string CurrentAverage { get; set; }

        public string RemoteControllerStatus { get; set; }

        public string MainTerminal { get; set; }

        public string MainTerminalColor { get; set; }

        public bool WorkStatusVisible { get; set; }

        /// <summary>
        /// Copies every other property at call time, so later changes on zoneC do not reach the
        /// snapshot.
        /// </summary>
        public static IZoneCLegoViewModelAutoTests Clone(IZoneCLegoViewModel zoneC)
        {
            return new ZoneCLegoViewModelAutoTests()
            {
                ColumnNotShown = zoneC.ColumnNotShown,
                CurrentAverage = zoneC.CurrentAverage,
                IsVisibleNotShownParked = zoneC.IsVisibleNotShownParked,
                IsVisibleOrderWaiting = zoneC.IsVisibleOrderWaiting,
                MainTerminal = zoneC.MainTerminal,
                MainTerminalColor = zoneC.MainTerminalColor,
                MonitorName = zoneC.MonitorName,
                Timer = zoneC.Timer,
                NotShownParkedOrders = zoneC.NotShownParkedOrders,
                NotShownParkedOrdersBackground = zoneC.NotShownParkedOrdersBackground,
                OrderWaiting = zoneC.OrderWaiting,
                RemoteControllerForeground = zoneC.RemoteControllerForeground,
                RemoteControllerStatus = zoneC.RemoteControllerStatus,
                TextOrderWaitingBackground = zoneC.TextOrderWaitingBackground,
                TextWorkingForeground = zoneC.TextWorkingForeground,
                TouchScreenEnabled = zoneC.TouchScreenEnabled,
                TouchScreenStatus = zoneC.TouchScreenStatus,
                TouchScreenStatusForeground = zoneC.TouchScreenStatusForeground,
                WorkStatus = zoneC.WorkStatus,
                WorkStatusVisible = zoneC.WorkStatusVisible
            };
        }

        /// <summary>
        /// Ignores window, so an update call leaves the snapshot unchanged.
        /// </summary>
        public void ManualUpdate(IWindowInfoBase window)
        {
        }

        /// <summary>
        /// Sends nothing; unlike ZoneCLegoViewModel.SendAction it holds no agent to forward the
        /// status to.
        /// </summary>
        public void SendAction(IdOperations action, bool status)
        {
        }
    }
}
