using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace LightningFront.KVS
{
    internal static class Program
    {
        /// <summary>
        /// Started with the terminal name, e.g. KVS111 (kitchen screen) or ORB1 (order board).
        /// </summary>
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace().UseReactiveUI();
    }
}
