using Avalonia;
using Avalonia.VisualTree;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Services.Interfaces;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using LoadingStatus.UI.DataTypes;
using LoadingStatus.UI.Views;
using KVS.Views.Controls.KVSLego;
using KVS.Views.Controls.KVSLego.Diagnostics;
using Splat;
using System.Text.RegularExpressions;

namespace KVS.Views
{
    public partial class KvsLegoWindow : Window
    {
        #region Properties
        protected ILog Logger => logger ??= Locator.Current.GetService<ILog>();
        private ILog? logger;

        public object? Updated
        {
            get => GetValue(UpdatedProperty);
            set => SetValue(UpdatedProperty, value);
        }

        public static readonly StyledProperty<object?> UpdatedProperty =
            AvaloniaProperty.Register<ContentControl, object?>(nameof(Updated));

        public object? PluginStatusUpdated
        {
            get => GetValue(PluginStatusUpdatedProperty);
            set => SetValue(PluginStatusUpdatedProperty, value);
        }

        public static readonly StyledProperty<object?> PluginStatusUpdatedProperty =
            AvaloniaProperty.Register<ContentControl, object?>(nameof(PluginStatusUpdated));

        public bool IsFullScreen
        {
            get => GetValue(IsFullScreenProperty);
            set => SetValue(IsFullScreenProperty, value);
        }

        public static readonly StyledProperty<bool> IsFullScreenProperty =
            AvaloniaProperty.Register<ContentControl, bool>(nameof(IsFullScreen));

        public bool IsNeedPlaySound
        {
            get => GetValue(IsNeedPlaySoundProperty);
            set => SetValue(IsNeedPlaySoundProperty, value);
        }

        public static readonly StyledProperty<bool> IsNeedPlaySoundProperty =
            AvaloniaProperty.Register<ContentControl, bool>(nameof(IsNeedPlaySound));

        protected ISoundPlayerService? SoundPlayerService => soundPlayerService ??= Locator.Current.GetService<ISoundPlayerService>();
        private ISoundPlayerService? soundPlayerService;

        protected IFrontLightnSettings? FrontLightnSettings => frontLightnSettings ??= Locator.Current.GetService<IFrontLightnSettings>();
        private IFrontLightnSettings? frontLightnSettings;
        #endregion Properties

        private Regex regex = new Regex("F\\d*");

        public KvsLegoWindow()
        {
            Initialize();
            InitializeScreen();
        }

        #region Virtual methods for events
        public void KvsChanged(IFrontLightnSettings frontLightnSettings)
        {
            logger = null;
            this.frontLightnSettings = frontLightnSettings;
            pluginStatusDialog?.Close();
            pluginStatusDialog = null;

            InitializeScreen();
            if (DataContext is IInitAgentViewModel viewModel)
            {
                viewModel.LetsGo(frontLightnSettings.Screen);
            }
        }

        private void ChangeScreen(int currentScreenNumber)
        {
            Size? windowSizeFromSettings = null;
            if (FrontLightnSettings != null && FrontLightnSettings.Width > 0 && FrontLightnSettings.Height > 0)
            {
                windowSizeFromSettings= new Size(FrontLightnSettings.Width, FrontLightnSettings.Height);
            }
            var allScreens = Screens.All;
            if (allScreens == null || !allScreens.Any() || allScreens.Count <= 0 )
            {
                return;
            }

            if (currentScreenNumber >= allScreens.Count)
            {
                currentScreenNumber = 0;
            }

            var currentScreen = allScreens[currentScreenNumber];
            Position = new PixelPoint(currentScreen.Bounds.X, currentScreen.Bounds.Y);
            
            if (currentScreen.Bounds.Width < Width)
            {
                pnlKvs.Width = windowSizeFromSettings?.Width ?? currentScreen.Bounds.Width;
                Width = currentScreen.Bounds.Width;
            }
            else
            {
                Width = currentScreen.Bounds.Width;
                pnlKvs.Width = windowSizeFromSettings?.Width ?? currentScreen.Bounds.Width;
            }

            if (currentScreen.Bounds.Height < Height)
            {
                pnlKvs.Height = windowSizeFromSettings?.Height ?? currentScreen.Bounds.Height;
                Height = currentScreen.Bounds.Height;
            }
            else
            {
                Height = currentScreen.Bounds.Height;
                pnlKvs.Height = windowSizeFromSettings?.Height ?? currentScreen.Bounds.Height;
            }

            Logger?.Info($"Position: {Position.X}x{Position.Y}");
            Logger?.Info($"CurrentScreenNumber: {currentScreenNumber}");
            Logger?.Info($"Panel: {pnlKvs.Width}x{pnlKvs.Height}");
            Logger?.Info($"Window: {Width}x{Height}");
            foreach (var screen in allScreens)
            {
                var index = allScreens.ToList().IndexOf(screen);
                Logger?.Info($"Sceen {index}: {screen.Bounds.Width}x{screen.Bounds.Height} {screen.Scaling} {screen.Bounds.X}x{screen.Bounds.Y}");
            }
        }
        #endregion Virtual methods for events

        #region Methods for events
        private void Initialize()
        {
            InitializeComponent();
#if DEBUG
            if (FrontLightnSettings?.AttachDevTools == true)
            {
                this.AttachDevTools();
            }
#endif
            UpdatedProperty.Changed.AddClassHandler<KvsLegoWindow>((x, e) => x.CustomPropertyChanged(e));
            IsFullScreenProperty.Changed.AddClassHandler<KvsLegoWindow>((x, e) => x.IsFullScreenChanged(e));
            IsNeedPlaySoundProperty.Changed.AddClassHandler<KvsLegoWindow>((x, e) => x.PlaySound(e));
            PluginStatusUpdatedProperty.Changed.AddClassHandler<KvsLegoWindow>((x, e) => x.DoShowPluginStatusDialog(e));
            tbCloseError.Tapped += CloseError_Tapped;
        }

        private void InitializeScreen()
        {
            if (FrontLightnSettings != null && !FrontLightnSettings.ShowCursor)
            {
                Cursor = new Cursor(StandardCursorType.None);
            }

            if (FrontLightnSettings != null && FrontLightnSettings.AlwaysOnTop)
            {
                Topmost = true;
            }

            ChangeScreen(FrontLightnSettings?.DesiredScreenIndex ?? 0);
        }

        private void PlaySound(AvaloniaPropertyChangedEventArgs e)
        {
            if (DataContext is IKvsLegoViewModel viewModel && viewModel.IsNeedPlaySound)
            {
                SoundPlayerService?.PlaySound();
                viewModel.IsNeedPlaySound = false;
            }
        }

        private void IsFullScreenChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (DataContext is not IKvsLegoViewModel viewModel)
            {
                return;
            }

            var sd = viewModel.KvsLegoStyleViewModel.IsFullScreen ? SystemDecorations.None : SystemDecorations.Full;
            if (SystemDecorations != sd)
            {
                SystemDecorations = sd;
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (DataContext is IInitAgentViewModel viewModel)
            {
                viewModel.LetsGo(frontLightnSettings!.Screen);
            }
        }
        #endregion Methods for events

        #region Virtual methods for events
        private bool oldIsVisibleZoneD;
        private bool oldIsMiniOrbScreenVisible;
        private void CustomPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (DataContext is not IKvsLegoViewModel viewModel)
            {
                return;
            }

            if (oldIsVisibleZoneD != viewModel.IsVisibleZoneD)
            {
                oldIsVisibleZoneD = viewModel.IsVisibleZoneD;
                ZoneD.IsVisible = oldIsVisibleZoneD;
            }

            if (oldIsMiniOrbScreenVisible != viewModel.IsMiniOrbScreenVisible)
            {
                if (ZoneOrders.IsVisible)
                {
                    ZoneOrders.IsVisible = false;
                }

                oldIsMiniOrbScreenVisible = viewModel.IsMiniOrbScreenVisible;
                ChangeScreen(FrontLightnSettings?.DesiredScreenIndex ?? 0);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            DoClosePluginStatusDialog();

            base.OnClosed(e);
            SoundPlayerService?.Dispose();

            if (DataContext is ICloseableViewModel viewModel)
            {
                viewModel.OnClosed();
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key
                is Key.Enter
                or >= Key.Left and <= Key.Down
                or >= Key.F7 and <= Key.F11
                && DataContext is IKvsLegoViewModel viewModel)
            {
                if (regex.IsMatch(e.Key.ToString()))
                {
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
        #endregion Virtual methods for events

        #region Plugin status dialog
        private Window? pluginStatusDialog;

        private void DoShowPluginStatusDialog(AvaloniaPropertyChangedEventArgs e)
        {
            if (DataContext is IKvsLegoViewModel viewModel
                && viewModel.PluginStatus.IsShow)
            {
                if (pluginStatusDialog == null)
                {
                    CreatePluginStatusDialogAsync(viewModel.PluginStatus);
                }
                else
                {
                    ((LoadingSatusWindow)pluginStatusDialog).ItemsSource = viewModel.PluginStatus.ComponentStatuses;
                }
            }
            else
            {
                DoClosePluginStatusDialog();
            }
        }

        private async Task CreatePluginStatusDialogAsync(
            IKvsLegoPluginStatusViewModel viewModel)
        {
            LoadingSatusWindow? dialog = null;
            try
            {
                pluginStatusDialog = new LoadingSatusWindow
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    SystemDecorations = SystemDecorations.None,
                    Width = Width / 1.5,
                    Height = Height / 1.5,
                    FontSize = 17,
                    Topmost = Topmost,
                    DataContext = DataContext
                };

                dialog = (LoadingSatusWindow)pluginStatusDialog;
                dialog.ErrorWindowHeight= Height / 1.5;
                dialog.ErrorWindowWidth = Width / 1.5;
                dialog.ErrorWindowFontSize = 17;
                dialog.ItemsSource = viewModel.ComponentStatuses;
                
                pluginStatusDialog.Opened += OnOpenedStatusWindow;

                await pluginStatusDialog.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Logger?.Info($"Plugin status dialog: {ex}");
            }

            if (dialog != null && pluginStatusDialog == dialog)
            {
                dialog.Opened -= OnOpenedStatusWindow;
                pluginStatusDialog = null;
            }
        }

        private void OnOpenedStatusWindow(object? sender, EventArgs e)
        {
            if (pluginStatusDialog == null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // Викликано з UI потоку
                var container = pluginStatusDialog?
                    .GetVisualDescendants()
                    .OfType<Panel>()
                    .FirstOrDefault();
                if (container == null)
                {
                    return;
                }

                // Створити та відобразити DiagnosticControl
                var diagnosticControl = new DiagnosticControl
                {
                    // Встановлення параметрів для DiagnosticControl
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                    Margin = new Thickness(8),
                    Height = 200,
                    DataContext = pluginStatusDialog?.DataContext,
                    Opacity = 0// Ховаємо
                };

                // Додавання DiagnosticControl в потрібний контейнер
                container.Children.Add(diagnosticControl);
            });
        }

        private void DoClosePluginStatusDialog()
        {
            if (pluginStatusDialog == null)
            {
                return;
            }

            pluginStatusDialog.Opened -= OnOpenedStatusWindow;
            pluginStatusDialog.Close();

            pluginStatusDialog = null;
        }

        private void InvokeIfNeed(bool fromPropertyChangedAction, Action action)
        {
            if (fromPropertyChangedAction)
            {
                action.Invoke();
            }
            else
            {
                Dispatcher.UIThread.InvokeAsync(action);
            }
        }
        #endregion Plugin status dialog

        #region Close Error

        private void Window_OnTapped(object? sender, TappedEventArgs e)
        {
            CloseErrorIfCan(false);
        }
        
        private void CloseError_Tapped(object? sender, TappedEventArgs e)
        {
            CloseErrorIfCan(true);
        }

        private void CloseErrorIfCan(bool isCanCloseOrderError)
        {
            if (!brErrorWithTimeout.IsVisible)
            {
                return;
            }

            if (DataContext is not IKvsLegoViewModel viewModel)
            {
                return;
            }

            if (!viewModel.ShowingOldOrdersError)
            {
                viewModel.ZoneD?.LastHistoryButtonClick();
            }
            else if (isCanCloseOrderError)
            {
                viewModel.CloseOldOrdersError();
            }
        }
        #endregion Close Error
    }
}
