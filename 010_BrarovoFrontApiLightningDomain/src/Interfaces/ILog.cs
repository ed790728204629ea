/*
 * Declares the logging contract: plain and formatted info, trace, warn and error calls, exception
 * overloads, structured-logging calls, and access to the underlying NLog loggers.
 */
using System;
using NLog;

namespace Brarovo.Front.Api.Lightning.Domain.Interfaces
{
    /// <summary>
    /// The logging surface of <see cref="Logging.Log"/>.
    /// </summary>
    public interface ILog
    {
        ILogger CurrentLogger { get; }
        ILogger CurrentStructureLogger { get; }
        /// <summary>
        /// Callers check this to skip costly work when trace output is off, such as starting a
        /// stopwatch.
        /// </summary>
        bool IsTraceEnabled { get; }
        void Info(string message);
        void Info(string message, params object[] args);
        void Trace(string message);
        void Trace(string message, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(Exception exception, string message);
        void StructureLoggingInfo(string message, params string[] param);
        void StructureLoggingError(string message, params string[] param);
    }
}
