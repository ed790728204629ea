/*
 * Mutable holder for one component's state: an identifier, its current status and the messages
 * that explain that status.
 */
using LoadingStatus.Helpers.Enums;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;

namespace Brarovo.LoadingStatus.Common
{
    public class ComponentDefinitionState : IComponentDefinitionState
    {
        public ComponentDefinitionStateId Id { get; set; }
        public Status Status { get; set; }
        public string[] Messages { get; set; }
    }
}
