/*
 * Settings contract holding the serial port name of the kitchen screen's bump bar.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces
{
    public interface ISettingsComKVS : ISettings
    {
        string PortName { get; set; }
    }
}
