/*
 * A KitchenItemDto made of a primary and a secondary component plus modifiers shared by both;
 * KitchenItemDto's XmlInclude lets XML serialization write it through the base type.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class KitchenCompoundItemDto : KitchenItemDto
    {
        public CompoundItemComponentDto PrimaryComponent { get; set; }

        public CompoundItemComponentDto SecondaryComponent { get; set; }

        public List<ModifierDto> CommonModifiers { get; set; }
    }
}
