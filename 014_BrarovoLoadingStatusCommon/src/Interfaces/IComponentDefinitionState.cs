/*
 * Contract for a component's state: identifier, status and explanatory messages, all settable by
 * helpers.
 */
using LoadingStatus.Helpers.Enums;
using Brarovo.LoadingStatus.Common.Enums;

namespace Brarovo.LoadingStatus.Common.Interfaces
{
    public interface IComponentDefinitionState
    {
        ComponentDefinitionStateId Id { get; set; }
        Status Status { get; set; }
        string[] Messages { get; set; }
    }
}
