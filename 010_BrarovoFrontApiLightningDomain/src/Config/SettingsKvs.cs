/*
 * Implements ISettingsKvs as plain properties with defaults, plus the small section classes it
 * holds. Every section object and list starts non-null, so a new instance can be walked without
 * null checks, while strings and numbers start at null, false or zero. The properties marked
 * IgnoreCheck are the two statics and the debug fiscal and connection values, and the settings
 * check does not require them in the file.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.Domain.Config
{
    /// <summary>
    /// The plug-in's settings, read by SettingsReader from Par/SettingsKvs.xml beside the plug-in.
    /// </summary>
    public class SettingsKvs : ISettingsKvs
    {
        /// <summary>
        /// Static, so the file name is shared by every instance and needs no loaded settings to be
        /// read.
        /// </summary>
        [IgnoreCheck]
        public static string DefaultSettingsFile { get; } = "SettingsKvs.xml";

        /// <summary>
        /// The screen program, which the plug-in ends when it is disposed.
        /// </summary>
        [IgnoreCheck]
        public static string DefaultUIProcessName { get; } = "LightningFront.KVS";

        /// <summary>
        /// Each section starts as an empty object, so its fields read as null, false or zero until
        /// a file fills them.
        /// </summary>
        public PluginSettings PluginSettings { get; set; } = new PluginSettings();
        public EventLogging EventLogging { get; set; } = new EventLogging();
        public MainTerminalSettings MainTerminalSettings { get; set; } = new MainTerminalSettings();
        public BalancerSettings BalancerSettings { get; set; } = new BalancerSettings();
        public int CloseFiscalSessionModuleId { get; set; }
        [IgnoreCheck]
        public int DebugFiscalStateUpdateTime { get; set; }
        [IgnoreCheck]
        public bool DebugPluginConnection { get; set; }
        public int HistoryCount { get; set; }
        public string KvsDbAbsolutePath { get; set; }
        public string SkipCar { get; set; }
        public PackageTraySettings PackageTraySettings { get; set; } = new PackageTraySettings();
        public Sauce Sauce { get; set; } = new Sauce();
        /// <summary>
        /// Lists start empty rather than null, so code can loop over them before or without a file
        /// entry.
        /// </summary>
        public List<ChannelSell> ChannelsSell { get; set; } = new List<ChannelSell>();
        public List<BaseInfo> NotShownArticles { get; set; } = new List<BaseInfo>();
        public List<BaseInfo> SpecialColorForTypes { get; set; } = new List<BaseInfo>();
        public List<BaseInfo> WriteOffData { get; set; } = new List<BaseInfo>();
    }

    /// <summary>
    /// The plug-in's switches and time-outs, all unset on a new instance.
    /// </summary>
    public class PluginSettings
    {
        public bool PluginEnabled { get; set; }
        public bool DebugTerminalIsUnaviable { get; set; }
        public int TimespanWhenRecordObsolete { get; set; }
        public int PluginRoutingHealthChecksTimeout { get; set; }
        public int CloseFiscalSessionPluginHealthChecksTimeout { get; set; }
    }

    /// <summary>
    /// Which terminal is the main one; CheckTime is in seconds.
    /// </summary>
    public class MainTerminalSettings
    {
        public string MainTerminalName { get; set; }
        public string Color { get; set; }
        public int CheckTime { get; set; }
    }

    public class BalancerSettings
    {
        public int BalancerModuleId { get; set; }
    }

    /// <summary>
    /// WayToGet and a name/value list of tray values. The list starts empty.
    /// </summary>
    public class PackageTraySettings
    {
        public string WayToGet { get; set; }
        public List<BaseInfo> PackageTraySettingValues { get; set; } = new List<BaseInfo>();
    }

    public class Sauce
    {
        public string NumberProduct { get; set; }
    }

    /// <summary>
    /// Keeps BaseInfo's name and value and adds the Special flag, so it fits wherever a BaseInfo is
    /// expected.
    /// </summary>
    public class ChannelSell : BaseInfo
    {
        public bool Special { get; set; }
    }
}
