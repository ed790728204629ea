/*
 * Holds one component's title, status, colour and messages, copied by KvsAgentModel from a plugin
 * status.
 */
namespace FrontMiniOrb.Models
{
    using FrontMiniOrb.Models.Interfaces;

    public class ComponentStatusInfo : IComponentStatusInfo
    {
        public string Title { get; set; }

        public string Status { get; set; }

        public string Color { get; set; }

        public string[] Messages { get; set; }
    }
}
