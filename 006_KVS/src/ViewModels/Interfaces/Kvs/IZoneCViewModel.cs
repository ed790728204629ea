/*
 * Declares the status panel state bound for zone C. It covers timer and terminal labels, work,
 * touch screen and remote controller status text with their colors, and parked and waiting order
 * counts, plus manual update and action sending.
 */
using FrontLightning.Common.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using ReactiveUI;

namespace KVS.ViewModels.Interfaces.Kvs
{
    public interface IZoneCViewModel
    {

        string Timer { get; set; }

        string MainTerminal { get; set; }
        
        /// <summary>
        /// Several texts come paired with a color property held as a string, such as MainTerminal
        /// with MainTerminalColor.
        /// </summary>
        string MainTerminalColor { get; set; }

        string MonitorName { get; set; }
        string WorkStatus { get; set; }
        bool WorkStatusVisible { get; set; }
        string TextWorkingForeground { get; set; }


        string TouchScreenStatus { get; set; }

        string TouchScreenStatusForeground { get; set; }
        string RemoteControllerStatus { get; set; }
        string RemoteControllerForeground { get; set; }

        string CurrentAverage { get; set; }

        int ColumnNotShown { get; set; }

        string NotShownParkedOrdersBackground { get; set; }

        bool IsVisibleNotShownParked { get; set; }
        string NotShownParkedOrders { get; set; }

        string TextOrderWaitingBackground { get; set; }

        bool IsVisibleOrderWaiting { get; set; }
        string OrderWaiting { get; set; }

        bool TouchScreenEnabled { get; set; }

        void ManualUpdate(IWindowInfoBase window);

        void SendAction(IdOperations action, bool status);
    }
}
