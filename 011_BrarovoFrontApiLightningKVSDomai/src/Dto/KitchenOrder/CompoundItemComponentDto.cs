/*
 * Describes one part of a compound kitchen item: its product and that part's own modifiers.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    public class CompoundItemComponentDto
    {
        public ProductDto Product { get; set; }

        public List<ModifierDto> Modifiers { get; set; }
    }
}
