/*
 * Settings nested under DriveThru.DTRunner: a terminal code, the ready and skip strings with their
 * background colours, and a bump flag. The strings start empty rather than null, and TerminalCode
 * is marked IgnoreCheck.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;


namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class DTRunner
    {
        [IgnoreCheck]
        public string TerminalCode { get; set; } = string.Empty;
        public string OrderReady { get; set; } = string.Empty;
        public string SkipOrder { get; set; } = string.Empty;
        public string ReadyBackgroundColor { get; set; } = string.Empty;
        public string SkipBackgroundColor { get; set; } = string.Empty;
        public bool EnableBumpSkipOrderDTRExpo { get; set; }
    }
}
