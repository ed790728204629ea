/*
 * Wraps the display settings read for one screen and exposes each one with a fallback.
 * ChangeDirectoryForSettings must run first, because it loads the settings object that every other
 * member reads. Before that, most members return null, false or 0. Missing sections give null or
 * fixed defaults.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using FrontLightning.Common.Cache;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;

namespace FrontLightning.Common.Configs;

public class FrontLightnSettings : IFrontLightnSettings
{
    /// <summary>
    /// Stays null until ChangeDirectoryForSettings runs, and each call replaces it with a freshly
    /// read object.
    /// </summary>
    private ISettingsFrontKvs? kvsSettings;
    
    public string Screen { get; private set; } = string.Empty;
    
    public void ChangeDirectoryForSettings(string screen)
    {
        Screen = screen;
        kvsSettings = new SettingsFrontKvs();
        // Reads the default settings file from Config.PathToPar/<screen>/, so the screen name
        // chooses which folder is loaded.
        SettingsReader.Read(Path.Combine(Config.PathToPar, screen, SettingsFrontKvs.DefaultSettingsFile), kvsSettings);
    }

    public bool? IsActiveTouchscreenByKVS() => kvsSettings?.FrontSettings?.TouchscreenEnabled;

    /// <summary>
    /// Serializes the currently loaded object; before any load it passes null to the serializer.
    /// </summary>
    public string GetJsonStringSettings() => SerializeHelper.Serialize(kvsSettings as SettingsFrontKvs);

    public bool? IsDiagnosticMode => kvsSettings?.FrontSettings?.DiagnosticModeEnabled;

    /// <summary>
    /// Never null in practice: true only when a Sound section is present, false when it is missing
    /// or nothing is loaded.
    /// </summary>
    public bool? WorkingModeIsActive => kvsSettings?.Sound != null;

    public bool? WorkingModeIsFirst => kvsSettings?.Sound?.SoundFirstEnabled;

    public bool? WorkingModeIsAll => kvsSettings?.Sound?.SoundAllEnabled;

    public string? SoundName => kvsSettings?.Sound?.SoundName;

    /// <summary>
    /// Returns 0 before loading; after loading it is null when ExceptionSettings is missing.
    /// </summary>
    public int? TryCount => kvsSettings is null ? 0 : kvsSettings.ExceptionSettings?.MaxRetryGetDataFromBraratro;

    public int TimeSleepWithException
    {
        get
        {
            // The ! means this getter requires settings to be loaded, and ConnectionAttempts and
            // DesiredScreenIndex below require the same. A missing value gives 10000.
            var result = kvsSettings!.ExceptionSettings?.TimeSleepWithException ?? 10000;
            // Values under 1000 are scaled by 1000: a setting of 5 gives 5000, while 10000 is
            // returned unchanged.
            if (result < 1000)
            {
                result *= 1000;
            }
            
            return result;
        }
    }

    public bool? IsFullScreen => kvsSettings?.FrontSettings?.FullScreenEnabled;

    public int? ZoomColumns => kvsSettings?.Zoom?.Columns;

    public int? ZoomRows => kvsSettings?.Zoom?.Rows;

    public int? TimeFirstChange => kvsSettings?.BackgroundChangeTime?.TimeFirstChange;

    public int? TimeSecondChange => kvsSettings?.BackgroundChangeTime?.TimeSecondChange;

    /// <summary>
    /// This and the two counts below never go under 4: a null compared with &gt; is false, so a
    /// missing value gives 4, 3 gives 4, and 6 gives 6.
    /// </summary>
    public int? ExternalNumberCount
        => kvsSettings?.NumberCount?.ExternalNumberCount > 4 
            ? kvsSettings?.NumberCount?.ExternalNumberCount 
            : 4;
    
    public int? ExternalNumberCountMOP
        => kvsSettings?.NumberCount?.ExternalNumberCountMOP > 4 
            ? kvsSettings?.NumberCount?.ExternalNumberCountMOP 
            : 4;

    public int? InternalNumberCount
        => kvsSettings?.NumberCount?.InternalNumberCount > 4 
            ? kvsSettings?.NumberCount?.InternalNumberCount 
            : 4;

    public bool? CreatedOnPaymentTerminalEnable => kvsSettings?.DriveThru?.CreatedOnPaymentTerminalEnable;

    public bool? PaidInFrontEnable => kvsSettings?.DriveThru?.PaidInFrontEnable;

    public bool? StoredInFrontEnable => kvsSettings?.DriveThru?.StoredInFrontEnable;

    public bool? ParkingEnable => kvsSettings?.DriveThru?.ParkingEnable;

    public string? MainServer => kvsSettings?.Pipes?.MainServer;

    public int? ConnectionTimeout => kvsSettings?.Pipes?.ConnectionTimeout;

    public int? ConnectionAttempts => kvsSettings!.Pipes?.ConnectionAttempts;

    public int? DesiredScreenIndex => kvsSettings!.FrontSettings?.DesiredScreenIndex;

    public int? MaxRowsInBlock => GetMaxRowsInBlock();

    public double? FontSizeForOrder(int count = 0)
    {
        // A positive count is used as the key; otherwise the key is columns times rows, or 8 if
        // either is missing. For example, 3 columns and 2 rows look up the entry named "6".
        var nameValue = (count > 0) ? count : (ZoomColumns * ZoomRows) ?? 8;
        var result = kvsSettings?.Zoom?.FontSizeForOrder?.FirstOrDefault(row =>
                row.Name == nameValue.ToString())?.Value ?? "";
        // Parses with the current culture; a missing entry or an unparsable value gives 30.
        return double.TryParse(result, out var val) ? val : 30;
    }

    public int? GetMaxRowsInBlock(int count = 0)
    {
        var nameValue = (count > 0) ? count : (ZoomColumns * ZoomRows) ?? 8;

        var result = kvsSettings?.Zoom?.RowsInBlockCount?.FirstOrDefault(row =>
                row.Name == nameValue.ToString())?.Value ?? "";

        // Same lookup as FontSizeForOrder, falling back to 9; MaxRowsInBlock calls this with count
        // 0, so it always uses the zoom product.
        return int.TryParse(result, out var val) ? val : 9;
    }

    /// <summary>
    /// These flags are false when settings or FrontSettings are missing.
    /// </summary>
    public bool FCommandEnabled => kvsSettings is not null && kvsSettings.FrontSettings is not null && kvsSettings.FrontSettings.FCommandEnabled;

    public bool AlwaysOnTop => kvsSettings?.FrontSettings is not null && kvsSettings.FrontSettings.AlwaysOnTop;
    
    public bool ShowCursor =>kvsSettings?.FrontSettings is not null && kvsSettings.FrontSettings.ShowCursor;

    public int Width
    {
        get
        {
            if (kvsSettings is null || kvsSettings.FrontSettings is null)
            {
                // Gives 0 when nothing is loaded and 1024 when only the FrontSettings section is
                // missing; Height follows the same rule with 768.
                return kvsSettings is null ? 0 : 1024;
            }

            return kvsSettings.FrontSettings.Width;
        }
    }

    public int Height
    {
        get
        {
            if (kvsSettings is null || kvsSettings.FrontSettings is null)
            {
                return kvsSettings is null ? 0 : 768;
            }

            return kvsSettings.FrontSettings.Height;
        }
    }

    public double? FontSizeFooter => kvsSettings?.FrontSettings?.FontSizeFooter ?? 30;
    
    public double? FontSizeHeader => kvsSettings?.FrontSettings?.FontSizeHeader ?? 30;

    public int ParkModeResetTimeoutInSeconds => kvsSettings?.DriveThru?.ParkModeResetTimeoutInSeconds ?? 30;

    public string? GetImageByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        
        // Matches the image name ignoring case under the current culture and takes the first
        // match.
        var nameImage = kvsSettings?.Images?.FirstOrDefault(image => string.Equals(image.Name, name, StringComparison.CurrentCultureIgnoreCase))?.Value;

        if (string.IsNullOrWhiteSpace(nameImage))
        {
            return null;
        }
        
        // Builds a file path under the asset folder with a backslash separator. For example, value
        // logo.png gives <PathToAssets>\logo.png, a path of the kind ImagesStorage.Get loads.
        return Config.PathToAssets + "\\" + nameImage;
    }

    public ExceptionSettings? ExceptionSettings => kvsSettings?.ExceptionSettings ?? null;

    public int MaximalPluginNotAvaialableTime => kvsSettings?.FrontSettings?.MaximalPluginNotAvaialableTime ?? 60;

    public EventLogging? EventLogging => kvsSettings?.EventLogging;

    public int EmptyHistoryMessageTimeout => kvsSettings?.FrontSettings?.EmptyHistoryMessageTimeout ?? 3;

    public OvertakingRulesOutOfTurn? OvertakingRulesOutOfTurn => kvsSettings?.OvertakingRulesOutOfTurn;

    public int? MFYforLeftArrow => kvsSettings?.ArrowsKitchenLine?.MFYforLeftArrow;

    public int? MFYforRightArrow => kvsSettings?.ArrowsKitchenLine?.MFYforRightArrow;

    public int OldOrdersMessageTimeout => kvsSettings?.FrontSettings?.OldOrdersMessageTimeout ?? 30;

    public bool? AttachDevTools => kvsSettings?.FrontSettings?.AttachDevTools;
}
