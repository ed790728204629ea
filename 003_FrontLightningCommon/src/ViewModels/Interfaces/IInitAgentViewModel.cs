/*
 * Contract for a view model started with an argument through LetsGo.
 */
using FrontLightning.Common.Models.Interfaces;

namespace FrontLightning.Common.ViewModels.Interfaces;

public interface IInitAgentViewModel
{
   void LetsGo(string argument);
}
