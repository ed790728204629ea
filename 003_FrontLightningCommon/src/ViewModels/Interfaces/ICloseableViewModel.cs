/*
 * Contract for a view model told through OnClosed that its window closed.
 */
namespace FrontLightning.Common.ViewModels.Interfaces;

public interface ICloseableViewModel
{
    void OnClosed();
}
