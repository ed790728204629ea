/*
 * Hands out a new ModificatorViewModel on each Create call, so no modificator cell is shared.
 */
using KVS.ViewModels.Interfaces.Kvs.Factories;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using KVS.ViewModels.Kvs.Simple.Order;

namespace KVS.ViewModels.Kvs.Factories;

public class ModificatorFactory : IModificatorFactory
{
    public IModificatorViewModel Create()
    {
        return new ModificatorViewModel();
    }
}
