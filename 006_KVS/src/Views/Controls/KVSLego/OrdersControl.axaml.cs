/*
 * Avalonia user control that just loads its declared layout when built.
 */
using Avalonia.Controls;
using KVS.Views.Controls.KVSLego.Simple.Orders;

namespace KVS.Views.Controls.KVSLego;

public partial class OrdersControl : UserControl
{
   public OrdersControl()
   {
       // Builds the control's visual content from its markup.
       InitializeComponent();
   }
}
