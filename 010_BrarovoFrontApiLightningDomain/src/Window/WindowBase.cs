/*
 * Plain data for a window: full screen unless set otherwise, with a title, messages, retry counts
 * and input text.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Window
{
    public class WindowBase
    {
        public bool IsFullScreen { get; set; } = true;
        public string Title;
        public string Message;
        public string ExceptionMessage { get; set; }
        public int TryCount { get; set; }
        public int RetriesCount { get; set; }
        public string InputText;
    }
}
