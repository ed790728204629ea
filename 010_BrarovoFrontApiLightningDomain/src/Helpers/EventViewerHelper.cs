/*
 * Forwards error, warning and info messages to an event log writer without letting its failures
 * escape. If the writer cannot be created, the field stays null and every Write call returns at
 * once; if a write throws, the exception is logged through the optional NLog logger and swallowed.
 */
using System;
using EventLogWritter;
using NLog;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace Brarovo.Front.Api.Lightning.Domain.Helpers
{
    public class EventViewerHelper : IEventViewerHelper
    {
        private readonly ILogger logger;
        private readonly IEventViewerLogWritter eventWritter;

        public EventViewerHelper(ILogger logger, string source, string logName, bool needSendDebug)
        {
            this.logger = logger;
            try
            {
                // A throw here is caught below and leaves eventWritter null for the object's whole
                // lifetime, since it is readonly and assigned nowhere else.
                eventWritter = new EventViewerLogWritter(source, logName, needSendDebug);
            }
            catch (Exception ex)
            {
                // With no logger, a construction failure goes unrecorded.
                if (logger != null)
                {
                    logger.Error($"[{nameof(EventViewerHelper)}.ctor] Get error when trying to set {nameof(eventWritter)}: {ex}");
                }
            }
        }

        public void WriteError(string message)
        {
            // Null only after a failed construction, in which case the message is dropped.
            if (eventWritter == null)
            {
                return;
            }
            try
            {
                eventWritter.WriteError(message);
            }
            catch (Exception ex)
            {
                // Callers never see the exception; it is reported through the logger when one was
                // given.
                logger?.Error($"[{nameof(EventViewerHelper)}.{nameof(WriteError)}] Get error when trying to write error message: {ex}");
            }
        }

        public void WriteWarning(string message)
        {
            if (eventWritter == null)
            {
                return;
            }
            try
            {
                eventWritter.WriteWarning(message);
            }
            catch (Exception ex)
            {
                logger?.Error($"[{nameof(EventViewerHelper)}.{nameof(WriteWarning)}] Get error when trying to write warning message: {ex}");
            }
        }

        public void WriteInfo(string message)
        {
            if (eventWritter == null)
            {
                return;
            }
            try
            {
                eventWritter.WriteInfo(message);
            }
            catch (Exception ex)
            {
                logger?.Error($"[{nameof(EventViewerHelper)}.{nameof(WriteInfo)}] Get error when trying to write warning message: {ex}");
            }
        }
    }
}
