// Stand-in for the host program's plug-in API (Brarovo.Front.Api): the context a plug-in is
// loaded into. Only the members the plug-in calls.
using System;
using Brarovo.Front.Api.Lightning.Domain.Logging;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// Marks a plug-in class the host loads.
    /// </summary>
    public interface IFrontPlugin
    {
    }

    /// <summary>
    /// What the host hands its plug-ins. The host that loads a plug-in sets these first.
    /// </summary>
    public static class PluginContext
    {
        public static HostLog Log { get; set; } = new HostLog();

        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        /// <summary>
        /// Set when a plug-in asks the host to stop it.
        /// </summary>
        public static string ShutdownReason { get; private set; }

        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log.Warn("Plug-in shutdown: " + reason);
        }
    }

    /// <summary>
    /// The host's log, written through NLog's "Host" logger; it also serves as the plug-in's own
    /// log type.
    /// </summary>
    public class HostLog : Log
    {
        public HostLog() : base("Host", "Host")
        {
        }

        public void Error(string message, Exception exception) => Error(exception, message);
    }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>
    /// The licence module of a plug-in, read by the host; this stand-in checks no licence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}
