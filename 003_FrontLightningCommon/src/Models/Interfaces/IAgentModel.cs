
/*
 * Contract for a model that is started by LetsGo, takes input actions through SendAction and
 * raises window info through Event.
 */
namespace FrontLightning.Common.Models.Interfaces;

public interface IAgentModel
{
    public delegate void AgentModelEventHandler(IWindowInfoBase window);
    
    event AgentModelEventHandler Event;

    void SendAction(IInputInfoBase action);

    void LetsGo(string argument);
}
