/*
 * Agent model contract: it receives WindowBase data, sends actions, is started and stopped, and
 * raises IWindowInfoBase events.
 */
using Brarovo.Front.Api.Lightning.Domain.Window;

namespace FrontLightning.CommonMiniOrb.Models.Interfaces;

public interface IAgentModel
{
    string Id { set; }
    event AgentModelEventHandler Event;
    void DataReceiver(WindowBase window);
    void SendAction(object action);
    void LetsGo(string argument);
    void Stop();

    delegate void AgentModelEventHandler(IWindowInfoBase window);
}
