/*
 * Read-only view of the display settings for one screen, implemented by FrontLightnSettings.
 * Nullable members give null when their section is missing. ChangeDirectoryForSettings chooses
 * which screen's settings the rest report, so it is called before the others are read.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace FrontLightning.Common.Configs;

using FrontLightning.Common.Cache;

public interface IFrontLightnSettings
{
    /// <summary>
    /// The screen name last passed to ChangeDirectoryForSettings, empty before that.
    /// </summary>
    public string Screen { get; }

    public bool? IsActiveTouchscreenByKVS();

    /// <summary>
    /// Loads the screen's settings and replaces any previously loaded ones.
    /// </summary>
    public void ChangeDirectoryForSettings(string screen);

    public string GetJsonStringSettings();

    public bool? IsDiagnosticMode { get; }

    public bool? WorkingModeIsActive { get; }
    
    public bool? WorkingModeIsFirst { get; }
    
    public bool? WorkingModeIsAll { get; }
    
    public string? SoundName { get; }

    public int? TryCount { get; }

    public int TimeSleepWithException { get; }

    public bool? IsFullScreen { get; }

    public int? ZoomColumns { get; }

    public int? ZoomRows { get; }
    
    public int? TimeFirstChange { get; }

    public int? TimeSecondChange { get; }
    
    public int? ExternalNumberCount { get; }

    public int? InternalNumberCount { get; }

    public bool? CreatedOnPaymentTerminalEnable { get; }

    public bool? PaidInFrontEnable { get; }

    public bool? StoredInFrontEnable { get; }

    public bool? ParkingEnable { get; }

    public string? MainServer { get; }

    public int? ConnectionTimeout { get; }

    public int? ConnectionAttempts { get; }

    public int? DesiredScreenIndex { get; }

    public int? MaxRowsInBlock { get; } 
    
    /// <summary>
    /// A count of 0 means the key is the zoom columns times rows; a positive count overrides it.
    /// </summary>
    public double? FontSizeForOrder(int count = 0);

    public int? GetMaxRowsInBlock(int count = 0);

    public bool FCommandEnabled { get; }
    
    public int Width { get; }
    
    public int Height { get; }
    
    public bool AlwaysOnTop { get; }
    
    public bool ShowCursor { get; }

    public int? ExternalNumberCountMOP { get; }
    
    public double? FontSizeHeader { get; }

    public double? FontSizeFooter { get; }

    public int ParkModeResetTimeoutInSeconds { get; }

    /// <summary>
    /// Returns a full asset path for a configured image name, or null when the name is blank or
    /// unknown.
    /// </summary>
    public string? GetImageByName(string? name);

    public ExceptionSettings? ExceptionSettings { get; }

    public int MaximalPluginNotAvaialableTime { get; }
    
    public Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes.EventLogging? EventLogging { get; }

    public Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes.OvertakingRulesOutOfTurn? OvertakingRulesOutOfTurn { get; }

    int EmptyHistoryMessageTimeout { get; }

    public int? MFYforLeftArrow { get; }
    
    public int? MFYforRightArrow { get; }

    int OldOrdersMessageTimeout { get; }

    public bool? AttachDevTools { get; }
}
