using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// Item в заказе
    /// </summary>
    public class Item
    {
		/// <summary>
		/// Item identity on the order, kept separate from the productId of the catalog product.
		/// </summary>
		public Guid id { get; set; }
		public string name { get; set; }
		public Guid productId { get; set; }
    }
}
