using System.Collections.Generic;
using Avalonia.Controls;
using LoadingStatus.UI.DataTypes;

namespace LoadingStatus.UI.Views
{
    /// <summary>
    /// Lists the loading steps with their status and messages. Its first Panel is where callers
    /// add their own controls.
    /// </summary>
    public partial class LoadingSatusWindow : Window
    {
        public LoadingSatusWindow()
        {
            InitializeComponent();
        }

        public double ErrorWindowHeight
        {
            get => Steps.MaxHeight;
            set => Steps.MaxHeight = value;
        }

        public double ErrorWindowWidth
        {
            get => Steps.MaxWidth;
            set => Steps.MaxWidth = value;
        }

        public double ErrorWindowFontSize
        {
            get => Components.FontSize;
            set => Components.FontSize = value;
        }

        public IEnumerable<ILoadingComponent> ItemsSource
        {
            get => (IEnumerable<ILoadingComponent>)Components.ItemsSource;
            set => Components.ItemsSource = value;
        }
    }
}
