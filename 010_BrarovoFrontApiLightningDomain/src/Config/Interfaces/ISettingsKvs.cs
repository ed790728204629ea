/*
 * Declares the plug-in settings contract that SettingsKvs implements. It holds section objects for
 * the plug-in, event logging, main terminal, balancer and package tray, a set of scalar values,
 * and name/value lists read as BaseInfo entries. ChannelsSell entries add a Special flag to name
 * and value.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.Domain.Config.Interfaces
{
    /// <summary>
    /// The plug-in's settings (file Par/SettingsKvs.xml beside the plug-in).
    /// </summary>
    public interface ISettingsKvs : ISettings
    {
        PluginSettings PluginSettings { get; set; }
        EventLogging EventLogging { get; set; }
        MainTerminalSettings MainTerminalSettings { get; set; }
        BalancerSettings BalancerSettings { get; set; }
        int CloseFiscalSessionModuleId { get; set; }
        int DebugFiscalStateUpdateTime { get; set; }
        bool DebugPluginConnection { get; set; }
        int HistoryCount { get; set; }
        string KvsDbAbsolutePath { get; set; }
        string SkipCar { get; set; }
        PackageTraySettings PackageTraySettings { get; set; }
        Sauce Sauce { get; set; }
        List<ChannelSell> ChannelsSell { get; set; }
        List<BaseInfo> NotShownArticles { get; set; }
        List<BaseInfo> SpecialColorForTypes { get; set; }
        List<BaseInfo> WriteOffData { get; set; }
    }
}
