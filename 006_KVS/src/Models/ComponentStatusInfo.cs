/*
 * One plugin component's status for the screen, copied field by field in FillPluginStatus from
 * server data.
 */
using KVS.Models.Interfaces;

namespace KVS.Models
{
    public class ComponentStatusInfo : IComponentStatusInfo
    {
        public string Title { get; set; }
        public string Status { get; set; }
        public string Color { get; set; }
        public string[] Messages { get; set; }
    }
}
