/*
 * Contract for a view model whose Action runs a command together with an input type.
 */
namespace FrontLightning.Common.ViewModels.Interfaces;

using FrontLightning.Common.Enums;

using Brarovo.Front.Api.Lightning.Domain.Constants;

public interface IActionViewModel
{
    IdOperations Command { get; set; }
    
    InputType ActionType { get; set; }

    void Action();
}
