using System;
using System.Collections.Generic;
using FrontLightning.Common.Models.Interfaces;
using LoadingStatus.UI.DataTypes;

namespace KVS.ViewModels.Interfaces.Kvs
{
    // The contracts of the screen's zone and style view models, each the public surface of its
    // class.

    public interface IZoneDViewModel
    {
        bool RecallButtonVisible { get; set; }
        void LastHistoryButtonClick();
        void PreviousButtonClick();
        void NextButtonClick();
        void ZoomButtonClick();
        void ManualUpdate(IWindowInfoBase window);
    }

    public interface IKvsStyleViewModel
    {
        DateTime UpdatedGrid { get; set; }
        bool IsFullScreen { get; set; }
        int MaxOrdersCount { get; set; }
        void ManualUpdate(IWindowInfoBase info);
    }

    public interface IKvsPluginStatusViewModel
    {
        bool IsShow { get; set; }
        List<ILoadingComponent> ComponentStatuses { get; set; }
        DateTime Updated { get; set; }
        void ManualUpdate(IWindowInfoBase info);
    }

    /// <summary>
    /// A snapshot of the zone C strip for the diagnostics' autotest dump.
    /// </summary>
    public interface IZoneCViewModelAutoTests : IZoneCViewModel
    {
        int OrdersCount { get; set; }
    }
}
