/*
 * Buffers incoming kitchen orders in a concurrent queue and drains them on one long-running
 * background task, which passes each order and the level array to the router and calls the
 * transporter after each batch. Add and level update events both signal a shared auto-reset event
 * to wake the worker. Dispose cancels the token, signals the event once more so the wait returns,
 * waits for the task, and then releases the event, the token source and the levels.
 */
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;
using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline
{
    public class ProcessingQueue : IProcessingQueue
    {
        private bool isDisposed;
        private readonly ILog logger;
        private readonly CancellationToken cancellationToken;
        private readonly Task processingTask;
        private readonly ITransporter transporter;
        private readonly IRouter router;
        private readonly IProcessingQueueLevel[] levels;

        private bool isActive = true;
        /// <summary>
        /// Starts signaled so the worker's first pass runs without waiting for an Add. Several Set
        /// calls before one wait collapse into a single wake-up, and that pass drains the whole
        /// queue.
        /// </summary>
        private readonly AutoResetEvent processingAutoResetEvent = new AutoResetEvent(initialState: true);
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

        private ConcurrentQueue<KvsOrderDto> queue = new ConcurrentQueue<KvsOrderDto>();
        private readonly Guid processId = Guid.NewGuid();

        public ProcessingQueue(ITransporter transporter, IRouter router, ILog logger, IProcessingQueueLevel[] levels)
        {
            this.logger = logger;
            this.router = router;
            this.transporter = transporter;
            this.levels = levels;

            foreach (var item in levels)
            {
                // Level updates wake the worker, so a pass runs and transports even when no order
                // was added.
                item.OrderUpdatedEventHandler += Level_OrderUpdatedEventHandler;
            }

            cancellationToken = cancellationSource.Token;
            // If the token is cancelled before the task starts, Processing never runs.
            processingTask = Task.Factory.StartNew(Processing, cancellationToken);
        }

        ~ProcessingQueue()
        {
            Dispose(false);
        }

        public void Add(KvsOrderDto message)
        {
            Stopwatch stopwatch = null;
            if (logger.IsTraceEnabled)
            {
                stopwatch = Stopwatch.StartNew();
            }
            logger.Trace($"[{nameof(Add)}.{processId}] start add value for order {message.Id} ");
            queue.Enqueue(message);
            processingAutoResetEvent.Set();
            stopwatch?.Stop();
            logger.Trace($"[{nameof(Add)}.{processId}] add value for order {message.Id} took {stopwatch?.ElapsedMilliseconds}");
        }

        private void Processing()
        {
            try
            {
                bool transportingRequired;
                int stepCount;
                while (!cancellationToken.IsCancellationRequested)
                {
                    logger.Info($"[{nameof(Processing)}.{processId}] start processing");
                    // Blocks until Add, a level update or Dispose sets the event.
                    processingAutoResetEvent.WaitOne();
                    // After Dispose clears isActive, the wake-up it sends skips all work, and the
                    // loop condition then sees the cancellation.
                    if (isActive)
                    {
                        // Set even when the queue is empty, so every wake-up, including one from a
                        // level update alone, reaches the transporter at least once.
                        transportingRequired = true;
                        stepCount = 0;
                        while (queue.Count > 0)
                        {
                            transportingRequired = true;
                            Routing();
                            stepCount++;
                            // Transports after every 101 orders. For example, 250 queued orders
                            // transport after the 101st and the 202nd, and the last 48 go out
                            // after the loop. Exactly 101 orders transport once, because the flag
                            // is then false.
                            if (stepCount > 100)
                            {
                                stepCount = 0;
                                transportingRequired = false;
                                Transporting();
                            }
                        }
                        if (transportingRequired)
                        {
                            Transporting();
                        }
                    }
                    logger.Info($"[{nameof(Processing)}.{processId}] end processing");
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes ends the worker for good. Only the message and the
                // stack trace are logged.
                logger?.Error(e.Message + " " + e.StackTrace);
            }
        }

        public void Dispose()
        {
            Dispose(isDisposing: true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            // Cleared on every call, including repeated calls and the call from the finalizer.
            this.isActive = false;
            if (!this.isDisposed)
            {
                // The finalizer passes false, so it never waits on the task or disposes the
                // levels.
                if (isDisposing)
                {
                    try
                    {
                        this.cancellationSource?.Cancel();
                        this.processingAutoResetEvent?.Set();
                        // Wait rethrows task failures as an AggregateException. The catch logs it,
                        // and the finally still releases everything.
                        this.processingTask?.Wait();
                    }
                    catch (Exception e)
                    {
                        logger?.Error(e.Message + " " + e.StackTrace);
                    }
                    finally
                    {
                        foreach (var item in levels)
                        {
                            item.OrderUpdatedEventHandler -= Level_OrderUpdatedEventHandler;
                        }
                        this.processingAutoResetEvent?.Dispose();
                        this.cancellationSource?.Dispose();
                        foreach (var item in levels)
                        {
                            item?.Dispose();
                        }
                    }
                }
                this.isDisposed = true;
            }
        }

        private void Transporting()
        {
            try
            {
                transporter.Transporting(levels);
            }
            catch (Exception e)
            {
                logger?.Error(e.Message + " " + e.StackTrace);
            }
        }

        private void Routing()
        {
            try
            {
                // Null entries are dequeued and dropped without routing.
                if (queue.TryDequeue(out KvsOrderDto result) && result != null)
                {
                    router.Routing(levels, result);
                }
            }
            catch (Exception e)
            {
                logger?.Error(e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Runs on whichever thread raises the level event.
        /// </summary>
        private void Level_OrderUpdatedEventHandler()
        {
            processingAutoResetEvent.Set();
        }
    }
}
