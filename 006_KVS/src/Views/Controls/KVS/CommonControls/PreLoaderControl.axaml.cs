/*
 * Ties the spin of a loading image to the control's visibility. Each render compares IsVisible
 * with whether the viewbox has the "Loader" style class, then queues adding or removing that class
 * on the UI thread, which starts or stops the endless two-second rotation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Collections;
using System.Diagnostics.CodeAnalysis;

namespace KVS.Views.Controls.KVS.CommonControls
{
    public partial class PreLoaderControl : UserControl
    {
        /// <summary>
        /// Must match the Viewbox.Loader selector in the markup.
        /// </summary>
        private const string loaderName = "Loader";
        public PreLoaderControl()
        {
            this.InitializeComponent();
        }
        public override void Render(DrawingContext context)
        {
            base.Render(context); // необходимо, чтобы дочерние элементы отрисовались
            if (IsVisible)
            {
                if (!vbLoader.Classes.Contains(loaderName))
                {
                    // The class change is queued on the dispatcher rather than made during the
                    // render pass.
                    Dispatcher.UIThread
                        .Post(() => { vbLoader.Classes.Add(loaderName); });
                }
            }
            else
            {
                if (vbLoader.Classes.Contains(loaderName))
                {
                    Dispatcher.UIThread
                        .Post(() => { vbLoader.Classes.Remove(loaderName); });
                }
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Render is not called while the control is hidden, so hiding removes the class here.
            if (change.Property == IsVisibleProperty && !IsVisible)
            {
                vbLoader?.Classes.Remove(loaderName);
            }
        }
    }
}
