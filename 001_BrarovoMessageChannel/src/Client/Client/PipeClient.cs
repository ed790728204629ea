/*
 * Wraps one duplex named-pipe connection. StartAsync connects with a timeout and then launches a
 * background read loop that rebuilds incoming bytes into UTF-8 strings and raises each one as a
 * message event. Start and SendMessage are thin wrappers over StartAsync and SendMessageAsync.
 * Stop and the read loop share isStopping, readCts and lockingObject, so a stop the caller asks
 * for is not reported as a server disconnect, while a zero-byte read or a read error raises the
 * disconnect event and then stops the client. Connect, disconnect and failure events run on
 * thread-pool tasks, but message events run inline in the read loop.
 */
using Brarovo.MessageChannel.Client.Contracts;
using Brarovo.MessageChannel.Client.EventArguments;
using Brarovo.MessageChannel.Shared.Extensions;
using Brarovo.MessageChannel.Shared.Models;
using NLog;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.MessageChannel.Client.Client
{
    /// <summary>
    /// Provides inter-process, two-directional communication for single client.
    /// Uses NamedPipeClientStream for send and receive messages.
    /// </summary>
    /// <example>
    /// Sample use below:
    /// 
    /// var client = new PipeClient(PipeClient.DefaultPipeName);
    /// client.ServerMessageReceivedEvent += OnMessageReceived;
    /// client.Start();
    /// </example>
    public class PipeClient : IPipeClient
    {
        /// <summary>
        /// Pipe name to use when the caller has no other; the connector class declares the same
        /// value.
        /// </summary>
        public const string DefaultPipeName = "ElraDorDuplex";

        private readonly string serverName;
        private readonly string pipeName;
        private readonly ILogger logger;
        /// <summary>
        /// Created in the constructor and disposed by Stop; the connector builds a new PipeClient
        /// for every connection attempt rather than restarting one.
        /// </summary>
        private readonly NamedPipeClientStream pipeClient;
        /// <summary>
        /// Only the read loop takes this lock, around its second check of isStopping before it
        /// reports a disconnect and calls Stop.
        /// </summary>
        private readonly object lockingObject = new object();

        /// <summary>
        /// Set by Stop before it cancels the read, so a zero-byte read caused by the caller's own
        /// Stop ends the loop quietly instead of raising a disconnect.
        /// </summary>
        private bool isStopping;

        /// <summary>
        /// Linked to the token given to StartAsync, so cancelling either that token or this source
        /// in Stop ends the read loop; it stays null until a connection succeeds, hence the
        /// null-conditional cancel in Stop.
        /// </summary>
        private CancellationTokenSource readCts;

        /// <summary>
        /// "." is the named-pipe server name for the local machine.
        /// </summary>
        public PipeClient(string pipeName, ILogger logger = null)
            : this(".", pipeName, logger)
        {
        }

        public PipeClient(string serverName, string pipeName, ILogger logger)
        {
            if (string.IsNullOrEmpty(serverName)) throw new ArgumentException("serverName is not set.");
            if (string.IsNullOrEmpty(pipeName)) throw new ArgumentException("pipeName is not set.");
            this.serverName = serverName;
            this.pipeName = pipeName;
            this.logger = logger;

            // Only creates the stream and makes no connection until StartAsync. InOut lets one
            // handle both read and write, and Asynchronous enables overlapped I/O for the async
            // calls.
            pipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Synchronously starts client and connects to server.
        /// </summary>
        /// <param name="tryConnectTimeout">Timeout value in milliseconds for connection attemp.</param>
        /// <returns>True - client is connected otherwise false.</returns>
        public bool Start(int tryConnectTimeout = 10 * 1000)
        {
            logger?.Trace($"Entering {nameof(Start)} with {nameof(tryConnectTimeout)}={tryConnectTimeout}");
            
            // Blocks the caller until the connect attempt succeeds, fails or times out; StartAsync
            // returns as soon as the read loop has been launched, so this does not wait for any
            // message.
            var result = StartAsync(tryConnectTimeout).GetAwaiter().GetResult();
            
            logger?.Trace($"Exiting {nameof(Start)} with result={result}");
            
            return result;
        }

        /// <summary>
        /// Asynchronously starts client and connects to server.
        /// </summary>
        /// <param name="tryConnectTimeout">Timeout value in milliseconds for connection attemp.</param>
        /// <param name="ct">ct is a cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>True - client is connected otherwise false.</returns>
        public async Task<bool> StartAsync(int tryConnectTimeout = 10 * 1000, CancellationToken ct = default)
        {
            logger?.Trace($"Entering {nameof(StartAsync)} with {nameof(tryConnectTimeout)}={tryConnectTimeout}");
            
            try
            {
                // A second call on a connected client returns false and leaves the running read
                // loop alone.
                if (!pipeClient.IsConnected)
                {
                    logger?.Info($"Trying to connect to server \\{serverName}\\{pipeName} with timeout value {tryConnectTimeout}.");
                    // Throws TimeoutException when the server does not accept within
                    // tryConnectTimeout milliseconds, so 10000 waits up to ten seconds;
                    // cancellation of ct surfaces as OperationCanceledException and lands in the
                    // general catch below.
                    var connectTask = pipeClient.ConnectAsync(tryConnectTimeout, ct);
                    await connectTask.ConfigureAwait(false);
                    logger?.Info("PipeClient is connected to server \\" + serverName + "\\" + pipeName + ".");
                    // Raised before the read loop starts and on a pool task, so a handler may run
                    // at the same time as the first received message.
                    OnConnected();

                    readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The loop task is not awaited: it runs for the life of the connection while
                    // StartAsync returns true, and it catches its own exceptions.
                    ReadLoopAsync(readCts.Token);
                    
                    logger?.Trace($"Exiting {nameof(StartAsync)} with result=true");
                    
                    return true;
                }

                logger?.Info(@"PipeClient is already connected.");
                logger?.Trace($"Exiting {nameof(StartAsync)} with result=false");
                return false;
            }
            catch (TimeoutException ex)
            {
                logger?.Error("PipeClient connection timeout. Failed connect to server \\" + serverName + "\\" + pipeName + ".");
                // The attempt number here is always 1; the connector replaces it with its own
                // running count.
                OnConnectionFailed(1, ex);
                logger?.Trace($"Exiting {nameof(StartAsync)} with result=false due to TimeoutException");
                return false;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "PipeClient connection error. Server \\" + serverName + "\\" + pipeName + ".");
                OnConnectionFailed(1, ex);
                logger?.Trace($"Exiting {nameof(StartAsync)} with result=false due to Exception");
                return false;
            }
        }

        /// <summary>
        /// Stops client and disposes used resources.
        /// </summary>
        public void Stop()
        {
            logger?.Trace($"Entering {nameof(Stop)}");
            
            try
            {
                // Finish read loop.
                isStopping = true;
                // isStopping is set before the cancel so the read loop, when it wakes with a
                // cancellation or a zero-byte read, sees that the stop was requested.
                readCts?.Cancel();

                // WaitForPipeDrain is only supported on Windows, hence the OS check; it blocks
                // until the server has read everything written so far.
                if (pipeClient.IsConnected && OperatingSystem.IsWindows())
                {
                    pipeClient.WaitForPipeDrain(); // Waits for messager is read to end by client.
                }
                logger?.Info("PipeClient is stopped. Server \\" + serverName + "\\" + pipeName + ".");
            }
            catch (Exception ex)
            {
                // A drain failure such as a broken pipe is only logged; the finally block still
                // closes the stream.
                logger?.Error("Failed to drain pipe. PipeClient is broken. Server \\" + serverName + "\\" + pipeName + ". Errror: " + ex.Message);
            }
            finally
            {
                // Close and Dispose run whatever the drain outcome; Stream tolerates repeated
                // Dispose calls, so a second Stop, from the caller after the read loop or the
                // other way round, only logs again.
                pipeClient.Close();
                pipeClient.Dispose();
                logger?.Info("PipeClient is disposed. Server \\" + serverName + "\\" + pipeName + ".");
            }
            logger?.Trace($"Exiting {nameof(Stop)}");
        }

        /// <summary>
        /// Sends message to server.
        /// </summary>
        /// <param name="message">Message for send to server.</param>
        /// <returns>True - message is sent.</returns>
        public Task<TaskResult> SendMessage(string message)
        {
            logger?.Trace($"Entering {nameof(SendMessage)} with {nameof(message)}.Length={message?.Length}");
            
            // Returns the task without awaiting it; the caller awaits the actual write.
            var r = SendMessageAsync(message);
            
            logger?.Trace($"Exiting {nameof(SendMessage)}");
            
            return r;
        }

        /// <summary>
        /// Asynchronously sends message to server.
        /// </summary>
        /// <param name="message">Message for send to server.</param>
        /// <param name="ct">ct is a cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>True - message is sent.</returns>
        public async Task<TaskResult> SendMessageAsync(string message, CancellationToken ct = default)
        {
            logger?.Trace($"Entering {nameof(SendMessageAsync)} with {nameof(message)}.Length={message?.Length}");
            
            // Connection is checked once; if the pipe breaks during the write, WriteAsync throws
            // IOException out of this method instead of a failed TaskResult being returned.
            if (pipeClient.IsConnected)
            {
                // Frame builds the whole byte array, which is written in one WriteAsync call.
                var buffer = BufferWrapper.Frame(message);
                await pipeClient.WriteAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                // The frame is flushed before success is reported.
                await pipeClient.FlushAsync(ct).ConfigureAwait(false);
                
                logger?.Trace($"Exiting {nameof(SendMessageAsync)} with {nameof(TaskResult.IsSuccess)}=true");
                return new TaskResult { IsSuccess = true };
            }

            var errorMessage = "PipeClient is not connected to server \\" + serverName + "\\" + pipeName + ".";
            logger?.Error(errorMessage);
            logger?.Trace($"Exiting {nameof(SendMessageAsync)} with {nameof(TaskResult.IsSuccess)}=false");
            
            return new TaskResult { IsSuccess = false, ErrorMessage = errorMessage };
        }

        /// <summary>
        /// Rebuilds messages from a series of reads into one reused BufferWrapper. Partial chunks
        /// are appended to its MemoryStream; when a read completes a message, the text is decoded
        /// from the stream plus that final chunk, or, for a message that came in one read, straight
        /// from Buffer. A read result of zero is treated as the end of the connection.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken ct)
        {
            logger?.Trace($"Entering {nameof(ReadLoopAsync)}");
            
            var info = new BufferWrapper();

            try
            {
                // If IsConnected turns false between reads, the loop ends here without a
                // disconnect event.
                while (!ct.IsCancellationRequested && pipeClient.IsConnected)
                {
                    var readBytes = await info.ReadAsync(pipeClient, ct).ConfigureAwait(false);
                    logger?.Trace($"{nameof(ReadLoopAsync)}: {nameof(readBytes)}={readBytes}");
                    
                    if (readBytes > 0)
                    {
                        if (!info.IsMessageComplete)
                        {
                            // Intermediate chunk: append it and count it; if reads return 2048 and
                            // 2048 bytes before a final 904, these two reads leave
                            // TotalReadIntoStream at 4096.
                            info.MemoryStream.Write(info.Buffer, 0, readBytes);
                            info.TotalReadIntoStream += readBytes;
                        }
                        else
                        {
                            string message;
                            if (info.TotalReadIntoStream > 0)
                            {
                                // Multi-read message: the final chunk is appended, then 4096 + 904
                                // = 5000 bytes are decoded in the example above. GetBuffer returns
                                // the raw array, which can be longer than the data, so the
                                // explicit count is needed.
                                info.MemoryStream.Write(info.Buffer, 0, readBytes);
                                message = Encoding.UTF8.GetString(info.MemoryStream.GetBuffer(), 0, info.TotalReadIntoStream + readBytes);
                            }
                            else
                            {
                                // The whole message arrived in one read, so it is decoded directly
                                // and the stream is not touched.
                                message = Encoding.UTF8.GetString(info.Buffer, 0, readBytes);
                            }

                            logger?.Trace($"{nameof(ReadLoopAsync)}: {nameof(OnMessageReceived)} with {nameof(message)}.Length={message?.Length}");
                            // Trailing NUL characters are removed before the message is raised;
                            // the handler runs synchronously here, so a slow handler delays the
                            // next read.
                            OnMessageReceived(message.TrimEnd('\0'));
                            // Resets the count and stream position for the next message; older
                            // bytes stay in the stream but are overwritten, and decoding uses only
                            // the counted length.
                            info.Clear();
                        }
                    }
                    else
                    {
                        // Zero bytes after Stop means the caller ended the connection, so no
                        // disconnect is reported.
                        if (isStopping)
                        {
                            break;
                        }

                        lock (lockingObject)
                        {
                            // isStopping is read again inside the lock in case Stop ran since the
                            // check above; otherwise the server went away, so Disconnected is
                            // raised and this client is torn down through Stop.
                            if (!isStopping)
                            {
                                logger?.Trace($"{nameof(ReadLoopAsync)}: {nameof(OnDisconnected)}");
                                OnDisconnected();
                                Stop();
                            }
                        }

                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop or from the StartAsync token ends the loop without a
                // disconnect event.
                logger?.Trace($"{nameof(ReadLoopAsync)}: OperationCanceledException");
            }
            catch (Exception ex)
            {
                // Any other read failure, such as a broken pipe, is handled like a server
                // disconnect: the event is raised and the client is stopped.
                logger?.Error(ex, "Error in ReadLoopAsync. Server \\" + serverName + "\\" + pipeName + ".");
                logger?.Trace($"{nameof(ReadLoopAsync)}: Exception, calling OnDisconnected and Stop");
                OnDisconnected();
                Stop();
            }
            logger?.Trace($"Exiting {nameof(ReadLoopAsync)}");
        }


        #region Events and Events dispatchers

        /// <summary>
        /// Raised inline on the read loop's thread, once for each complete message.
        /// </summary>
        public event EventHandler<ServerMessageReceivedEventArgs> ServerMessageReceivedEvent;
        public event EventHandler<ServerConnectedEventArgs> ServerConnectedEvent;
        public event EventHandler<ServerDisconnectedEventArgs> ServerDisconnectedEvent;
        public event EventHandler<ServerConnectionFailedEventArgs> ServerConnectionFailedEvent;

        private void OnMessageReceived(string message)
        {
            logger?.Trace($"{nameof(OnMessageReceived)}: {nameof(message)}.Length={message?.Length}");
            // SafeInvoke skips the call when there are no subscribers.
            ServerMessageReceivedEvent.SafeInvoke(this, new ServerMessageReceivedEventArgs { Message = message });
        }

        private void OnDisconnected()
        {
            logger?.Trace("OnDisconnected");
            // Task.Run keeps handlers out of the read loop and connect path, so a handler that
            // calls Stop or Start does not run inside them; its exceptions stay in the unobserved
            // task.
            Task.Run(() => { ServerDisconnectedEvent?.Invoke(this, new ServerDisconnectedEventArgs()); });
        }

        private void OnConnected()
        {
            logger?.Trace("OnConnected");
            Task.Run(() => { ServerConnectedEvent?.Invoke(this, new ServerConnectedEventArgs()); });
        }

        private void OnConnectionFailed(int attempts, Exception exception)
        {
            logger?.Trace($"{nameof(OnConnectionFailed)}: attempts={attempts}, exception={exception?.Message}");
            // DateTime.Now is read when the task runs, so TimeStamp is local time shortly after
            // the failure.
            Task.Run(() => { ServerConnectionFailedEvent?.Invoke(this, new ServerConnectionFailedEventArgs { AttemptNumber = attempts, Exception = exception, TimeStamp = DateTime.Now }); });
        }

        #endregion
    }
}
