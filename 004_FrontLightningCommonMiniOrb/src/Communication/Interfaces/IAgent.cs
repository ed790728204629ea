/*
 * Contract for an agent with an Id that is started with a string argument and raises Event
 * carrying a WindowBase.
 */
using Brarovo.Front.Api.Lightning.Domain.Window;

namespace FrontLightning.CommonMiniOrb.Communication.Interfaces;

public interface IAgent
{
    string Id { get; }
        
    event AgentEventHandler Event;

    void Start(string argument);
    delegate void AgentEventHandler(WindowBase window);
}
