namespace FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;

/// <summary>
/// Marks the board's view models.
/// </summary>
public interface IViewModel
{
}
