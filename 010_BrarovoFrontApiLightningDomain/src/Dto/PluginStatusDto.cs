using Brarovo.LoadingStatus.Common.Enums;
using LoadingStatus.Helpers.Enums;

namespace Brarovo.Front.Api.Lightning.Domain.Dto
{
    /// <summary>
    /// Loading state of the plug-in or a terminal, as it crosses the pipe.
    /// </summary>
    public class PluginStatusDto
    {
        public ComponentStatusDto[] ComponentStatuses { get; set; }
    }

    public class ComponentStatusDto
    {
        public ComponentDefinitionStateId Id { get; set; }
        public Status Status { get; set; }
        public string[] Messages { get; set; }
    }
}
