/*
 * Implemented by view models that need a callback once closed.
 */
namespace FrontLightning.CommonMiniOrb.ViewModels.Interfaces;

public interface ICloseableViewModel
{
    void OnClosed();
}
