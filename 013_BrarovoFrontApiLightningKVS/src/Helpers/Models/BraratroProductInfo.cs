/*
 * Mutable data holder that pairs a Guid with a product group and that group's modifiers.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.LightningKVS.Helpers.Models {
    public class BraratroProductInfo {
        public Guid Id { get; set; }
        public IProductGroup ProductGroup { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public IReadOnlyList<IGroupModifier> GroupModifiers { get; set; } = new List<IGroupModifier>();

        public BraratroProductInfo() {
            
        }
    }
}
