/*
 * Numbering settings: three counts, each marked with IntMaxValueAttribute(4), and a list of
 * delivery prefixes.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using System.Collections.Generic;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class NumberCount
    {
        [IntMaxValueAttribute(4)]
        public int ExternalNumberCount { get; set; }
        [IntMaxValueAttribute(4)]
        public int InternalNumberCount { get; set; }
        [IntMaxValueAttribute(4)]
        public int ExternalNumberCountMOP { get; set; }
        /// <summary>
        /// The length limit of 2 is attached to the list property itself, and DeliveryPrefix starts
        /// as an empty list rather than null.
        /// </summary>
        [StringMaxLengthAttribute(2)]
        public List<DeliveryPrefix> DeliveryPrefix { get; set; } = new List<DeliveryPrefix>();
    }
}
