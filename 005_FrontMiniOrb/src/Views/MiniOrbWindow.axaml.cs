/*
 * The board window's code-behind. It follows changes on the view model's plug-in status and style,
 * and it starts and stops the view model with the window. When the DataContext becomes an
 * IMiniOrbViewModel, property changes on those two parts post refreshes to the UI thread. One
 * refresh updates the loading overlay and the other the full-screen state. Opening the window
 * calls LetsGo with the stored file name, and closing it calls OnClosed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components;

namespace FrontMiniOrb.Views
{
    /// <summary>
    /// The order board: two columns of four order numbers, the page buttons, the error and
    /// old-orders banners, and the loading status until the board and the plug-in are ready.
    /// </summary>
    public partial class MiniOrbWindow : Window
    {
        private readonly string fileName;

        /// <summary>
        /// The parameterless form passes an empty file name to LetsGo.
        /// </summary>
        public MiniOrbWindow() : this(string.Empty)
        {
        }

        public MiniOrbWindow(string fileName)
        {
            this.fileName = fileName;
            InitializeComponent();
            // Handlers are added on each DataContext change that yields an IMiniOrbViewModel.
            DataContextChanged += (sender, e) =>
            {
                if (DataContext is IMiniOrbViewModel vm)
                {
                    ((INotifyPropertyChanged)vm.PluginStatus).PropertyChanged += (s, a) => Dispatcher.UIThread.Post(ShowLoadingStatus);
                    ((INotifyPropertyChanged)vm.MiniOrbStyleViewModel).PropertyChanged += (s, a) => Dispatcher.UIThread.Post(ShowFullScreen);
                    // Applies the current full-screen state at once rather than waiting for the
                    // first property change.
                    ShowFullScreen();
                }
            };
        }

        protected override void OnOpened(EventArgs e)
        {
            // The base call runs first, then the view model starts with the file name.
            base.OnOpened(e);
            (DataContext as IInitAgentViewModel)?.LetsGo(fileName);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            (DataContext as ICloseableViewModel)?.OnClosed();
        }

        private void ShowLoadingStatus()
        {
            if (DataContext is IMiniOrbViewModel vm)
            {
                LoadingStatus.IsVisible = vm.PluginStatus.IsShow;
                // ToList hands the control a new list on each refresh.
                LoadingComponents.ItemsSource = vm.PluginStatus.ComponentStatuses.ToList();
            }
        }

        private void ShowFullScreen()
        {
            if (DataContext is IMiniOrbViewModel vm)
            {
                // Only FullScreen or Normal are set, so any other window state is replaced on
                // every style change.
                WindowState = vm.MiniOrbStyleViewModel.IsFullScreen ? WindowState.FullScreen : WindowState.Normal;
            }
        }
    }
}
