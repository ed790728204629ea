/*
 * Entry for the ExcludeCalculationAverage list; it adds no members to BaseInfo.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class ExcludeCalculationAverage : BaseInfo
    {
    }
}
