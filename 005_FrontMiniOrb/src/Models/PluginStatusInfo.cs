/*
 * Wraps the component statuses that KvsAgentModel copies from a plugin status.
 */
namespace FrontMiniOrb.Models
{
    using FrontMiniOrb.Models.Interfaces;

    public class PluginStatusInfo : IPluginStatusInfo
    {
        public IComponentStatusInfo[] ComponentStatuses { get; set; }
    }
}
