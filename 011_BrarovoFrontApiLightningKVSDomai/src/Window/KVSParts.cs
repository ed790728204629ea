/*
 * Data holders for a window state derived from WindowBase: counters, flags, two order lists, a
 * KvsBase record and a Zoom that cycles the grid through a fixed list of column and row sizes.
 * Only Zoom has behaviour; the rest are plain fields and properties.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Window;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Window
{
    public class GridSize
    {
        public int Columns { get; set; }
        public int Rows { get; set; }
    }

    public class ImageButton
    {
        public ButtonStyle style;
        public string Image;
    }

    public class Button
    {
        public string Id = string.Empty;
        public string SpecificType = string.Empty; 
        public List<ImageButton> Images = new List<ImageButton>();
    }

    public class KVSParts: WindowBase
    {
        public Zoom Zoom { get; set; }

        public bool Cancelled = false;
        public bool ChangeStatus = false;
        public bool ChangeAverage { get; set; }

        public KvsBase KvsBase;
        public bool ShowingHistoryIsEmpty { get; set; }

        public bool HidingErrorWithTimer { get; set; }

        public bool ShowingOldOrdersError { get; set; }

        public int OrdersCountWait = 0;
        public int OrdersCount = 0;

        public bool? ComStatus = null;
        public bool ComError = false;

        public bool NeedShowWorkStatus = true;

        public int NotShownParkedCount = 0;

        public List<Entities.Order> Orders = new List<Entities.Order>();
        public List<Entities.Order> HistoryOrders = new List<Entities.Order>();

        public PluginStatus PluginStatus;

        public bool TouchScreenEnabled = false;

        public bool LoadingHistory = false;
    }

    public class Zoom
    {
        /// <summary>
        /// number indexes zooms and starts at 0, so a new Zoom shows 4 columns by 2 rows.
        /// </summary>
        private int number;

        public int Columns { get; set; }
        public int Rows { get; set; }

        private List<GridSize> zooms = new List<GridSize>
        {
            new GridSize {Columns = 4, Rows = 2},
            new GridSize {Columns = 2, Rows = 2},
            new GridSize {Columns = 3, Rows = 2}
        };

        public Zoom()
        {
            Columns = zooms[number].Columns;
            Rows = zooms[number].Rows;
        }

        /// <summary>
        /// Advances to the next grid size and wraps after the last. Only at index 0 does it first
        /// resync number from the current Columns and Rows, which have public setters; for example
        /// Columns 2 and Rows 2 set from outside give index 1, and Next then moves to 3 columns by
        /// 2 rows. Sizes not in the list leave number at 0 and lead to 2 by 2.
        /// </summary>
        public void Next()
        {
            if (number == 0)
            {
                GridSize zoom = zooms.FirstOrDefault(zoom1 => zoom1.Columns == Columns && zoom1.Rows == Rows);

                if (zoom != null)
                {
                    // This local shadows the field; the field is updated through this.number.
                    int number = zooms.IndexOf(zoom);

                    if (number != this.number)
                    {
                        this.number = number;
                    }
                }
            }

            number++;

            if (number >= zooms.Count)
            {
                number = 0;
            }

            Columns = zooms[number].Columns;
            Rows = zooms[number].Rows;
        }
    }

    public class KvsBase
    {
        public string MonitorName { get; set; } = string.Empty;
        public string MainTerminal;
        public string MainTerminalColor;

        public bool TouchScreenEnabled { get; set; }

        public string Status { get; set; }
        public string Average { get; set; }
    }
}
