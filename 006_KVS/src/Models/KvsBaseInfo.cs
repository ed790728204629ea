/*
 * Monitor-level data sent with each window; its defaults (empty strings, WorkStatusEnabled true)
 * are what DataReceiver sends when the server gives no base data.
 */
using KVS.Models.Interfaces;

namespace KVS.Models
{
    public class KvsBaseInfo : IKvsBaseInfo
    {
        public bool TouchScreenEnabled { get; set; }
        public string MonitorName { get; set; } = string.Empty;
        public string LineEnabled { get; set; } = string.Empty;
        public bool WorkStatusEnabled { get; set; } = true;
    }
}
