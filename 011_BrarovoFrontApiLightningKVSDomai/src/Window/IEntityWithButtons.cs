/*
 * The contract for objects that hold a buttons list along with column and row counts.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Window
{
    public interface IEntityWithButtons
    {
        int Columns { get; set; }

        int Rows { get; set; }

        List<Button> buttons { get; set; }
    }
}
