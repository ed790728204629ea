/*
 * Window data raised by IAgentModel and passed to IUpdateViewModel; Rows, Columns read-only.
 */
using FrontLightning.CommonMiniOrb.Enums;

namespace FrontLightning.CommonMiniOrb.Models.Interfaces;

public interface IWindowInfoBase
{
    string Window { get; set; }
    InputType ActionType { get; set; }
    string Rows { get; }
    string Columns { get; }
}
