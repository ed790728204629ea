/*
 * Sends one order to one of three queue levels: prepared gets it if it already contains the order,
 * otherwise cook if it does, otherwise archive.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
    /// <summary>
    /// Маршрутизатор блюд по разделам очереди.
    /// </summary>
    public class Router : IRouter
    {
        /// <summary>
        /// Маршрутизация данных.
        /// </summary>
        /// <param name="levels">Уровни блюд.</param>
        /// <param name="data">Заказ.</param>
        public void Routing(IProcessingQueueLevel[] levels, KvsOrderDto data)
        {
            // Levels must hold at least three entries, in the order prepared, cook, archive; a
            // shorter array throws IndexOutOfRangeException.
            var prepared = levels[0];
            var cook = levels[1];
            var archive = levels[2];
            KvsOrderDto order = data;
            if (prepared.OrderContains(order))
            {
                // Returning after each Add places the order in only one level.
                prepared.Add(order);
                return;
            }
            if (cook.OrderContains(order))
            {
                cook.Add(order);
                return;
            }
            archive.Add(order);
        }
    }
}
