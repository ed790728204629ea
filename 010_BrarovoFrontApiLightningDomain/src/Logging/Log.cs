/*
 * Wraps two NLog loggers, a main one and a structure one, each chosen by name at construction.
 * Single-message Info, Trace, Warn and Error calls prefix the text with the calling class's name
 * as "Owner | message", found by walking the stack; when no name is found, the message is logged
 * bare. Formatted overloads and the structure logging methods pass their arguments straight
 * through without the prefix.
 */
using NLog;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using System.Diagnostics;

namespace Brarovo.Front.Api.Lightning.Domain.Logging
{
	public class Log : ILog
	{
		public ILogger CurrentLogger { get; private set; }
        public ILogger CurrentStructureLogger { get; private set; }

		/// <summary>
		/// Both names go to LogManager.GetLogger; passing the same name twice makes both properties
		/// log under one logger name.
		/// </summary>
		public Log(string logger, string structureLogger)
		{
            CurrentLogger = LogManager.GetLogger(logger);
            CurrentStructureLogger = LogManager.GetLogger(structureLogger);

		}

		public void Info(string message)
		{
			var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Info(message);
                return;
            }

            CurrentLogger.Info($"{ownerClassName} | {message}");
		}

        public void Trace(string message)
        {
            // Returns before the stack walk when tracing is off, so disabled tracing costs only
            // this check.
            if (!CurrentLogger.IsTraceEnabled)
            { 
                return;
            }

            var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Trace(message);
                return;
            }

            CurrentLogger.Trace($"{ownerClassName} | {message}");
        }

        public bool IsTraceEnabled => CurrentLogger.IsTraceEnabled;

        /// <summary>
        /// Formatted messages ({0}, {1}, ...) go to the logger without the owner class name.
        /// </summary>
        public void Info(string message, params object[] args) => CurrentLogger.Info(message, args);

        public void Trace(string message, params object[] args) => CurrentLogger.Trace(message, args);

		public void Warn(string message)
		{
			var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Warn(message);
                return;
            }

            CurrentLogger.Warn($"{ownerClassName} | {message}");
		}

		public void Error(string message)
		{
			var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Error(message);
                return;
            }

            CurrentLogger.Error($"{ownerClassName} | {message}");
		}

		public void Error(System.Exception exception)
		{
			var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Error(exception);
                return;
            }

            // With an owner name, the exception is logged with that name alone as the message.
            CurrentLogger.Error(exception, ownerClassName ?? "");
		}

		public void Error(System.Exception exception, string message)
		{
			var ownerClassName = GetOwnerClassName();

            if (string.IsNullOrWhiteSpace(ownerClassName))
            {
                CurrentLogger.Error(exception, message);
                return;
            }

            CurrentLogger.Error(exception, $"{ownerClassName} | {message}");
        }

        /// <summary>
        /// Passes the template and string parameters to the structure logger unchanged, with no
        /// owner prefix.
        /// </summary>
        public void StructureLoggingInfo(string message, params string[] param)
        {
            CurrentStructureLogger.Info(message, param);
        }
        
        public void StructureLoggingError(string message, params string[] param)
        {
            CurrentStructureLogger.Error(message, param);
        }

        private string GetOwnerClassName()
		{
            // Frame 0 is this method and frame 1 is the public Log method, so frame 2 is the
            // caller; calling this from any other depth, such as from a helper inside Log, would
            // name the wrong class.
            var trace = new StackFrame(2);
            var callingMethodName = trace.GetMethod()?.DeclaringType?.Name;

            // When the caller's type name contains DisplayClass, the enclosing type's name is used
            // instead; if that also contains DisplayClass, null is returned and the message is
            // logged without a prefix.
            if (callingMethodName.Contains("DisplayClass"))
            {
                callingMethodName = trace.GetMethod()?.DeclaringType?.DeclaringType?.Name;
                if(callingMethodName.Contains("DisplayClass"))
                {
                    return null;
                }
            }
            return callingMethodName;
		}
    }
}
