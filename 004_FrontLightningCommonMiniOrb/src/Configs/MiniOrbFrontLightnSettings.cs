/*
 * Loads the mini-orb settings file for one screen and exposes its values through
 * IMiniOrbFrontLightnSettings. ChangeDirectoryForSettings must run first. Until then the wrapped
 * object is null, and every property returns null, false or a fallback: 0 for TryCount, 10000, 5,
 * 30, or 4 for the number counts. Each later call replaces the object, so reads reflect only the
 * most recent screen's file.
 */
using System.IO;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;

namespace FrontLightning.CommonMiniOrb.Configs;

public class MiniOrbFrontLightnSettings : IMiniOrbFrontLightnSettings
{
     /// <summary>
     /// Typed as the interface, but cast back to SettingsFrontMiniOrb for serialization.
     /// </summary>
     private ISettingsFrontMiniOrb miniOrbSettings;

     public MiniOrbFrontLightnSettings():base()
     {
        
     }

     public void ChangeDirectoryForSettings(string screen)
     {
         // A new object is created before each read, so values from an earlier screen's file are
         // not kept. The path is Config.PathToPar, then the screen folder, then the default file
         // name.
         miniOrbSettings = new SettingsFrontMiniOrb();
         SettingsReader.Read(Path.Combine(Config.PathToPar, screen, SettingsFrontMiniOrb.DefaultSettingsFile), miniOrbSettings);
     }
     /// <summary>
     /// The as-cast yields null when nothing is loaded yet or the field holds another
     /// ISettingsFrontMiniOrb type.
     /// </summary>
     public string GetJsonStringSettings() => SerializeHelper.Serialize(miniOrbSettings as SettingsFrontMiniOrb);

     #region MiniOrbSettings

    public bool? IsDiagnosticMode => miniOrbSettings?.FrontOrbSettings?.DiagnosticModeEnabled;

    public int? MiniOrbWarningSeconds => miniOrbSettings?.FrontOrbSettings?.WarningSeconds;

    public int? OrderDisplayDurationAfterResetInSeconds =>
        miniOrbSettings?.FrontOrbSettings?.OrderDisplayDurationAfterResetInSeconds;

    /// <summary>
    /// Coalesced to 0, so despite the nullable type this never returns null.
    /// </summary>
    public int? TryCount => miniOrbSettings?.ExceptionSettings?.MaxRetryGetDataFromBraratro ?? 0;

    public int TimeSleepWithException => miniOrbSettings?.ExceptionSettings?.TimeSleepWithException ?? 10000;

    public int? MiniOrbExternalNumberCount
    {
        get
        {
            // Only values above 4 pass through, so the minimum is 4: 6 returns 6, while 3 or 4
            // return 4. With no loaded settings the lifted comparison is false, which also gives
            // 4. The MOP and internal counts below use the same floor.
            if (miniOrbSettings?.FrontOrbSettings.ExternalNumberCount > 4)
                return miniOrbSettings?.FrontOrbSettings.ExternalNumberCount;
            else
                return 4;
        }
    }

    public int? MiniOrbExternalNumberCountMOP
    {
        get
        {
            if (miniOrbSettings?.FrontOrbSettings.ExternalNumberCountMOP > 4)
                return miniOrbSettings?.FrontOrbSettings.ExternalNumberCountMOP;
            else
                return 4;
        }
    }

    public int? MiniOrbInternalNumberCount
    {
        get
        {
            if (miniOrbSettings?.FrontOrbSettings.InternalNumberCount > 4)
                return miniOrbSettings?.FrontOrbSettings.InternalNumberCount;
            else
                return 4;
        }
    }

    #endregion

    #region Server

    public string MainServer => miniOrbSettings?.Pipes.MainServer;

    public int? ConnectionTimeout => miniOrbSettings?.Pipes.ConnectionTimeout;

    public int? ConnectionAttempts => miniOrbSettings?.Pipes.ConnectionAttempts;


     #endregion

    #region FrontDisplaySettings

    public int? DesiredScreenIndex => miniOrbSettings?.FrontOrbSettings.DesiredScreenIndex;

    /// <summary>
    /// Returns false when FrontOrbSettings is missing; ShowCursor follows the same rule.
    /// </summary>
    public bool AlwaysOnTop => miniOrbSettings?.FrontOrbSettings != null && miniOrbSettings.FrontOrbSettings.AlwaysOnTop;

    public bool ShowCursor => miniOrbSettings?.FrontOrbSettings != null && miniOrbSettings.FrontOrbSettings.ShowCursor;

    #endregion

    #region Exceptions

    public ExceptionSettings? ExceptionSettings => miniOrbSettings?.ExceptionSettings;

    #endregion

    #region Log

    public EventLogging? EventLogging => miniOrbSettings?.EventLogging;

    #endregion

    #region Plugin

    public int MaximalPluginNotAvaialableTime => miniOrbSettings?.FrontOrbSettings?.MaximalPluginNotAvaialableTime ?? 5;

    #endregion

    #region OldOrders

    public bool? IsFullScreen => miniOrbSettings?.FrontOrbSettings?.FullScreenEnabled;

    public int OldOrdersMessageTimeout => miniOrbSettings?.FrontOrbSettings?.OldOrdersMessageTimeout ?? 30;

    #endregion
}
