/*
 * Holds the component statuses that FillPluginStatus copies from the server's plugin status.
 */
using KVS.Models.Interfaces;

namespace KVS.Models
{
    public class PluginStatusInfo : IPluginStatusInfo
    {
        public IComponentStatusInfo[] ComponentStatuses { get; set; }
    }
}
