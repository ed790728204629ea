namespace FrontLightning.Common.Models.Interfaces;

/// <summary>
/// Marks what an agent model hands its view models: a screen's content or a restart notice.
/// </summary>
public interface IWindowInfoBase
{
}

/// <summary>
/// Marks what a view model hands the agent model: a user action.
/// </summary>
public interface IInputInfoBase
{
}
