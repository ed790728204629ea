/*
 * Gathers all kitchen display settings into one object that implements ISettingsFrontKvs, with
 * each section in its own type. Lists and a few sections start as empty instances, while the
 * others start null until they are filled.
 */
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using System.Collections.Generic;



namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class SettingsFrontKvs : ISettingsFrontKvs
    {
        [IgnoreCheck]
        public static string DefaultSettingsFile => $"SettingsFrontKVS.xml";

        /// <summary>
        /// Zoom, Sound, DriveThru, BackgroundChangeTime, NumberCount, Pipes, EventLogging and
        /// ArrowsKitchenLine have no initializer and stay null until assigned.
        /// </summary>
        public Zoom Zoom { get; set; }
        public Sound Sound { get; set; }
        public DriveThru DriveThru { get; set; }
        public BackgroundChangeTime BackgroundChangeTime { get; set; }
        public NumberCount NumberCount { get; set; }
        public ExceptionSettings ExceptionSettings { get; set; } = new ExceptionSettings();
        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
        public FrontSetting FrontSettings { get; set; } = new FrontSetting();
        public Pipes Pipes { get; set; }
        public List<ExcludeCalculationAverage> ExcludeCalculationAverage { get; set; } = new List<ExcludeCalculationAverage>();
        public List<Department> DepartmentName { get; set; } = new List<Department>();
        public List<KvsImage> Images { get; set; } = new List<KvsImage>();
        public bool AutoHideBumpedOrder { get; set; }
        public EventLogging EventLogging { get; set; }
        public OvertakingRulesOutOfTurn OvertakingRulesOutOfTurn { get; set; } = new OvertakingRulesOutOfTurn();
        public OutOfTurnSettings OutOfTurnSettings { get; set; } = new OutOfTurnSettings();
        public ArrowsKitchenLine ArrowsKitchenLine { get; set; }
    }
}
