/*
 * Holds one shared logger, updater, counter and optional sender, and builds ProcessingQueueLevel
 * objects that all use these same objects. CreateLevelWithSender hands over the sender given at
 * construction, which is null when none was passed. CreateLevelWithoutSender uses the level
 * constructor that takes no sender.
 */
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Creators
{
    public class ProcessingQueueLevelCreator : IProcessingQueueLevelCreator
    {
        private ISender sender;
        private IUpdater updater;
        private ILog logger;
        private ICounter counter;

        public ProcessingQueueLevelCreator(ILog logger, IUpdater updater, ICounter counter,ISender sender = null)
        {
            this.logger = logger;
            this.updater = updater;
            this.counter = counter;
            this.sender = sender;
        }

        public IProcessingQueueLevel CreateLevelWithSender()
        {
            return new ProcessingQueueLevel(logger, updater, counter, sender);
        }

        public IProcessingQueueLevel CreateLevelWithoutSender()
        {
            return new ProcessingQueueLevel(logger, updater, counter);
        }
    }
}
