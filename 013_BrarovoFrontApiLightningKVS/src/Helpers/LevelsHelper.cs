/*
 * Collects the kitchen orders of every processing queue level, running the collection nested
 * inside each level's SafeAction call in array order. The public GetOrders copies the levels into
 * a queue and starts the recursion. The private overload peels one level per call until the queue
 * is empty. The innermost call then gathers orders from all levels. A null or empty array yields
 * an empty list.
 */
#define DEBUG
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using NLog;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Entities;
using Brarovo.Front.Api.LightningKVS.Interfaces;
using Brarovo.Front.Api.LightningKVS.Plugin;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.LoadingStatus.Common;
using ILogger = NLog.ILogger;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    public class LevelsHelper : ILevelsHelper
    {
        #region Поля

        private IProcessingQueueLevel[] levels;

        #endregion

        #region Конструкторы

        public LevelsHelper(
            IProcessingQueueLevel[] levels)
        {
            this.levels = levels;
        }

        #endregion

        #region Методы

        public List<KvsOrderDto> GetOrders()
        {
            List<KvsOrderDto> ret = new List<KvsOrderDto>();

            if (levels != null)
            {
                // The queue is built fresh on each call, so every read walks the whole array
                // again; the field itself is never changed after construction.
                Queue<IProcessingQueueLevel> queue = new Queue<IProcessingQueueLevel>(levels);

                if(queue.Count > 0)
                {
                    ret.AddRange(GetOrders(queue.Dequeue(), queue));
                }
            }
            
            return ret;
        }

        private List<KvsOrderDto> GetOrders(IProcessingQueueLevel level, Queue<IProcessingQueueLevel> queue)
        {
            List<KvsOrderDto> ret = new List<KvsOrderDto>();
            // For levels A, B, C: A's SafeAction wraps B's, which wraps C's, and only inside C's
            // does the loop read orders from A, B and C.
            level.SafeAction(() => {
                if(queue.Count > 0)
                    ret.AddRange(GetOrders(queue.Dequeue(), queue));
                else
                    foreach (IProcessingQueueLevel l in levels)
                        ret.AddRange(l.GetOrders());
            });

            return ret;
        }

        #endregion
    }
}
