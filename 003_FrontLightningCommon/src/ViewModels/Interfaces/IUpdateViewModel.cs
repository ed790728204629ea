/*
 * Contract for a view model that refreshes itself from window info.
 */
using FrontLightning.Common.Models.Interfaces;

namespace FrontLightning.Common.ViewModels.Interfaces;

public interface IUpdateViewModel
{
    void Update(IWindowInfoBase window);
}
