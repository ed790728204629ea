/*
 * Builds order cell view models for the order grid, so that callers need only IOrderFactory and
 * not the dependencies of OrderViewModel. The agent, timer service, modificator factory and logger
 * are captured once in the constructor and passed unchanged to every OrderViewModel it creates.
 * Each created order therefore shares these same service instances with the other orders, while
 * its own state stays separate.
 */
using FrontLightning.Common.Models;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services.Interfaces;
using KVS.ViewModels.Interfaces.Kvs.Factories;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using KVS.ViewModels.Kvs.Simple.Order;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace KVS.ViewModels.Kvs.Factories;

public class OrderFactory : IOrderFactory
{
    public OrderFactory(
        IAgentModel agent,
        ITimerService timerService,
        IModificatorFactory modificatorFactory,
        ILog logger)
    {
        this.logger = logger;
        this.agent = agent;
        this.modificatorFactory = modificatorFactory;
        this.timerService = timerService;
    }

    private readonly IAgentModel agent;
    private readonly IModificatorFactory modificatorFactory;
    private readonly ITimerService timerService;
    private ILog logger;

    public IOrderViewModel Create()
    {
        // Each call gives a new cell; OrdersViewModel calls this in a loop when it grows its cell
        // array.
        return new OrderViewModel(agent, timerService, modificatorFactory, logger);
    }
}
