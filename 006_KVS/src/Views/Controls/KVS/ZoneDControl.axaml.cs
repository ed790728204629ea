/*
 * Turns pointer releases on the four buttons into calls on the view model found in DataContext.
 * InitializeComponent must run first, because it creates the named buttons that every later line
 * uses. Each handler only forwards the press, and the view model does the work.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using KVS.ViewModels.Interfaces.Kvs;

namespace KVS.Views.Controls.KVS;

public partial class ZoneDControl : UserControl
{
    public ZoneDControl()
    {
        InitializeComponent();
        // Release mode makes each button act when the finger lifts rather than when it lands,
        // which matches the pointer-release handlers registered below.
        btnPreviousButton.ClickMode = ClickMode.Release;
        btnNextButton.ClickMode = ClickMode.Release;
        btnZoomButton.ClickMode = ClickMode.Release;
        btnLast.ClickMode = ClickMode.Release;

        // Passing true as the last argument lets the handler run even after the Button has marked
        // the release as handled, which it does when it clicks. Without it, these handlers would
        // not be reached.
        btnLast.AddHandler(
            InputElement.PointerReleasedEvent,
            BtnLast_PointerReleased,
            RoutingStrategies.Bubble, true
        );

        btnPreviousButton.AddHandler(
            InputElement.PointerReleasedEvent,
            BtnPreviousButton_PointerReleased,
            RoutingStrategies.Bubble, true
        );

        btnNextButton.AddHandler(
            InputElement.PointerReleasedEvent,
            BtnNextButton_PointerReleased,
            RoutingStrategies.Bubble, true
        );

        btnZoomButton.AddHandler(
            InputElement.PointerReleasedEvent,
            BtnZoomButton_PointerReleased,
            RoutingStrategies.Bubble, true
        );
        
        // Key-up handlers use the same handled-events flag, so they also see keys the button has
        // already handled.
        btnLast.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnPreviousButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnNextButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnZoomButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );
        
        btnLast.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnPreviousButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnNextButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

        btnZoomButton.AddHandler(
            InputElement.KeyUpEvent,
            BtnButton_Key,
            RoutingStrategies.Bubble, true
        );

    }

    /// <summary>
    /// The cast gives null when DataContext is unset or of another type, and the null-conditional
    /// call then ignores the press.
    /// </summary>
    private void BtnLast_PointerReleased(object? sender, RoutedEventArgs e)
    {
        (DataContext as IZoneDViewModel)?.LastHistoryButtonClick();
    }

    private void BtnPreviousButton_PointerReleased(object? sender, RoutedEventArgs e)
    {
        (DataContext as IZoneDViewModel)?.PreviousButtonClick();
    }

    private void BtnNextButton_PointerReleased(object? sender, RoutedEventArgs e)
    {
        (DataContext as IZoneDViewModel)?.NextButtonClick();
    }
    /// <summary>
    /// Zoom follows the same forwarding pattern, and the view model's method decides what changes
    /// on screen.
    /// </summary>
    private void BtnZoomButton_PointerReleased(object? sender, RoutedEventArgs e)
    {
        (DataContext as IZoneDViewModel)?.ZoomButtonClick();
    }
    private void BtnButton_Key(object? sender, KeyEventArgs e)
    {
    }
}
