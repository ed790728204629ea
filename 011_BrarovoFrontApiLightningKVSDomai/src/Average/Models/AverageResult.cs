/*
 * Holds average results in three levels: base sums and averages, then terminal and order counts,
 * then item totals, each level inheriting the one before it.
 */
using System;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models
{
    /// <summary>
    /// The averages are whole integers while the time sums are doubles, so an average carries no
    /// fractional part.
    /// </summary>
    public class BaseAverageResult
    {
        public int ResultAverageByHour { get; set; }
        public int ResultAverageByBusinessDay { get; set; }
        public double TimeSum { get; set; }
        public double TimeSumByBusinessDay { get; set; }
    }

    public class AverageResult : BaseAverageResult
    {
        public DateTime CurrentPeriodTime { get; set; }
        public string Terminal { get; set; }
        public int OrdersCount { get; set; }
        public int OrdersCountByBusinessDay { get; set; }
    }

    public class AverageItemsResult : AverageResult
    {
        public int TotalItems { get; set; }
        public int TotalItemsByBusinessDay { get; set; }
    }
}
