/*
 * Exposes LetsGo with a string argument, matching IAgentModel.LetsGo.
 */
namespace FrontLightning.CommonMiniOrb.ViewModels.Interfaces;

public interface IInitAgentViewModel
{
    void LetsGo(string argument);
}
