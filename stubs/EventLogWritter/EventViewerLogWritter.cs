// Stand-in for the outside EventLogWritter library (not available): writes to the Windows event
// log through System.Diagnostics.EventLog. Off Windows that package throws
// PlatformNotSupportedException, which EventViewerHelper catches.
using System.Diagnostics;

namespace EventLogWritter
{
    public interface IEventViewerLogWritter
    {
        void WriteError(string message);
        void WriteWarning(string message);
        void WriteInfo(string message);
    }

    public class EventViewerLogWritter : IEventViewerLogWritter
    {
        private readonly EventLog eventLog;
        private readonly bool needSendDebug;

        public EventViewerLogWritter(string source, string logName, bool needSendDebug)
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, logName);
            }
            eventLog = new EventLog(logName) { Source = source };
            this.needSendDebug = needSendDebug;
        }

        public void WriteError(string message) => eventLog.WriteEntry(message, EventLogEntryType.Error);

        public void WriteWarning(string message) => eventLog.WriteEntry(message, EventLogEntryType.Warning);

        /// <summary>
        /// Information entries are debug output: written only when debug logging is on.
        /// </summary>
        public void WriteInfo(string message)
        {
            if (needSendDebug)
            {
                eventLog.WriteEntry(message, EventLogEntryType.Information);
            }
        }
    }
}
