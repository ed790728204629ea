/*
 * Entry for the DepartmentName settings list, with no members beyond BaseInfo.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class Department : BaseInfo
    {
    }
}
