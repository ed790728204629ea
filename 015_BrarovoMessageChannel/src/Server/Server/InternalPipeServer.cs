/*
 * Serves one client over one named-pipe instance. StartAsync waits for a connection, raises the
 * connected event, then runs a detached read loop that rebuilds length-prefixed messages through
 * BufferWrapper and raises one received event per message. Writes use the same framing: a 4-byte
 * length, then the UTF-8 bytes. The instance's Id is the client id in every event it raises, and
 * the caller uses it to route replies. A zero-byte read or a failed read ends the loop with a
 * disconnected event and Stop, unless isStopping shows that Stop has already begun.
 */
namespace Brarovo.MessageChannel.Server.Server {

    using Contracts;
    using EventArguments;
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Models;

    // ReSharper disable InconsistentlySynchronizedField
    internal class InternalPipeServer : IPipeServer {

        /// <summary>
        /// A fresh GUID per instance; PipeServer keys its dictionary by it, so the same value
        /// selects this instance when a reply is sent to the client.
        /// </summary>
        public readonly string Id; // serverId or clientId
        private readonly NamedPipeServerStream pipeServer;
        private readonly object lockingObject = new object(); // guards access to isStopping by multiple threads
        private bool isStopping;
        private CancellationTokenSource readCts; // the token is given when we start reading

        private readonly NLog.ILogger logger;

        /// <summary>
        /// maxNumberOfServerInstances caps how many server instances of this pipe name may exist at
        /// once, and it is also passed to the factory; the pipe is created here but does not listen
        /// until StartAsync.
        /// </summary>
        public InternalPipeServer(string pipeName, int maxNumberOfServerInstances,
            Func<string, int, NamedPipeServerStream> namedPipeFabric = null,
            NLog.ILogger logger = null) {
            this.logger = logger;

            logger?.Trace($"InternalPipeServer.ctor: pipeName={pipeName}, maxNumberOfServerInstances={maxNumberOfServerInstances}");

            // The factory, when given, replaces the default pipe; the default uses byte mode, and
            // messages are framed by BufferWrapper.
            pipeServer = namedPipeFabric != null
                ? namedPipeFabric.Invoke(pipeName, maxNumberOfServerInstances)
                : new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxNumberOfServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            Id = Guid.NewGuid().ToString();
        }

        #region IPipeServer interface implementation

        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        public Task<TaskResult> SendMessage(string message) {
            logger?.Trace($"InternalPipeServer.SendMessage: message.Length={message?.Length}");

            return SendMessageAsync(message);
        }

        /// <summary>
        /// Frames the text and writes it in one call, then flushes. For example "hi" becomes 6
        /// bytes: a 4-byte length of 2, then two UTF-8 bytes. Success is the only result returned;
        /// a pipe with no client throws IOException, and write failures propagate from the awaited
        /// calls.
        /// </summary>
        public async Task<TaskResult> SendMessageAsync(string message, CancellationToken ct = default) {
            logger?.Trace($"InternalPipeServer.SendMessageAsync: message.Length={message?.Length}");

            if (pipeServer.IsConnected) {
                var messageBytes = BufferWrapper.Frame(message);
                await pipeServer.WriteAsync(messageBytes, 0, messageBytes.Length, ct).ConfigureAwait(false);
                await pipeServer.FlushAsync(ct).ConfigureAwait(false);

                logger?.Trace("InternalPipeServer.SendMessageAsync: IsSuccess=true");

                return new TaskResult { IsSuccess = true };
            }

            logger?.Trace("InternalPipeServer.SendMessageAsync: pipe is not connected");
            throw new IOException("pipe is not connected");
        }

        /// <summary>
        /// The id is only logged: this instance has one pipe and so one client, and the caller has
        /// already used the id to pick it.
        /// </summary>
        public Task<TaskResult> SendMessage(string id, string message) {
            logger?.Trace($"InternalPipeServer.SendMessage (with id): id={id}, message.Length={message?.Length}");

            return SendMessage(message);
        }

        public event EventHandler<ClientMessageReceivedEventArgs> MessageReceivedEvent;

        public string ServerId => Id;

        /// <summary>
        /// StartAsync is not awaited, so Start returns once the wait for a client begins; the
        /// connection, the connected event and the read loop then run on the discarded task.
        /// </summary>
        public void Start() {
            logger?.Trace("InternalPipeServer.Start");

            // Start() is essentially just a convenience method which calls StartAsync()
            StartAsync();
        }

        /// <summary>
        /// The returned task completes when a client connects, not when the connection ends.
        /// OnConnected runs before the read loop starts, so connected handlers finish before any
        /// message event; a cancelled or failed wait is logged and rethrown.
        /// </summary>
        public async Task StartAsync(CancellationToken ct = default) {
            logger?.Trace("InternalPipeServer.StartAsync");

            try {
                await pipeServer.WaitForConnectionAsync(ct).ConfigureAwait(false);
                OnConnected();

                // The read token is linked, so cancelling the caller's token also cancels pending
                // reads on this pipe.
                readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // No need to await, we start the loop here and let it run
                // ReSharper disable once UnusedVariable
                var _ = ReadLoopAsync(readCts.Token);
            } catch (Exception e) {
                logger?.Trace($"InternalPipeServer.StartAsync: Exception: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// isStopping is set first, so a read loop that then sees the pipe end treats it as a
        /// requested stop and breaks without raising a disconnected event. The pipe is closed and
        /// disposed in finally even when Disconnect throws, so the instance cannot be started again
        /// after Stop.
        /// </summary>
        public void Stop() {
            logger?.Trace("InternalPipeServer.Stop");

            isStopping = true;
            try {
                if (pipeServer.IsConnected) {
                    pipeServer.Disconnect();
                }
            } catch (Exception e) {
                logger?.Trace($"InternalPipeServer.Stop: Exception: {e.Message}");
                throw;
            } finally {
                pipeServer.Close();
                pipeServer.Dispose();
            }

            logger?.Trace("InternalPipeServer.Stop: Exiting");
        }

        #endregion // IPipeServer interface implementation

        #region Private methods

        private void BeginRead(BufferWrapper info) {
            logger?.Trace("InternalPipeServer.BeginRead");

            try {
                pipeServer.BeginRead(info.Buffer, 0, BufferWrapper.BufferSize, EndReadCallBack, info);
            } catch (Exception e) {
                logger?.Trace($"InternalPipeServer.BeginRead: Exception: {e.Message}");
                throw;
            }
        }

        private void WaitForConnectionCallBack(IAsyncResult result) {
            logger?.Trace("InternalPipeServer.WaitForConnectionCallBack");

            if (!isStopping) {
                lock (lockingObject) {
                    if (!isStopping) {
                        pipeServer.EndWaitForConnection(result);
                        OnConnected();

                        BeginRead(new BufferWrapper());
                    }
                }
            }
        }

        private void EndReadCallBack(IAsyncResult result) {
            logger?.Trace("InternalPipeServer.EndReadCallBack");

            var readBytes = pipeServer.EndRead(result);
            logger?.Trace($"InternalPipeServer.EndReadCallBack: readBytes={readBytes}");

            if (readBytes > 0) {
                var info = (BufferWrapper)result.AsyncState;

                // if pipeServer.IsMessageComplete = false we're not done yet,
                // write to memory stream and continue reading until done
                if (!pipeServer.IsMessageComplete) {
                    info.MemoryStream.Write(info.Buffer, 0, readBytes);
                    info.TotalReadIntoStream += readBytes;
                    BeginRead(info); // call recursively
                    return; // return from each method call up the hierarchy
                }

                // Use a branch since we need to output the completed message
                // And not to call it second time with the final amount
                string message;
                if (info.TotalReadIntoStream > 0) {
                    info.MemoryStream.Write(info.Buffer, 0, readBytes);
                    message = Encoding.UTF8.GetString(info.MemoryStream.GetBuffer(), 0, info.TotalReadIntoStream + readBytes);
                } else {
                    message = Encoding.UTF8.GetString(info.Buffer, 0, readBytes);
                }

                logger?.Trace($"InternalPipeServer.EndReadCallBack: OnMessageReceived with message.Length={message?.Length}");
                OnMessageReceived(message.TrimEnd('\0'));

                info.Clear();
                BeginRead(info);
            } else {
                if (!isStopping) {
                    lock (lockingObject) {
                        if (!isStopping) {
                            logger?.Trace("InternalPipeServer.EndReadCallBack: OnDisconnected");
                            OnDisconnected();
                            Stop();
                        }
                    }
                }
            }
        }

        private TaskResult EndWriteCallBack(IAsyncResult asyncResult) {
            logger?.Trace("InternalPipeServer.EndWriteCallBack");

            pipeServer.EndWrite(asyncResult);
            pipeServer.Flush();

            return new TaskResult {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Raised synchronously on the read loop's thread, so the next read begins only after every
        /// handler returns.
        /// </summary>
        private void OnMessageReceived(string message) {
            logger?.Trace($"InternalPipeServer.OnMessageReceived: message.Length={message?.Length}");

            MessageReceivedEvent?.Invoke(this, new ClientMessageReceivedEventArgs {
                Message = message,
                ClientId = Id
            });
        }

        /// <summary>
        /// Raised inside StartAsync's try block; a handler that throws makes StartAsync fault
        /// before the read loop starts.
        /// </summary>
        private void OnConnected() {
            logger?.Trace("InternalPipeServer.OnConnected");

            ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs {
                ClientId = Id
            });
        }

        /// <summary>
        /// ClientId is this instance's Id, the same value the connected event carried.
        /// </summary>
        private void OnDisconnected() {
            logger?.Trace("InternalPipeServer.OnDisconnected");

            ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs {
                ClientId = Id
            });
        }

        /// <summary>
        /// Reads until cancellation, until the pipe reports no connection, or until a zero-byte
        /// read or an error. Each pass calls info.ReadAsync, which returns at most one 2048-byte
        /// chunk of the current message. With full reads, a 5000-byte message returns 2048 and
        /// 2048, which are copied into MemoryStream, then 904, which completes it, and the text is
        /// decoded from the stream's first 5000 bytes.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken ct) {
            logger?.Trace("InternalPipeServer.ReadLoopAsync");

            var info = new BufferWrapper();
            try {
                while (!ct.IsCancellationRequested && pipeServer.IsConnected) {
                    var readBytes = await info.ReadAsync(pipeServer, ct).ConfigureAwait(false);
                    logger?.Trace($"InternalPipeServer.ReadLoopAsync: readBytes={readBytes}");

                    if (readBytes > 0) {
                        // If info.IsMessageComplete = false we're not done yet, write to memory stream and continue reading until done
                        if (!info.IsMessageComplete) {
                            info.MemoryStream.Write(info.Buffer, 0, readBytes);
                            info.TotalReadIntoStream += readBytes;
                            continue;
                        }

                        // Use a branch since we need to output the completed message
                        // And not to call it second time with the final amount
                        string message;
                        // A message that fit in one chunk leaves MemoryStream empty and is decoded
                        // straight from Buffer; otherwise the final chunk is appended before
                        // decoding.
                        if (info.TotalReadIntoStream > 0) {
                            info.MemoryStream.Write(info.Buffer, 0, readBytes);
                            message = Encoding.UTF8.GetString(info.MemoryStream.GetBuffer(), 0, info.TotalReadIntoStream + readBytes);
                        } else {
                            message = Encoding.UTF8.GetString(info.Buffer, 0, readBytes);
                        }

                        logger?.Trace($"InternalPipeServer.ReadLoopAsync: OnMessageReceived with message.Length={message?.Length}");
                        // Trailing NUL characters are stripped before the text reaches handlers.
                        OnMessageReceived(message.TrimEnd('\0'));

                        // Clear rewinds the stream and zeroes the count, so the next message
                        // overwrites the old bytes from the start. GetBuffer can hold leftover
                        // bytes past that point, which is why the count, not the buffer length,
                        // bounds each decode.
                        info.Clear();
                    } else {
                        // If stopping the server, end the read loop
                        if (isStopping) {
                            break;
                        }

                        // The flag is checked again inside the lock so that only one thread raises
                        // the disconnect; Stop sets isStopping, so any thread entering the lock
                        // later sees it and skips.
                        lock (lockingObject) {
                            if (!isStopping) {
                                logger?.Trace("InternalPipeServer.ReadLoopAsync: OnDisconnected");

                                OnDisconnected();
                                Stop();
                            }
                        }

                        break;
                    }
                }
            } catch (OperationCanceledException) {
                logger?.Trace("InternalPipeServer.ReadLoopAsync: OperationCanceledException");
            } catch (Exception e) {
                logger?.Trace($"InternalPipeServer.ReadLoopAsync: Exception: {e.Message}");

                OnDisconnected();
                Stop();
            }

            logger?.Trace("InternalPipeServer.ReadLoopAsync: Exiting");
        }

        #endregion

    }

}
