/*
 * The board window's bindable state: errors and retry count, the board's two columns, plugin
 * loading status and style, and the old-orders banner, with a call that closes the banner.
 */
using System;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;

namespace FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components
{
    /// <summary>
    /// The board window's view model: the public surface of MiniOrbViewModel.
    /// </summary>
    public interface IMiniOrbViewModel : IViewModel, ICloseableViewModel, IInitAgentViewModel
    {
        DateTime Updated { get; set; }
        bool IsPreLoading { get; set; }
        /// <summary>
        /// MiniOrbWindow casts this to INotifyPropertyChanged, so an implementation that lacks it
        /// throws when the context is set.
        /// </summary>
        IMiniOrbStyleViewModel MiniOrbStyleViewModel { get; set; }
        string ProgramTitle { get; set; }
        string ExceptionMessage { get; set; }
        bool HasError { get; set; }
        IImageInfo ExceptionIcon { get; set; }
        string TryCountMessage { get; set; }
        int TryCount { get; set; }
        bool TryCountMessageVisible { get; set; }
        IMiniOrbScreenViewModel MiniOrb { get; set; }
        bool IsNeedPlaySound { get; set; }
        /// <summary>
        /// Cast to INotifyPropertyChanged by the window as well. Its changes drive the
        /// loading-status overlay.
        /// </summary>
        IMiniOrbPluginStatusViewModel PluginStatus { get; set; }
        bool ShowingErrorWithTimer { get; set; }
        string ExceptionMessageWithTimer { get; set; }
        bool ShowingOldOrdersError { get; set; }
        /// <summary>
        /// Closes the old-orders banner, alongside ShowingOldOrdersError.
        /// </summary>
        void CloseOldOrdersError();
    }
}
