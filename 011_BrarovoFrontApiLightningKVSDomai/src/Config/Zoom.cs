/*
 * Holds row and column counts, plus lists of per-block row counts and order font sizes; the lists
 * start empty rather than null.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{

    public class Zoom
    {
        //количество строк
        public int Rows { get; set; }

        //количество столбцов
        public int Columns { get; set; }
        public List<ZoomRowsInBlockCount> RowsInBlockCount { get; set; } = new List<ZoomRowsInBlockCount>();
        public List<FontSizeForOrder> FontSizeForOrder { get; set; } = new List<FontSizeForOrder>();
    }
    /// <summary>
    /// Adds no members to BaseInfo; the separate type keeps these list entries apart from
    /// FontSizeForOrder.
    /// </summary>
    public class ZoomRowsInBlockCount : BaseInfo
    {

    }
    public class FontSizeForOrder : BaseInfo
    {

    }
}
