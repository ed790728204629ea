/*
 * Contract for an agent with an Id that Start launches with an argument and that reports windows
 * through Event.
 */
using Brarovo.Front.Api.Lightning.Domain.Window;

namespace FrontLightning.Common.Communication.Interfaces;

public interface IAgent
{
    public delegate void AgentEventHandler(WindowBase window);

    string Id { get; }

    event AgentEventHandler Event;

    void Start(string argument);
}
