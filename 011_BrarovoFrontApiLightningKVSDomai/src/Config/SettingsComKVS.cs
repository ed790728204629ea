using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    /// <summary>
    /// The kitchen screen's bump bar: the serial port it is read from.
    /// </summary>
    public class SettingsComKVS : ISettingsComKVS
    {
        [IgnoreCheck]
        public static string DefaultSettingsFile => "SettingsComKVS.xml";

        public string PortName { get; set; }
    }
}
