/*
 * Declares what the main screen view model exposes to its view: title, style, three zones, error
 * display state and a retry count, plus key handling and dismissal of the old orders error. It
 * combines the init agent, closeable and update view model contracts.
 */
using Avalonia.Input;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models;
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using ReactiveUI;
using System;

namespace KVS.ViewModels.Interfaces.Kvs
{
    public interface IKvsViewModel : IInitAgentViewModel, ICloseableViewModel, IUpdateViewModel
    {
        string ProgramTitle { get; set; }
        IKvsStyleViewModel KvsStyleViewModel { get; set; }
        DateTime Updated { get; set; }
        IKvsPluginStatusViewModel PluginStatus { get; set; }
        bool IsNeedPlaySound { get; set; }

        IOrdersViewModel ZoneOrders { get; set; }
        IZoneDViewModel ZoneD { get; set; }
        IZoneCViewModel ZoneC { get; set; }
        bool IsVisibleZoneD { get; set; }

        /// <summary>
        /// Errors surface in three ways, each with its own visibility flag: a plain message, a
        /// message with a timer and an old orders error.
        /// </summary>
        bool HasError { get; set; }
        string ExceptionMessage { get; set; }
        bool TryCountMessageVisible { get; set; }
        string TryCountMessage { get; set; }
        bool ShowingErrorWithTimer { get; set; }
        string ExceptionMessageWithTimer { get; set; }
        bool ShowingOldOrdersError { get; set; }
        IImageInfo ExceptionIcon { get; set; }
        int TryCount { get; set; }

        bool IsPreLoading { get; set; }

        void SendKeyAction(KeyEventArgs e);
        void CloseOldOrdersError();
    }
}
