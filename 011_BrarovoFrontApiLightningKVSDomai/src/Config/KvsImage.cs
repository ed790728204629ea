/*
 * The KvsImage entry for the Images settings list; all its members come from BaseInfo.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class KvsImage : BaseInfo
    {
    }
}
