/*
 * Contract for the mini-orb front settings. ChangeDirectoryForSettings loads the settings of one
 * screen, and GetJsonStringSettings returns them serialized. The properties expose the display,
 * retry, connection, exception, logging, plugin and old-order values.
 */
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config;

namespace FrontLightning.CommonMiniOrb.Configs;

public interface IMiniOrbFrontLightnSettings
{
        /// <summary>
        /// In the shown implementation every property depends on this call: before it runs, they
        /// return null, false or fixed fallbacks.
        /// </summary>
        void ChangeDirectoryForSettings(string screen);
        string GetJsonStringSettings();
        int? MiniOrbWarningSeconds { get; }
        bool? IsDiagnosticMode { get; }
        int? TryCount { get; }
        int TimeSleepWithException { get; }
        int? MiniOrbExternalNumberCount { get; }
        int? MiniOrbInternalNumberCount { get; }
        int? OrderDisplayDurationAfterResetInSeconds { get; }
        string MainServer { get; }
        int? ConnectionTimeout { get; }
        int? ConnectionAttempts { get; }
        int? DesiredScreenIndex { get; }
        bool AlwaysOnTop { get; }
        bool ShowCursor { get; }
        int? MiniOrbExternalNumberCountMOP { get; }
        ExceptionSettings? ExceptionSettings { get; }
        int MaximalPluginNotAvaialableTime { get; }
        EventLogging? EventLogging { get; }
        bool? IsFullScreen { get; }
        int OldOrdersMessageTimeout { get; }
}
