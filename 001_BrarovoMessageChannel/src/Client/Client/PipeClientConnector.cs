/*
 * Keeps a pipe connection alive to one of several servers by building a fresh PipeClient for each
 * attempt and retrying through a Polly policy. Servers are sorted by priority and tried
 * round-robin: after each failed attempt the retry callback moves currentServerInfo to the next
 * entry, the policy waits connectionTimeout seconds, and then it tries again. Start and StartAsync
 * run the retry loop on a background task. Events from the inner client are raised again through
 * this object's own events, and a disconnect while started runs the retry loop again. Sends go to
 * whichever PipeClient was created last.
 */
using Brarovo.MessageChannel.Client.Contracts;
using Brarovo.MessageChannel.Client.EventArguments;
using Brarovo.MessageChannel.Shared.Extensions;
using Brarovo.MessageChannel.Shared.Models;
using NLog;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.MessageChannel.Client.Client
{
    /// <summary>
    /// Provides inter-process, two-directional communication for single client.
    /// Uses NamedPipeClientStream for send and receive messages.
    /// Provides client fault tolerance. Use Polly policies to connect to server.
    /// </summary>
    /// <example>
    /// Sample use below:
    /// 
    /// var client = new PipeClientConnector(serverInfos, PipeClientConnector.DefaultPipeName, timeout, attempts, logger);
    /// client.ServerMessageReceivedEvent += OnMessageReceived;
    /// client.Start();
    /// </example>
    public class PipeClientConnector : IPipeClient
    {
        /// <summary>
        /// Same default pipe name as PipeClient.
        /// </summary>
        public const string DefaultPipeName = "ElraDorDuplex";

        /// <summary>
        /// Used when the constructor gets a non-positive timeout; the value serves both as the
        /// connect timeout of each attempt (times 1000 ms) and as the wait between retries.
        /// </summary>
        private const int DefaultConnectionTimeoutInSeconds = 10;
        /// <summary>
        /// Retry count used when the limited constructor gets a non-positive value.
        /// </summary>
        private const int DefaultConnectionAttempts = 10;

        /// <summary>
        /// Sorted ascending by Priority, so lower numbers are tried first; OrderBy is stable, so
        /// equal priorities keep the caller's order.
        /// </summary>
        private readonly List<ServerInfo> orderedServerInfos;
        private readonly string pipeName;
        /// <summary>
        /// In seconds.
        /// </summary>
        private readonly int connectionTimeout;
        private readonly RetryPolicyType retryPolicyType;
        private readonly ILogger logger;

        /// <summary>
        /// Forever retries until success or cancellation; LimitedTimes retries connectionAttempts
        /// times after the first try.
        /// </summary>
        private enum RetryPolicyType
        {
            Forever,
            LimitedTimes
        }

        /// <summary>
        /// Built once in the constructor; a false result or any exception from ConnectToServer
        /// counts as a failure and triggers a retry.
        /// </summary>
        private RetryPolicy<bool> retryPolicy;
        private ServerInfo currentServerInfo;
        /// <summary>
        /// Replaced by ConnectToServer on each attempt, so the PipeClient property and the send
        /// methods refer to the latest attempt.
        /// </summary>
        private PipeClient pipeClient;

        private readonly int connectionAttempts;

        public PipeClient PipeClient{get => pipeClient; }

        /// <summary>
        /// Index of the next server to use, not the current one; SetNextServerInfo wraps and
        /// advances it.
        /// </summary>
        private int currentServerIndex = 0;

        /// <summary>
        /// Written by StartInternal and cleared on disconnect; it reflects the last retry run, not
        /// a live check of the pipe.
        /// </summary>
        private bool isConnected = false;

        public bool IsConnected => isConnected;

        /// <summary>
        /// Set before the background start so a second Start is refused at once; Stop clears it,
        /// and OnServerDisconnected reads it to decide whether to reconnect.
        /// </summary>
        private bool isStarted = false;

        public bool IsStarted => isStarted;

        /// <summary>
        /// Replaced on each start; Stop cancels it to end a running retry loop, including its wait
        /// between attempts.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Counts failures since the last successful connection or Stop and supplies AttemptNumber
        /// for forwarded failure events.
        /// </summary>
        private int connectionAttemptsCounter = 0;

        /// <summary>
        /// Creates instance of PipeClientConnector class with infinite connection attempts.
        /// </summary>
        /// <param name="serverInfos"> - server info where server can be found.</param>
        /// <param name="connectionTimeout">Timeout value in seconds between connection attempts.</param>
        public PipeClientConnector(IEnumerable<ServerInfo> serverInfos, string pipeName,
            int connectionTimeout, ILogger logger = null)
        {
            // Unlimited-retry constructor: connectionAttempts stays 0. SetNextServerInfo below
            // selects the first server of the sorted list and leaves currentServerIndex at 1.
            if (serverInfos == null || !serverInfos.Any()) throw new ArgumentException($"Parameter {nameof(serverInfos)} is not set.");
            orderedServerInfos = serverInfos.OrderBy(x => x.Priority).ToList();
            if (string.IsNullOrEmpty(pipeName)) throw new ArgumentException("Parameter " + nameof(pipeName) + " is not set.");
            this.pipeName = pipeName;
            this.connectionTimeout = connectionTimeout;
            this.logger = logger;
            retryPolicyType = RetryPolicyType.Forever;
            this.connectionTimeout = connectionTimeout > 0 ? connectionTimeout : DefaultConnectionTimeoutInSeconds;

            // Must run before the first attempt so currentServerInfo is set; CreatePolicy runs
            // after the timeout and retry fields it reads have been assigned.
            SetNextServerInfo();
            CreatePolicy();
        }

        /// <summary>
        /// Creates instance of PipeClientConnector class.
        /// </summary>
        /// <param name="serverInfos"> - server info where server can be found.</param>
        /// <param name="connectionTimeout">Timeout value in seconds between connection attempts.</param>
        public PipeClientConnector(IEnumerable<ServerInfo> serverInfos, string pipeName, int connectionTimeout, int connectionAttempts, ILogger logger = null)
        {

            if (serverInfos == null || !serverInfos.Any()) throw new ArgumentException($"Parameter {nameof(serverInfos)} is not set.");
            orderedServerInfos = serverInfos.OrderBy(x => x.Priority).ToList();
            if (string.IsNullOrEmpty(pipeName)) throw new ArgumentException("Parameter " + nameof(pipeName) + " is not set.");
            this.pipeName = pipeName;
            retryPolicyType = RetryPolicyType.LimitedTimes;
            // Counts retries after the first try, so 3 gives up to four connection attempts in
            // total.
            this.connectionAttempts = connectionAttempts > 0 ? connectionAttempts : DefaultConnectionAttempts;
            this.logger = logger;
            this.connectionTimeout = connectionTimeout > 0 ? connectionTimeout : DefaultConnectionTimeoutInSeconds;

            SetNextServerInfo();
            CreatePolicy();
        }
        /// <summary>
        /// Both servers get priority 0, so the stable sort keeps mainServer first. A
        /// connectionAttempts of 0 selects unlimited retries; any other value, negatives included,
        /// selects the limited policy, where non-positive counts become DefaultConnectionAttempts.
        /// </summary>
        public PipeClientConnector Create(string pipeName, string mainServer, string secondaryServer, int connectionAttempts = 0, int connectionTimeout = 0, ILogger logger = null)
        {
            var serverInfos = new List<ServerInfo> {
                new ServerInfo(mainServer, 0),
                new ServerInfo(secondaryServer, 0),
            };
            return connectionAttempts == 0 ? new PipeClientConnector(serverInfos, pipeName, connectionTimeout, logger) : new PipeClientConnector(serverInfos, pipeName, connectionTimeout, connectionAttempts, logger);
        }

        /// <summary>
        /// Synchronously starts client and connects to server.
        /// </summary>
        /// <param name="tryConnectTimeout">Timeout value in milliseconds for connection attemp.</param>
        public bool Start(int tryConnectTimeout)
        {
            // Returns true once the background task is queued, not once connected; the result of
            // the connection shows up through ServerConnectedEvent or IsConnected.
            if (isStarted)
            {
                logger?.Warn("PipeClient is already started");
                return false;
            }

            isStarted = true;
            // A new token source for each start, since Stop leaves the previous one cancelled.
            cancellationTokenSource = new CancellationTokenSource();

            // StartInternal's result and any rethrown exception stay inside this task.
            Task.Factory.StartNew(() =>
            {
                StartInternal();
            });

            return true;
        }

        /// <summary>
        /// Stops client and disposes used resources.
        /// </summary>
        public void Stop()
        {
            // Stop goes on even when not started, to tear down any client left from earlier.
            if (!isStarted)
            {
                logger?.Warn("PipeClient is already stopped or not started yet. ");
            }

            isStarted = false;
            // Resetting the counter makes failures after the next start count from 1.
            connectionAttemptsCounter = 0;

            // Finish read loop.
            if (pipeClient != null)
            {
                // Handlers are detached first so later events from this client are not forwarded.
                UnregisterInternalEvents(pipeClient);
                // Cancels a retry loop that may still be waiting or connecting.
                cancellationTokenSource.Cancel();
                pipeClient.Stop();
            }
        }

        /// <summary>
        /// Sends message to server.
        /// </summary>
        /// <param name="message">Message for send to server.</param>
        /// <returns>True - message is sent.</returns>
        public Task<TaskResult> SendMessage(string message)
        {
            // pipeClient is null until the first attempt creates one; until then a failed
            // TaskResult is returned instead of throwing.
            return pipeClient?.SendMessage(message) ?? Task.FromResult(NotConnectedResult());
        }

        /// <summary>
        /// Asynchronously starts client and connects to server.
        /// </summary>
        /// <param name="tryConnectTimeout">Timeout value in milliseconds for connection attemp.</param>
        /// <param name="ct">ct is a cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>True - client is connected otherwise false.</returns>
        public async Task<bool> StartAsync(int tryConnectTimeout = 10000, CancellationToken ct = default)
        {
            // Unlike Start, this awaits the whole retry run, so with the Forever policy it
            // completes only on success or Stop. ct only keeps the task from starting; once it
            // runs, only Stop's token source ends the retries.
            if (isStarted)
            {
                logger?.Warn("PipeClient is already started");
                return false;
            }

            isStarted = true;
            cancellationTokenSource = new CancellationTokenSource();

            return await Task.Run(() => StartInternal(), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously sends message to server.
        /// </summary>
        /// <param name="message">Message for send to server.</param>
        /// <param name="ct">ct is a cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>True - message is sent.</returns>
        public async Task<TaskResult> SendMessageAsync(string message, CancellationToken ct = default)
        {
            // Same null handling as SendMessage, awaiting the inner client's send.
            return pipeClient == null ? NotConnectedResult() : await pipeClient.SendMessageAsync(message, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Until the background start has created the pipe client there is no connection to send on.
        /// </summary>
        private TaskResult NotConnectedResult() =>
            new TaskResult { IsSuccess = false, ErrorMessage = "PipeClient is not connected to server " + pipeName + "." };

        #region Events and Events dispatchers

        public event EventHandler<ServerMessageReceivedEventArgs> ServerMessageReceivedEvent;
        public event EventHandler<ServerConnectedEventArgs> ServerConnectedEvent;
        public event EventHandler<ServerDisconnectedEventArgs> ServerDisconnectedEvent;
        public event EventHandler<ServerConnectionFailedEventArgs> ServerConnectionFailedEvent;

        /// <summary>
        /// Runs the policy with the current token. Execute returns ConnectToServer's last result:
        /// true on success, or false when a limited policy runs out on false results. Cancellation
        /// from Stop returns false; other exceptions, including the last one of a used-up limited
        /// policy, are logged and rethrown into the background task.
        /// </summary>
        private bool StartInternal()
        {
            try
            {
                isConnected = retryPolicy.Execute(ConnectToServer, cancellationTokenSource.Token);
                return isConnected;
            }
            catch (OperationCanceledException)
            {
                logger?.Info("StartInternal operation has been canceled.");
                isConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "StartInternal operation error.");
                throw;
            }
        }

        /// <summary>
        /// Each call builds a new PipeClient for currentServerInfo and blocks on its Start. With
        /// servers A (priority 0) and B (1), attempts go A, B, A, B. After a disconnect, the new
        /// retry run starts with the server that last connected.
        /// </summary>
        private bool ConnectToServer(CancellationToken cancellationToken)
        {
            // No client is created once cancellation has been requested.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            pipeClient = new PipeClient(currentServerInfo.Name, pipeName, logger);
            RegisterInternalEvents(pipeClient);
            logger?.Info($"PipeClientConnector:ConnectToServer Starting pipeClient with timeout value {connectionTimeout}.");
            // connectionTimeout is in seconds, so 10 gives a 10000 ms connect timeout.
            return pipeClient.Start(connectionTimeout * 1000);
        }

        /// <summary>
        /// Moves round-robin through the sorted list: it wraps currentServerIndex to 0 at the end,
        /// takes that entry and points the index past it. With two servers the index cycles 1, 2,
        /// 1, 2 and the servers A, B, A, B.
        /// </summary>
        private void SetNextServerInfo()
        {
            if (currentServerIndex == orderedServerInfos.Count)
            {
                currentServerIndex = 0;
            }

            var serverInfo = orderedServerInfos[currentServerIndex];

            currentServerIndex++;

            currentServerInfo = serverInfo;
        }

        /// <summary>
        /// Both policies wait connectionTimeout seconds after a failure and switch server in the
        /// retry callback before the next try; they differ only in the retry limit.
        /// </summary>
        private void CreatePolicy()
        {
            switch (retryPolicyType)
            {
                case RetryPolicyType.Forever:
                    retryPolicy = Policy
                         .Handle<Exception>()
                         .OrResult<bool>(r => !r)
                         .WaitAndRetryForever(
                          retryAttempt => TimeSpan.FromSeconds(connectionTimeout),
                          (exception, span) =>
                          {
                              SetNextServerInfo();
                          });
                    logger?.Info($"PipeClientConnector:CreatePolicy Created RetryPolicyType.Forever policy with timeout value {connectionTimeout}.");
                    break;
                case RetryPolicyType.LimitedTimes:
                    retryPolicy = Policy
                           .Handle<Exception>()
                           .OrResult<bool>(r => !r)
                           .WaitAndRetry(
                         connectionAttempts,
                         retryAttempt => TimeSpan.FromSeconds(connectionTimeout),
                         (exception, span) =>
                         {
                             SetNextServerInfo();
                         });
                    logger?.Info($"PipeClientConnector:CreatePolicy Created RetryPolicyType.LimitedTimes policy with timeout value {connectionTimeout} and connection attempts value {connectionAttempts}.");
                    break;
                default:
                    // Not reached for the two defined enum values.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Mirrors RegisterInternalEvents; removing a handler that was never added does nothing.
        /// </summary>
        private void UnregisterInternalEvents(IPipeClient client)
        {
            client.ServerConnectedEvent -= ServerConnectedHandler;
            client.ServerDisconnectedEvent -= ServerDisconnectedHandler;
            client.ServerMessageReceivedEvent -= MessageReceivedHandler;
            client.ServerConnectionFailedEvent -= ServerConnectionFailedHandler;
        }

        private void RegisterInternalEvents(IPipeClient client)
        {
            // Called once for each new PipeClient, so failures of every attempt reach this object.
            client.ServerConnectedEvent += ServerConnectedHandler;
            client.ServerDisconnectedEvent += ServerDisconnectedHandler;
            client.ServerMessageReceivedEvent += MessageReceivedHandler;
            client.ServerConnectionFailedEvent += ServerConnectionFailedHandler;
        }

        private void OnMessageReceived(ServerMessageReceivedEventArgs eventArgs)
        {
            // Forwarded inline on the inner client's reading thread.
            ServerMessageReceivedEvent.SafeInvoke(this, eventArgs);
        }

        private void OnServerConnected(ServerConnectedEventArgs eventArgs)
        {
            Task.Run(() => ServerConnectedEvent.SafeInvoke(this, eventArgs));
        }

        private void OnServerDisconnected(ServerDisconnectedEventArgs eventArgs)
        {
            // A new retry run starts only while IsStarted, so after Stop none begins; it reuses
            // the current token source.
            isConnected = false;
            Task.Run(() => ServerDisconnectedEvent.SafeInvoke(this, eventArgs));

            if (IsStarted)
            {
                Task.Factory.StartNew(() =>
                {
                    StartInternal();
                });
            }
        }

        private void OnServerConnectionFailed(ServerConnectionFailedEventArgs eventArgs)
        {
            // Replaces the inner client's fixed AttemptNumber of 1 with the count since the last
            // success, so the third failure in a row reports 3.
            eventArgs.AttemptNumber = ++connectionAttemptsCounter;
            Task.Run(() => ServerConnectionFailedEvent.SafeInvoke(this, eventArgs));
        }

        private void ServerConnectedHandler(object sender, ServerConnectedEventArgs eventArgs)
        {
            // A successful connection resets failure numbering.
            connectionAttemptsCounter = 0;
            OnServerConnected(eventArgs);
        }

        private void ServerDisconnectedHandler(object sender, ServerDisconnectedEventArgs eventArgs)
        {
            OnServerDisconnected(eventArgs);
        }

        private void MessageReceivedHandler(object sender, ServerMessageReceivedEventArgs eventArgs)
        {
            OnMessageReceived(eventArgs);
        }

        private void ServerConnectionFailedHandler(object sender, ServerConnectionFailedEventArgs eventArgs)
        {
            OnServerConnectionFailed(eventArgs);
        }

        #endregion
    }
}
