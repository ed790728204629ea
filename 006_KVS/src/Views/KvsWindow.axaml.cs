/*
 * Hosts the kitchen display: sizes and places the window on a configured monitor and forwards keys
 * and taps to the view model. It also owns a modal plugin status dialog. Bound styled properties
 * carry view-model changes into the window, and class handlers registered in Initialize turn each
 * change into a window action. Settings, logger and sound player are resolved lazily from the
 * Splat locator and cached in fields. KvsChanged and OnOpened both hand the configured screen to
 * the view model through LetsGo.
 */
using System;
using System.Linq; 
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls; 
using Avalonia.Input;
using Avalonia.Layout; 
using Avalonia.Media;
using Avalonia.Threading; 
using Avalonia.VisualTree;
using FrontLightning.Common.Configs; 
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.ViewModels.Interfaces.Kvs; 
using KVS.Views.Controls.KVS;
using KVS.Views.Controls.KVS.CommonControls; 
using KVS.Views.Controls.KVS.Diagnostics;
using LoadingStatus.UI.DataTypes; 
using LoadingStatus.UI.Views;
using FrontLightning.Common.Services.Interfaces; 
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Splat;

namespace KVS.Views
{
    public partial class KvsWindow : Window
    {
        /// <summary>
        /// Backing fields for the lazy properties below. A null field means "resolve again from the
        /// locator on next access", which is why KvsChanged sets logger to null.
        /// </summary>
        private ILog logger;
        private ISoundPlayerService soundPlayerService;
        private IFrontLightnSettings frontLightnSettings;
        /// <summary>
        /// The plugin status dialog that is currently open, or null when none is shown.
        /// DoShowPluginStatusDialog uses it to decide whether to create a window or refresh the
        /// existing one.
        /// </summary>
        private Window pluginStatusDialog;
        protected ILog Logger => logger ?? (logger = Locator.Current.GetService<ILog>());
        /// <summary>
        /// Bound to the view model's Updated in XAML. Its value is never read; any change makes
        /// CustomPropertyChanged re-read zone D visibility.
        /// </summary>
        public static readonly StyledProperty<object> UpdatedProperty = AvaloniaProperty.Register<ContentControl, object>(nameof(Updated));
        public object Updated { get { return GetValue(UpdatedProperty); } set { SetValue(UpdatedProperty, value); } }
        public static readonly StyledProperty<object> PluginStatusUpdatedProperty = AvaloniaProperty.Register<ContentControl, object>(nameof(PluginStatusUpdated));
        public object PluginStatusUpdated { get { return GetValue(PluginStatusUpdatedProperty); } set { SetValue(PluginStatusUpdatedProperty, value); } }
        /// <summary>
        /// Null is treated as true (full screen) everywhere it is read.
        /// </summary>
        public static readonly StyledProperty<bool?> IsFullScreenProperty = AvaloniaProperty.Register<ContentControl, bool?>(nameof(IsFullScreen));
        public bool? IsFullScreen { get { return GetValue(IsFullScreenProperty); } set { SetValue(IsFullScreenProperty, value); } }
        /// <summary>
        /// The view model raises this to request one alert. PlaySound sets the view model flag back
        /// to false, so the next request is again a change.
        /// </summary>
        public static readonly StyledProperty<bool> IsNeedPlaySoundProperty = AvaloniaProperty.Register<ContentControl, bool>(nameof(IsNeedPlaySound));
        public bool IsNeedPlaySound { get { return GetValue(IsNeedPlaySoundProperty); } set { SetValue(IsNeedPlaySoundProperty, value); } }
        protected ISoundPlayerService SoundPlayerService => soundPlayerService ?? (soundPlayerService = Locator.Current.GetService<ISoundPlayerService>());
        protected IFrontLightnSettings FrontLightnSettings => frontLightnSettings ?? (frontLightnSettings = Locator.Current.GetService<IFrontLightnSettings>());
        /// <summary>
        /// Matches key names that contain an uppercase F. Among the keys OnKeyUp accepts, only F7
        /// to F11 match, so this separates function keys from Enter and the arrows.
        /// </summary>
        private readonly Regex fCommandRegex = new Regex("F\\d*");

        public KvsWindow()
        {
            // Components and property handlers must exist before InitializeScreen touches pnlKvs.
            Initialize();
            InitializeScreen();
        }

        public void KvsChanged(IFrontLightnSettings frontLightnSettings)
        {
            // Clears the cached logger so it is resolved again from the locator, and takes the new
            // settings as given instead of the located instance.
            logger = null;
            this.frontLightnSettings = frontLightnSettings;
            // The old dialog is closed. A later plugin status change therefore builds a fresh one.
            pluginStatusDialog?.Close();
            pluginStatusDialog = null;
            InitializeScreen();
            (DataContext as IInitAgentViewModel)?.LetsGo(frontLightnSettings.Screen);
        }

        private void ChangeScreen(int currentScreenNumber)
        {
            var screens = Screens.All;
            // With no screens reported, the window keeps its current size and position.
            if (screens == null || !screens.Any() || screens.Count <= 0)
            {
                return;
            }

            var isFullScreen = IsFullScreen ?? true;

            // An index past the end falls back to the first screen: with two screens, index 3
            // gives screen 0.
            if (currentScreenNumber >= screens.Count)
            {
                currentScreenNumber = 0;
            }

            var targetScreen = screens[currentScreenNumber];
            // Explicit settings sizes win only when both are positive. Otherwise the panel takes
            // the monitor's own bounds.
            Size? targetSize = null;
            if (FrontLightnSettings != null && FrontLightnSettings.Width > 0 && FrontLightnSettings.Height > 0)
            {
                targetSize = new Size(FrontLightnSettings.Width, FrontLightnSettings.Height);
            }
            else
            {
                targetSize = new Size(targetScreen.Bounds.Width, targetScreen.Bounds.Height);
            }

            // Only in full-screen mode is the window moved to the monitor's top-left corner. A
            // windowed window is left where it is.
            if (isFullScreen && (targetScreen.Bounds.X != Position.X || targetScreen.Bounds.Y != Position.Y))
            {
                Position = new PixelPoint(targetScreen.Bounds.X, targetScreen.Bounds.Y);
            }

            // Both branches give the same end result: the panel gets the target size and, in
            // full-screen mode, the window gets the screen size. Example: settings 1920x1080 on a
            // 1280x1024 monitor leave pnlKvs at 1920x1080 inside a 1280x1024 window, and the Fill
            // Viewbox scales it to fit.
            if (targetScreen.Bounds.Width < Width)
            {
                pnlKvs.Width = targetSize.Value.Width;
                if (isFullScreen)
                {
                    Width = targetScreen.Bounds.Width;
                }
            }
            else
            {
                if (isFullScreen)
                {
                    Width = targetScreen.Bounds.Width;
                }

                pnlKvs.Width = targetSize.Value.Width;
            }

            if (targetScreen.Bounds.Height < Height)
            {
                pnlKvs.Height = targetSize.Value.Height;
                if (isFullScreen)
                {
                    Height = targetScreen.Bounds.Height;
                }
            }
            else
            {
                if (isFullScreen)
                {
                    Height = targetScreen.Bounds.Height;
                }

                pnlKvs.Height = targetSize.Value.Height;
            }

            Logger?.Info($"Position: {Position.X}x{Position.Y}");
            Logger?.Info($"CurrentScreenNumber: {currentScreenNumber}");
            Logger?.Info($"Panel: {pnlKvs.Width}x{pnlKvs.Height}");
            Logger?.Info($"Window: {Width}x{Height}");

            // Logs every monitor's size, scaling and origin to help match DesiredScreenIndex to a
            // physical display.
            for (int i = 0; i < screens.Count; i++)
            {
                var screen = screens[i];
                Logger?.Info($"Sceen {i}: {screen.Bounds.Width}x{screen.Bounds.Height} {screen.Scaling} {screen.Bounds.X}x{screen.Bounds.Y}");
            }
        }

        private void Initialize()
        {
            InitializeComponent();
            // Dev tools are attached only when settings exist and enable them.
            if (FrontLightnSettings?.AttachDevTools ?? false)
            {
                this.AttachDevTools();
            }

            // Class handlers fire for any KvsWindow whose property changes. They route each bound
            // view-model value to the matching instance method.
            UpdatedProperty.Changed.AddClassHandler<KvsWindow>((x, e) => x.CustomPropertyChanged(e));
            IsFullScreenProperty.Changed.AddClassHandler<KvsWindow>((x, e) => x.IsFullScreenChanged(e));
            IsNeedPlaySoundProperty.Changed.AddClassHandler<KvsWindow>((x, e) => x.PlaySound(e));
            PluginStatusUpdatedProperty.Changed.AddClassHandler<KvsWindow>((x, e) => x.DoShowPluginStatusDialog(e));
            // The close mark on the timeout banner gets its own handler, so only it can dismiss
            // the old-orders error.
            tbCloseError.Tapped += CloseError_Tapped;
        }

        private void InitializeScreen()
        {
            if (FrontLightnSettings != null && !FrontLightnSettings.ShowCursor)
            {
                // Hides the pointer when settings disable it.
                Cursor = new Cursor(StandardCursorType.None);
            }

            if (FrontLightnSettings != null && FrontLightnSettings.AlwaysOnTop)
            {
                Topmost = true;
            }

            // Without settings, the window goes to the first screen.
            ChangeScreen(FrontLightnSettings?.DesiredScreenIndex ?? 0);
        }

        private void PlaySound(AvaloniaPropertyChangedEventArgs e)
        {
            // Reads the flag from the view model rather than from the event, so a change back to
            // false plays nothing.
            if (DataContext is IKvsViewModel viewModel)
            {
                if (viewModel.IsNeedPlaySound)
                {
                    SoundPlayerService?.PlaySound();
                    viewModel.IsNeedPlaySound = false;
                }
            }
        }

        private void IsFullScreenChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (DataContext is IKvsViewModel viewModel)
            {
                // Full screen means no decorations and Normal state, with size and position set by
                // ChangeScreen. Windowed means full decorations and Maximized state.
                var isFullScreen = IsFullScreen ?? true;
                var systemDecorations = isFullScreen ? SystemDecorations.None : SystemDecorations.Full;
                if (SystemDecorations != systemDecorations)
                {
                    // Each property is assigned only when it differs, which avoids needless window
                    // state changes.
                    SystemDecorations = systemDecorations;
                }

                var windowState = isFullScreen ? WindowState.Normal : WindowState.Maximized;
                if (WindowState != windowState)
                {
                    WindowState = windowState;
                }

                ChangeScreen(FrontLightnSettings?.DesiredScreenIndex ?? 0);
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            // The view model starts only after the window is shown, using the screen from the
            // settings field.
            base.OnOpened(e);
            if (FrontLightnSettings != null)
            {
                (DataContext as IInitAgentViewModel)?.LetsGo(FrontLightnSettings.Screen);
            }
        }

        private void CustomPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (!(DataContext is IKvsViewModel viewModel))
            {
                return;
            }

            // Zone D starts hidden in XAML and becomes visible only through this view-model value.
            ZoneD.IsVisible = viewModel.IsVisibleZoneD;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The modal dialog is closed before the owner finishes closing. Then the sound player
            // is disposed and the view model is told.
            DoClosePluginStatusDialog();
            base.OnClosed(e);
            SoundPlayerService?.Dispose();
            (DataContext as ICloseableViewModel)?.OnClosed();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Only Enter, the four arrows and F7 to F11 reach the view model. Other keys are
            // ignored here.
            if(e.Key == Key.Enter || (e.Key >= Key.Left && e.Key <= Key.Down) || (e.Key >= Key.F7 && e.Key <= Key.F11))
            {
                if (DataContext is IKvsViewModel viewModel)
                {
                    if (fCommandRegex.IsMatch(e.Key.ToString()))
                    {
                        // Function keys are forwarded only when settings enable F commands. A
                        // missing settings object counts as disabled.
                        if (frontLightnSettings?.FCommandEnabled ?? false)
                        {
                            viewModel.SendKeyAction(e);
                        }
                    }
                    else
                    {
                        viewModel.SendKeyAction(e);
                    }
                }
            }
        }

        // Показ Error диалога плагинов
        private async void DoShowPluginStatusDialog(AvaloniaPropertyChangedEventArgs e)
        {
            // Any change of PluginStatus.Updated lands here. When IsShow is false, an open dialog
            // is closed.
            if (DataContext is IKvsViewModel viewModel && viewModel.PluginStatus.IsShow)
            {
                var pluginStatusViewModel = viewModel.PluginStatus;
                if (pluginStatusDialog == null)
                {
                    // The first show builds the dialog. Later updates only swap its item list, so
                    // the open window is not recreated.
                    try
                    {
                        await CreatePluginStatusDialogAsync(pluginStatusViewModel);
                    }
                    catch (Exception ex)
                    {
                        Logger?.Info($"Plugin status dialog: {ex}");
                    }
                }
                else
                {
                    ((LoadingSatusWindow)pluginStatusDialog).ItemsSource = pluginStatusViewModel.ComponentStatuses;
                }
            }
            else
            {
                DoClosePluginStatusDialog();
            }
        }

        private async Task CreatePluginStatusDialogAsync(IKvsPluginStatusViewModel viewModel)
        {
            // The dialog is two-thirds of the main window: a 1920x1080 window gives 1280x720. It
            // shares the main DataContext and copies Topmost so it is not hidden behind a topmost
            // owner.
            pluginStatusDialog = new LoadingSatusWindow()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SystemDecorations = SystemDecorations.None,
                Width = Width / 1.5,
                Height = Height / 1.5,
                FontSize = 17,
                Topmost = Topmost,
                DataContext = DataContext
            };

            ((LoadingSatusWindow)pluginStatusDialog).ErrorWindowHeight = Height / 1.5;
            ((LoadingSatusWindow)pluginStatusDialog).ErrorWindowWidth = Width / 1.5;
            ((LoadingSatusWindow)pluginStatusDialog).ErrorWindowFontSize = 17;
            ((LoadingSatusWindow)pluginStatusDialog).ItemsSource = viewModel.ComponentStatuses;

            // Subscribed before showing, so the diagnostic control is added when the window first
            // opens.
            pluginStatusDialog.Opened += OnOpenedStatusWindow;
            // Shown modally with this window as owner, which CenterOwner needs.
            var dialog = pluginStatusDialog;
            try
            {
                await dialog.ShowDialog(this);
            }
            finally
            {
                if (pluginStatusDialog == dialog)
                {
                    dialog.Opened -= OnOpenedStatusWindow;
                    pluginStatusDialog = null;
                }
            }
        }

        private void OnOpenedStatusWindow(object sender, EventArgs e)
        {
            // The dialog may already have been closed and cleared by the time Opened fires.
            if (pluginStatusDialog == null)
            {
                return;
            }

            // Posted to the UI thread so the work runs after the open completes, when the dialog's
            // visual descendants can be searched.
            Dispatcher.UIThread.Post(() =>
            {
                // The diagnostic overlay goes into the first Panel found in the dialog's visual
                // tree. If there is none, nothing is added.
                var panel = pluginStatusDialog?.GetVisualDescendants().OfType<Panel>().FirstOrDefault();
                if (panel == null)
                {
                    return;
                }

                // Docked at the bottom, 200 high, with zero opacity, and bound to the dialog's
                // DataContext.
                var diagnosticControl = new DiagnosticControl()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(8),
                    Height = 200,
                    DataContext = pluginStatusDialog.DataContext,
                    Opacity = 0,
                };

                panel.Children.Add(diagnosticControl);
            });
        }

        private void DoClosePluginStatusDialog()
        {
            if (pluginStatusDialog == null)
            {
                return;
            }

            // Unsubscribed before closing so the handler does not hold the old window. The field
            // is cleared so the next show creates a new dialog.
            pluginStatusDialog.Opened -= OnOpenedStatusWindow;
            pluginStatusDialog.Close();
            pluginStatusDialog = null;
        }

        private void Window_OnTapped(object sender, TappedEventArgs e)
        {
            // A tap anywhere on the window may close the timeout banner, but never the old-orders
            // error.
            CloseErrorIfCan();
        }

        private void CloseError_Tapped(object? sender, TappedEventArgs e)
        {
            // Tapping the X is the only path that passes true and can close the old-orders error.
            CloseErrorIfCan(true);
        }

        private void CloseErrorIfCan(bool isCanCloseOrderError = false)
        {
            // Does nothing unless the timeout banner is shown.
            if (brErrorWithTimeout.IsVisible == false)
            {
                return;
            }
            if (DataContext is not IKvsViewModel viewModel)
            {
                return;
            }

            // чистим ошибку только по нажатию на саму ошибку, если Error баннер открыт
            if (viewModel.ShowingOldOrdersError == false)
            {
                // For banners other than the old-orders error, any tap goes through zone D's
                // history button action.
                viewModel.ZoneD?.LastHistoryButtonClick();
            }
            else if (isCanCloseOrderError)
            {
                // Closes the old-orders error only when the call came from the X tap.
                viewModel.CloseOldOrdersError();
            }
        }
    }
}
