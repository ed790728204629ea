/*
 * View model refreshed by passing it IWindowInfoBase data, the type that IAgentModel's Event
 * carries.
 */
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;

namespace FrontLightning.CommonMiniOrb.ViewModels.Interfaces;

public interface IUpdateViewModel: IViewModel
{
    public void Update(IWindowInfoBase window);
}
