/*
 * Factories, each with a parameterless Create, for order and modificator view models.
 */
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;

namespace KVS.ViewModels.Interfaces.Kvs.Factories
{
    public interface IOrderFactory
    {
        IOrderViewModel Create();
    }

    public interface IModificatorFactory
    {
        IModificatorViewModel Create();
    }
}
