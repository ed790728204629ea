/*
 * Holds one settable value, the KVS name, exposed through the IWindowRestartInfo interface.
 */
using FrontLightning.Common.Models.Interfaces;
using KVS.Models.Interfaces;

namespace KVS.Models
{
    public class WindowRestartInfo : IWindowRestartInfo
    {
        /// <summary>
        /// Название КВСа
        /// </summary>
        public string KvsName { get; set; }
    }
}
