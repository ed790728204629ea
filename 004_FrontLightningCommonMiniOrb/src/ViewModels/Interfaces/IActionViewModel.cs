/*
 * View model carrying an IdOperations command and an InputType, with Action to trigger the action.
 */
using FrontLightning.CommonMiniOrb.Enums;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace FrontLightning.CommonMiniOrb.ViewModels.Interfaces;

public interface IActionViewModel : IViewModel
{
    public IdOperations Command { get; set; }
    public InputType ActionType { get; set; }

    void Action();
}
