/*
 * An order type entry; it adds nothing to BaseInfo beyond its own type name.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class OrderType : BaseInfo
    {
    }
}
