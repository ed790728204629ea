/*
 * Default IWindowInfoBase implementation. Window and ActionType can be set publicly, Rows and
 * Columns only by derived classes, and all three strings start empty rather than null.
 */
using System.Text.Json.Serialization;
using FrontLightning.CommonMiniOrb.Enums;
using FrontLightning.CommonMiniOrb.Models.Interfaces;

namespace FrontLightning.CommonMiniOrb.Models.Base;

public class WindowInfoBase:IWindowInfoBase
{
    public string Window { get; set; }
    public string Rows { get; protected set; }
    public string Columns { get; protected set; }
    public InputType ActionType { get; set; }

    public WindowInfoBase():base()
    {
        Rows = string.Empty;
        Columns = string.Empty;
        Window = string.Empty;
    }
}
