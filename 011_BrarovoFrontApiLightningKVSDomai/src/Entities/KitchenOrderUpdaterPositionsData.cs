namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Record counts for the two queues handled by the position updater.
    /// </summary>
    public class KitchenOrderUpdaterPositionsData
    {
        /// <summary>
        /// Количество записей в Виртуальной очереди
        /// </summary>
        public int NotDeletedCount { get; set; }

        /// <summary>
        /// Количество записей в очереди бампа (история отправки).
        /// </summary>
        public int DeletedCount { get; set; }
    }
}
