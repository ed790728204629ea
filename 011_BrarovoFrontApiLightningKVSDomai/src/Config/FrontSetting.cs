/*
 * Holds window and display options for the front end. Only FullScreenEnabled starts true. The
 * window size defaults to 1024 by 768, the header and footer fonts to 14 and 16, and the
 * empty-history and old-orders message timeouts to 3 and 30. The debug switches and AttachDevTools
 * carry IgnoreCheck.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class FrontSetting
    {
        //Работа в полноэкранном режиме
        public bool FullScreenEnabled { get; set; } = true;

        public bool DiagnosticModeEnabled { get; set; }

        //Для тачйкранов
        public bool TouchscreenEnabled { get; set; }

        /// <summary>
        /// Starts at 0 when it is not configured.
        /// </summary>
        public int DesiredScreenIndex { get; set; }

        // Клавиша F во весь экран
        public bool FCommandEnabled { get; set; }

        // Значения по умолчанию
        public int Width { get; set; } = 1024;

        // Значения по умолчанию
        public int Height { get; set; } = 768;

        //Значения для счета в колонке
        public double FontSizeHeader { get; set; } = 14;

        public double FontSizeFooter { get; set; } = 16;

        public bool AlwaysOnTop { get; set; }

        public bool ShowCursor { get; set; }

        /// <summary>
        /// Has no initializer, so the timeout is 0 seconds unless it is configured.
        /// </summary>
        public int ManualResetTimeoutInSeconds { get; set; }

        [IgnoreCheck]
        public bool DebugAverageEnabled { get; set; }

        [IgnoreCheck]
        public bool DebugChangeTerminal { get; set; }

        [IgnoreCheck]
        public bool DebugOldOrdersError { get; set; }

        [IgnoreCheck]
        public int DebugOldOrdersErrorNumber { get; set; }

        /// <summary>
        /// Starts at 60 when it is not configured; unlike most integers here, its default is not
        /// zero.
        /// </summary>
        public int MaximalPluginNotAvaialableTime { get; set; } = 60;

        [IgnoreCheck]
        public bool DebugHiistoryClear { get; set; }

        //Открывать DevTools при запуске Кухонного Кваса
        [IgnoreCheck]
        public bool AttachDevTools { get; set; }

        //Таймер для исчезновения сообщения, что история заказов пустая
        public int EmptyHistoryMessageTimeout { get; set; } = 3;
        //Таймер для исчезновения сообщения, что история содержит заказы из прошлого
        public int OldOrdersMessageTimeout { get; set; } = 30;
    }
}
