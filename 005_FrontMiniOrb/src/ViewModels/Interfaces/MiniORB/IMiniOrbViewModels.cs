/*
 * View-model contracts for the board's parts: a single order-number slot, the screen of two
 * columns with paging, the style settings, and the plug-in status overlay. Each part is refreshed
 * from the window info through ManualUpdate.
 */
using System;
using System.Collections.Generic;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces;
using FrontMiniOrb.Models.Interfaces;
using LoadingStatus.UI.DataTypes;

namespace FrontMiniOrb.ViewModels.Interfaces.MiniORB
{
    // The contracts of the board's view models, each the public surface of its class.

    public interface IMiniOrbPositionViewModel : IActionViewModel
    {
        int MiniOrbWarningSeconds { get; set; }
        string TextForegroundColor { get; set; }
        string Text { get; set; }
        DateTime? BumpTime { get; set; }
        bool IsAfterBump { get; set; }
        Guid OrderId { get; set; }
        DateTime? FirstBumpTimeFromUi { get; set; }
        DateTime? ShowTime { get; set; }
        void Clear();
        /// <summary>
        /// Takes its state from another position, together with the bump time the UI recorded for
        /// that slot.
        /// </summary>
        void Update(IMiniOrbPositionViewModel up, DateTime? bumpTimeFromUi);
        void UpdateColor();
    }

    public interface IMiniOrbScreenViewModel
    {
        /// <summary>
        /// Two separate lists, one per column, which the paging calls replace or move.
        /// </summary>
        List<IMiniOrbPositionViewModel> ColumnOne { get; }
        List<IMiniOrbPositionViewModel> ColumnTwo { get; }
        bool EnablePagination { get; set; }
        int ActivePage { get; set; }
        void ManualUpdate(IWindowInfoBase window);
        void LeftClick();
        void RightClick();
    }

    public interface IMiniOrbStyleViewModel
    {
        DateTime UpdatedGrid { get; set; }
        bool IsFullScreen { get; set; }
        /// <summary>
        /// Overload resolution is done at compile time, so an argument typed as IWindowInfoBase
        /// picks the other overload even when it is an IWindowInfo at run time.
        /// </summary>
        void ManualUpdate(IWindowInfo window);
        void ManualUpdate(IWindowInfoBase window);
    }

    public interface IMiniOrbPluginStatusViewModel
    {
        bool IsShow { get; set; }
        DateTime Updated { get; set; }
        /// <summary>
        /// The window copies this list into the loading-status items on each property change.
        /// </summary>
        List<ILoadingComponent> ComponentStatuses { get; set; }
        void ManualUpdate(IWindowInfoBase info);
    }
}
