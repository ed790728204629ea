/*
 * Serializable pair of a name and a color, with no behavior.
 */
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class MainTerminalDto
    {
        public string Name { get; set; }
        public string Color { get; set; }
    }
}
