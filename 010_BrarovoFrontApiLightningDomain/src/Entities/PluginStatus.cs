/*
 * Collects component statuses in a list that starts empty, not null.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    public class PluginStatus
    {
        public List<ComponentStatus> ComponentStatuses { get; set; } = new List<ComponentStatus>();
    }
}
