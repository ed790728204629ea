/*
 * Decouples the caller from a local pipe client by putting text messages on two queues, so that
 * neither side blocks the other. Send places outgoing text on one queue, and the pipe's message
 * event places incoming text on the other. Start launches one background task per queue: one
 * writes outgoing messages to the pipe, the other passes incoming ones to the read handler.
 * Nothing is delivered until Start has run. Dispose closes the queues, cancels and waits for both
 * tasks, and only then stops the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Brarovo.MessageChannel.Client.Contracts;
using Brarovo.MessageChannel.Client.EventArguments;
using Brarovo.Communication.Core.Pipes;
using Brarovo.Communication.Interfaces;

namespace Brarovo.Communication.Core
{
    public class QueueClient : IQueueClient
    {
        private bool _disposed;

        /// <summary>
        /// A single token source cancels both worker loops and any blocked Add or Take, so one
        /// Cancel call in Dispose stops everything.
        /// </summary>
        private readonly CancellationTokenSource cancelSource;

        private readonly IClient pipe;

        private readonly ILogger logger;

        private readonly ReadHandler handler;

        /// <summary>
        /// Both queues are unbounded, so Add never waits for room; it fails only after
        /// CompleteAdding or cancellation.
        /// </summary>
        private readonly BlockingCollection<string> sendingBlockCollection;

        private readonly BlockingCollection<string> receptedBlockCollection;

        private Task sendingTask, receivingTask;

        public QueueClient(ReadHandler handler, EventHandler connectedHandler, EventHandler disconnectedHandler, EventHandler<ServerConnectionFailedEventArgs> connectionErrorHandler, EventHandler<Exception> sendMessageErrorHandler, IPipeClient pipeClient, ILogger logger)
        {
            this.handler = handler;
            this.logger = logger;

            cancelSource = new CancellationTokenSource();

            pipe = new Client(pipeClient, logger);

            sendingBlockCollection = new BlockingCollection<string>();
            receptedBlockCollection = new BlockingCollection<string>();

            // Only incoming messages pass through a queue; the caller's connection, disconnection
            // and error handlers are attached straight to the pipe and run on whatever thread the
            // pipe raises them on.
            pipe.MessageHandler += Pipe_MessageHandler;
            pipe.ConnectedHandler += connectedHandler;
            pipe.DisconnectedHandler += disconnectedHandler;
            pipe.SendMessageErrorHandler += sendMessageErrorHandler;
            pipe.ConnectionErrorHandler += connectionErrorHandler;
        }

        private void Pipe_MessageHandler(string message)
        {
            try
            {
                // This runs on the pipe's thread and only enqueues, so a slow read handler never
                // holds up reading. Once Dispose has called CompleteAdding, Add throws, and the
                // message is logged and dropped.
                receptedBlockCollection.Add(message, cancelSource.Token);
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
            }
        }

        ~QueueClient()
        {
            // With disposing false only the flag is set; the queues, token source and pipe are
            // left untouched.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            logger?.Info("Start Pipe client");

            // The workers start before the pipe, so a consumer is already waiting when the first
            // message arrives.
            sendingTask = Task.Run(Sending, cancelSource.Token);
            receivingTask = Task.Run(Receiving, cancelSource.Token);

            pipe?.Start();
        }

        public void Send(string message)
        {
            logger?.Info($"send message \"{message}\"");

            try
            {
                // This returns as soon as the text is queued; the pipe write, and any error it
                // raises, happen later on the sending task.
                sendingBlockCollection.Add(message, cancelSource.Token);
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
            }
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    // Adding is closed first, so Send calls and pipe messages that arrive during
                    // shutdown fail and are logged rather than queued after the workers stop.
                    receptedBlockCollection?.CompleteAdding();
                    sendingBlockCollection?.CompleteAdding();

                    // Cancelling wakes both workers from a blocking Take, and each then leaves its
                    // loop through OperationCanceledException.
                    cancelSource?.Cancel();

                    // Both tasks are awaited before the finally block disposes the queues and
                    // token source, so neither worker touches a disposed object.
                    sendingTask?.Wait();
                    receivingTask?.Wait();
                }
                catch (Exception ex)
                {
                    logger?.Error(ex);
                }
                finally
                {
                    receptedBlockCollection?.Dispose();
                    sendingBlockCollection?.Dispose();
                    cancelSource?.Dispose();
                    pipe?.Stop();
                }
            }

            _disposed = true;
        }


        /// <summary>
        /// Delivers incoming messages one at a time in arrival order; if the handler throws, the
        /// exception is logged and the next message is taken. Messages still queued when
        /// cancellation is requested are never delivered.
        /// </summary>
        private void Receiving()
        {
            while (!cancelSource.IsCancellationRequested)
            {
                try
                {
                    var message = receptedBlockCollection.Take(cancelSource.Token);
                    handler.Invoke(message);
                }catch (OperationCanceledException ex)
                {
                    logger?.Info($"Get cancel thread break operations {ex}");
                    break;
                }
                catch (Exception ex)
                {
                    logger?.Error(ex);
                }
            }
            logger?.Info("End receiving task");
        }

        /// <summary>
        /// Writes queued messages to the pipe in the order Send was called; a failed write is
        /// logged and the loop goes on.
        /// </summary>
        private void Sending()
        {
            while (!cancelSource.IsCancellationRequested)
            {
                try
                {
                    var message = sendingBlockCollection.Take(cancelSource.Token);
                    pipe?.Send(message);
                }
                catch (OperationCanceledException ex)
                {
                    logger?.Info($"Get cancel thread break operations {ex}");
                    break;
                }
                catch (Exception ex)
                {
                    logger?.Error(ex);
                }
            }
            logger?.Info("End sending task");
        }
    }
}
