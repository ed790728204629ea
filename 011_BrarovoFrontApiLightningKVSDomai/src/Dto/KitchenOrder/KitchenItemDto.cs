using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    /// <summary>
    /// XmlInclude lets XML serialization handle both derived item types through this base type.
    /// </summary>
    [XmlInclude(typeof(KitchenItemProductDto))]
    [XmlInclude(typeof(KitchenCompoundItemDto))]
    public class KitchenItemDto 
    {
        /// <summary>
        /// Удалено
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Дата печати
        /// </summary>
        public DateTime PrintTime { get; set; }

        /// <summary>
        /// NeedShow is left out of JSON, so after deserialization it is always false.
        /// </summary>
        [JsonIgnore] 
        public bool NeedShow { get; set; }

        /// <summary>
        /// Цех приготовления (используется для балансировки заказа)
        /// </summary>
        public string CookingPlace { get; set; }
    }
}
