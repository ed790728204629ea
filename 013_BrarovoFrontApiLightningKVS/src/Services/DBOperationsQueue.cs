/*
 * Runs queued actions one at a time, in the order they were added, on a single background task
 * started by the constructor. Callers on any thread add work through EnqueueOperationTask. An
 * exception from one action is logged and the worker moves on to the next. Dispose stops new work,
 * lets the remaining queued actions finish and waits for the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services;

public class DBOperationsQueue : IDisposable
{
    private readonly BlockingCollection<Action> taskQueue = new BlockingCollection<Action>();

    private readonly Task workerTask;
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    private readonly ILog logger;

    public DBOperationsQueue(ILog logger)
    {
        this.logger = logger;
        workerTask = Task.Run(ProcessQueue);
    }

    public void EnqueueOperationTask(Action cleanupTask)
    {
        // After Dispose has cancelled, new work is refused with an exception instead of being
        // queued.
        if (cts.IsCancellationRequested)
        {
            throw new InvalidOperationException("CleanupQueue is shutting down.");
        }
        taskQueue.Add(cleanupTask);
    }

    private void ProcessQueue()
    {
        try
        {
            // Blocks while the queue is empty and ends only after CompleteAdding once the
            // remaining items are drained.
            foreach (var task in taskQueue.GetConsumingEnumerable())
            {
                try
                {
                    task();
                }
                catch (Exception ex)
                {
                    logger.Error($"[{nameof(ProcessQueue)}] Error in {nameof(ProcessQueue)}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.Error($"[{nameof(ProcessQueue)}] Error in {nameof(ProcessQueue)}: {ex.Message}");
        }
    }
    public void Dispose()
    {
        cts.Cancel();
        // Lets the worker finish the queued items and leave its loop, so the Wait below returns
        // once they are done.
        taskQueue.CompleteAdding();
        workerTask.Wait();
        cts.Dispose();
    }
}
