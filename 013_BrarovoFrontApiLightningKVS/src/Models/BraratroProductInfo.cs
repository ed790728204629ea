/*
 * Mutable holder that pairs a product id with its product group and group modifiers; the modifier
 * list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.LightningKVS.Models
{
    public class BraratroProductInfo
    {
        public Guid Id { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public IReadOnlyList<IGroupModifier> GroupModifiers { get; set; } = new List<IGroupModifier>();
    }
}
