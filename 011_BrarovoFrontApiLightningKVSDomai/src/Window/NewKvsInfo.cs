/*
 * Window data carrying only a KvsName, which starts as an empty string.
 */
using Brarovo.Front.Api.Lightning.Domain.Window;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Window
{
    public class NewKvsInfo: WindowBase
    {
        public string KvsName { get; set; } = string.Empty;
    }
}
