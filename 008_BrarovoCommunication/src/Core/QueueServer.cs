/*
 * Queues messages between a local pipe server and the caller, tagging each message with the id of
 * the client it came from or is going to. Incoming pipe messages and Send calls are wrapped with
 * that id and placed on two queues. Start then launches one background task that writes outgoing
 * entries to the pipe and another that hands incoming entries to the read handler. Connection and
 * send-error events go straight from the pipe to the caller. Dispose closes the queues, cancels
 * and waits for both tasks, then stops the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Brarovo.MessageChannel.Server.Contracts;
using Brarovo.Communication.Core.Pipes;
using Brarovo.Communication.Interfaces;

namespace Brarovo.Communication.Core
{
    public class QueueServer : IQueueServer
    {
        private bool _disposed;

        /// <summary>
        /// The token is read once in the constructor, and every Add, Take and loop check uses this
        /// copy.
        /// </summary>
        private readonly CancellationToken cancelToken;

        private readonly CancellationTokenSource cancelSource;

        private readonly IServer pipe;

        private readonly ILogger logger;

        private ReadClientMessageHandler handler;

        /// <summary>
        /// Each entry pairs a client id with its text, so a single worker can serve every connected
        /// client.
        /// </summary>
        private BlockingCollection<QueueMessage> sendingBlockCollection;

        private BlockingCollection<QueueMessage> receptedBlockCollection;

        private Task sendingTask, receivingTask;

        public QueueServer(ReadClientMessageHandler handler, EventHandler<string> connectedHandler, EventHandler<string> disconnectedHandler, SendMessageErrorHandler sendMessageErrorHandler, IPipeServer pipeServer, ILogger logger = null)
        {
            this.handler = handler;
            this.logger = logger;

            cancelSource = new CancellationTokenSource();
            cancelToken = cancelSource.Token;

            pipe = new Server(pipeServer, logger);

            sendingBlockCollection = new BlockingCollection<QueueMessage>();
            receptedBlockCollection = new BlockingCollection<QueueMessage>();

            // Only messages pass through the queues; the caller's connection, disconnection and
            // send-error handlers are attached directly to the pipe.
            pipe.MessageHandler += Pipe_MessageHandler;
            pipe.ConnectedHandler += connectedHandler;
            pipe.DisconnectedHandler += disconnectedHandler;
            pipe.SendMessageErrorHandler += sendMessageErrorHandler;
        }

        private void Pipe_MessageHandler(string clientid, string message)
        {
            try
            {
                var qm = new QueueMessage
                {
                    ClientId = clientid,
                    Message = message
                };
                
                // This runs on the pipe's thread and only enqueues. After CompleteAdding in
                // Dispose, Add throws, and the message is logged and dropped.
                receptedBlockCollection.Add(qm, cancelToken);
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
            }
        }

        ~QueueServer()
        {
            // With disposing false only the flag is set; nothing else is released.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            logger?.Info("Start Pipe server");

            // The workers start before the pipe so that incoming messages already have a consumer.
            sendingTask = Task.Run(Sending, cancelToken);
            receivingTask = Task.Run(Receiving, cancelToken);

            pipe?.Start();
        }

        public void Send(string clientId, string message)
        {
            logger?.Info($"send to \"{clientId}\" message \"{message}\"");

            try
            {
                var qm = new QueueMessage
                {
                    ClientId = clientId,
                    Message = message
                };
                // The message is only queued here; the pipe write and any failure it causes happen
                // later on the sending task.
                sendingBlockCollection.Add(qm, cancelToken);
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
                    // Closing adding before cancelling makes late Send calls and pipe messages
                    // fail and be logged rather than sit in a queue nobody drains.
                    receptedBlockCollection?.CompleteAdding();
                    sendingBlockCollection?.CompleteAdding();

                    cancelSource?.Cancel();

                    // Waiting here keeps the finally block from disposing the queues and token
                    // source while a worker may still be inside Take.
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
        /// Passes each entry to the handler with its client id, in arrival order. There is no
        /// separate catch for cancellation: the OperationCanceledException raised by Take on
        /// shutdown is logged as an error, and the loop condition then ends the task. Entries still
        /// queued at that point are not handled.
        /// </summary>
        private void Receiving()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    var data = receptedBlockCollection.Take(cancelToken);
                    handler.Invoke(data.ClientId, data.Message);
                }
                catch (Exception ex)
                {
                    logger?.Error($"{ex.Message} {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Writes each entry to the pipe for its client, in queue order. A failed write is logged
        /// and the loop continues, and cancellation ends the loop the same way as in Receiving.
        /// </summary>
        private void Sending()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    var data = sendingBlockCollection.Take(cancelToken);

                    pipe?.Send(data.ClientId, data.Message);
                }
                catch (Exception ex)
                {
                    logger?.Error($"{ex.Message} {ex.StackTrace}");
                }
            }
        }
    }
}
