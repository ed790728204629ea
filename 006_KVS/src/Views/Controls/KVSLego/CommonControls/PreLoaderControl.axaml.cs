/*
 * Shows a loader animation by adding or removing the "Loader" style class on `vbLoader` to match
 * the control's visibility. `Render` posts the add or remove to the UI dispatcher, so the class
 * does not change during the render pass. `OnPropertyChanged` removes the class at once when
 * `IsVisible` turns false.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;

namespace KVS.Views.Controls.KVSLego.CommonControls;

public partial class PreLoaderControl : UserControl
{
	public PreLoaderControl()
	{
		InitializeComponent();
	}

	public override void Render(DrawingContext context)
	{
		base.Render(context);
		if (base.IsVisible)
		{
			if (!vbLoader.Classes.Contains("Loader"))
			{
				// The post runs later, so further renders before it runs can queue more adds.
				Dispatcher.UIThread.Post(delegate
				{
					vbLoader.Classes.Add("Loader");
				});
			}
		}
		else if (vbLoader.Classes.Contains("Loader"))
		{
			Dispatcher.UIThread.Post(delegate
			{
				vbLoader.Classes.Remove("Loader");
			});
		}
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The `?.` covers a change that arrives before `vbLoader` is assigned.
		if (change.Property == IsVisibleProperty && !base.IsVisible)
		{
			vbLoader?.Classes.Remove("Loader");
		}
	}
}
