/*
 * The contract for the kitchen display settings: it extends ISettings with the same sections that
 * SettingsFrontKvs exposes, so callers can use the settings through the interface.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces
{
    /// <summary>
    /// Each member matches a SettingsFrontKvs property by name and type. A section added here must
    /// also be added there, or the class stops compiling.
    /// </summary>
    public interface ISettingsFrontKvs : ISettings
    {
        Zoom Zoom { get; set; }
        ExceptionSettings ExceptionSettings { get; set; }
        List<OrderType> OrderTypes { get; set; }
        Sound Sound { get; set; }
        FrontSetting FrontSettings { get; set; }
        DriveThru DriveThru { get; set; }
        BackgroundChangeTime BackgroundChangeTime { get; set; }
        NumberCount NumberCount { get; set; }
        Pipes Pipes { get; set; }
        bool AutoHideBumpedOrder { get; set; }
        List<ExcludeCalculationAverage> ExcludeCalculationAverage { get; set; }
        List<Department> DepartmentName { get; set; }
        List<KvsImage> Images { get; set; }
        EventLogging EventLogging { get; set; }
        OvertakingRulesOutOfTurn OvertakingRulesOutOfTurn { get; set; }
        OutOfTurnSettings OutOfTurnSettings { get; set; }
        ArrowsKitchenLine ArrowsKitchenLine { get; set; }
    }
}
