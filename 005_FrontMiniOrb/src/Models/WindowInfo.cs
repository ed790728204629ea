/*
 * Carries everything the UI needs to draw one window. KvsAgentModel fills it from the window the
 * agent raises.
 */
namespace FrontMiniOrb.Models
{
    using FrontLightning.CommonMiniOrb.Models.Base;
    using FrontMiniOrb.Models.Interfaces;

    public class WindowInfo : WindowInfoBase, IWindowInfo
    {
        public IPluginStatusInfo PluginStatus { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public string InputText { get; set; }

        public bool IsReceiptLeft { get; set; }

        public MiniOrbPositionControlInfo[] MiniOrbPosControlInfos { get; set; }

        public bool ChangeStatus { get; set; }

        public int OrdersCountWait { get; set; }

        public bool IsFullScreen { get; set; }

        public string ExceptionMessage { get; set; }

        public int TryCount { get; set; }

        public bool IsNeedPlaySound { get; set; }

        /// <summary>
        /// Nullable, and left null by the constructor.
        /// </summary>
        public bool? ComStatus { get; set; }

        public int TryCountLimit { get; set; }

        public int NotShownParkedWaiting { get; set; }

        public int OrdersCount { get; set; }

        public bool ShowingOldOrdersError { get; set; }

        public bool ShowingErrorWithTimer { get; set; }

        public int OldOrdersMessageTimeout { get; set; }

        public bool HidingErrorWithTimer { get; set; }

        public bool EnablePagination { get; set; }

        public int ActivePage { get; set; }

        /// <summary>
        /// Strings start empty rather than null, and IsReceiptLeft and IsFullScreen start true. A
        /// window that KvsAgentModel does not map arrives with exactly these values.
        /// </summary>
        public WindowInfo()
        {
            this.OrdersCountWait = 0;
            this.Message = string.Empty;
            this.Title = string.Empty;
            this.InputText = string.Empty;
            this.Window = string.Empty;
            this.IsReceiptLeft = true;
            this.IsFullScreen = true;
            this.ExceptionMessage = string.Empty;
            this.IsNeedPlaySound = false;
            this.NotShownParkedWaiting = 0;
            this.ShowingErrorWithTimer = false;
            this.ShowingOldOrdersError = false;
            this.HidingErrorWithTimer = false;
            this.EnablePagination = false;
        }
    }
}
