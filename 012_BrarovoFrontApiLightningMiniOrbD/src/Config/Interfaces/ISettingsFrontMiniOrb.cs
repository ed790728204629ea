/*
 * Declares the mini-orb settings contract on top of ISettings, with sections for order display,
 * exceptions, Pipes and event logging, plus a list of departments held under DepartmentName.
 */
using System.Collections.Generic;

using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces
{
    public interface ISettingsFrontMiniOrb : ISettings
    {
        FrontOrbSettings FrontOrbSettings { get; set; }
        ExceptionSettings ExceptionSettings { get; set; }
        Pipes Pipes { get; set; }
        EventLogging EventLogging { get; set; }
        List<Department> DepartmentName { get; set; }
    }
}
