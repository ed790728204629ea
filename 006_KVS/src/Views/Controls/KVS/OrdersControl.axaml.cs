/*
 * Builds the orders view by loading its markup, which overlays three order grids.
 */
using Avalonia.Controls;

namespace KVS.Views.Controls.KVS;

public partial class OrdersControl : UserControl
{
    public OrdersControl()
    {
        InitializeComponent();
    }
}
