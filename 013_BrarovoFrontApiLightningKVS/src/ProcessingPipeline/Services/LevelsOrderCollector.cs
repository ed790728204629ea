using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
    /// <summary>
    /// Класс считывающий данные с уровней.
    /// </summary>
    public class LevelsOrderCollector : ILevelsOrderCollector
    {
        /// <summary>
        /// Уровни блюд.
        /// </summary>
        private readonly IProcessingQueueLevel[] levels;

        /// <summary>
        /// Создает класс считывающий данные с уровней.
        /// </summary>
        /// <param name="levels">Уровни блюд.</param>
        public LevelsOrderCollector(IProcessingQueueLevel[] levels)
        {
            this.levels = levels;
        }

        /// <summary>
        /// Получение данных с разделов очереди.
        /// </summary>
        /// <returns>Список заказов.</returns>
        public List<KvsOrderDto> GetOrders()
        {
            List<KvsOrderDto> retOrders = new List<KvsOrderDto>();
            if (this.levels != null)
            {
                // The copy is consumed as the recursion goes deeper, so the levels field itself is
                // never modified.
                Queue<IProcessingQueueLevel> levels = new Queue<IProcessingQueueLevel>(this.levels);
                if (levels.Count > 0)
                {
                    // An empty or null array returns an empty list without entering any level's
                    // SafeAction.
                    retOrders.AddRange(this.GetOrders(levels.Dequeue(), levels));
                }
            }
            return retOrders;
        }

        /// <summary>
        /// Получение данных с указанного раздела очереди.
        /// </summary>
        /// <param name="level">Раздел очереди.</param>
        /// <param name="queue">Очередь разделов очереди.</param>
        /// <returns>Список заказов.</returns>
        private List<KvsOrderDto> GetOrders(IProcessingQueueLevel level, Queue<IProcessingQueueLevel> queue)
        {
            List<KvsOrderDto> ret = new List<KvsOrderDto>();
            // Each level's SafeAction wraps the call for the next level, so by the innermost call
            // every level is held at once, in array order.
            level.SafeAction(() =>
            {
                // Orders are read only when the queue is empty, which is the deepest point where
                // all levels are held; this gives a snapshot across stages taken together.
                if (queue.Count > 0)
                {
                    ret.AddRange(this.GetOrders(queue.Dequeue(), queue));
                }
                else
                {
                    // The full field array is walked here, so orders come out in level order and
                    // not in reverse recursion order.
                    foreach (IProcessingQueueLevel l in this.levels)
                    {
                        ret.AddRange(l.GetOrders());
                    }
                }
            });
            return ret;
        }
    }
}
