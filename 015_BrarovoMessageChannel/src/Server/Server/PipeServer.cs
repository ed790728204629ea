/*
 * Accepts many clients on one pipe name by keeping one InternalPipeServer per connected client,
 * plus one that waits for the next client. When an instance connects, its connected event makes
 * this class start another listener; when it disconnects, the instance is removed from servers and
 * stopped. The dictionary is keyed by each instance's Id, which is also the client id in every
 * event, so SendMessage can route a reply to the right client. Message events are relayed
 * synchronously on the instance's read thread, while connect and disconnect events are relayed on
 * the thread pool.
 */
namespace Brarovo.MessageChannel.Server.Server {

    using Contracts;
    using EventArguments;
    using Shared.Extensions;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Models;

    public class PipeServer : IPipeServer {

        public const string DefaultPipeName = "SampleShopDuplex";
        /// <summary>
        /// Passed to every instance as the cap on pipe instances with this name, a count that
        /// covers connected clients and the waiting listener.
        /// </summary>
        private const int MaxNumberOfServerInstancesDefault = 100;

        private readonly string pipeName;
        private readonly NLog.ILogger logger;
        /// <summary>
        /// Entries are added and removed from several threads, since the connect and disconnect
        /// handlers run on the instances' own threads; the ConcurrentDictionary keeps each add and
        /// remove atomic.
        /// </summary>
        private readonly IDictionary<string, InternalPipeServer> servers;
        private readonly Func<string, int, NamedPipeServerStream> namedPipeFabric;

        public PipeServer(string pipeName, Func<string, int, NamedPipeServerStream> namedPipeFabric, NLog.ILogger logger = null) {
            this.pipeName = pipeName;
            this.logger = logger;
            servers = new ConcurrentDictionary<string, InternalPipeServer>();
            this.namedPipeFabric = namedPipeFabric;
        }

        /// <summary>
        /// Without a factory, namedPipeFabric stays null, and each instance builds its own default
        /// byte-mode pipe.
        /// </summary>
        public PipeServer(string pipeName, NLog.ILogger logger = null) {
            this.pipeName = pipeName;
            this.logger = logger;
            servers = new ConcurrentDictionary<string, InternalPipeServer>();
        }

        #region IPipeServer interface implementation

        /// <summary>
        /// Throws ArgumentException synchronously, not as a faulted task, when id is empty or names
        /// no live instance; this includes a client that has already disconnected and been removed.
        /// </summary>
        public Task<TaskResult> SendMessage(string id, string message) {
            logger?.Trace($"Entering SendMessage with id={id}, message.Length={message?.Length}");

            if (string.IsNullOrEmpty(id)) {
                logger?.Trace("SendMessage: id is null or empty");
                throw new ArgumentException("id is not set.");
            }
            InternalPipeServer server;
            if (!servers.TryGetValue(id, out server)) {
                logger?.Trace($"SendMessage: server with id={id} not found");
                throw new ArgumentException("Server '" + id + "' not found.");
            }

            var result = server.SendMessage(id, message);

            logger?.Trace("Exiting SendMessage");
            return result;
        }

        public event EventHandler<ClientMessageReceivedEventArgs> MessageReceivedEvent;

        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        /// <summary>
        /// The pipe name shared by every instance, not any instance's Id.
        /// </summary>
        public string ServerId => pipeName;

        /// <summary>
        /// Returns without waiting for a client, since the instance's Start does not wait either.
        /// </summary>
        public void Start() {
            logger?.Trace("Entering Start");

            StartNamedPipeServer();

            logger?.Trace("Exiting Start");
        }

        public void Stop() {
            logger?.Trace("Entering Stop");

            // Values is a snapshot, so entries can be removed during the loop. A false Remove
            // means a disconnect already took the entry and stopped the instance, so it is skipped
            // here.
            foreach (var server in servers.Values) {
                if (!servers.Remove(server.Id)) {
                    continue;
                }
                try {
                    // Handlers are removed before Stop, so events raised while the instance shuts
                    // down no longer reach this class; a failure is logged and rethrown to the
                    // caller.
                    UnregisterFromServerEvents(server);
                    server.Stop();
                } catch (Exception e) {
                    logger?.Error(e, $"Error while stopping server '{server.ServerId}'.");
                    throw;
                }
            }

            servers.Clear();

            logger?.Trace("Exiting Stop");
        }

        #endregion // IPipeServer interface implementation

        #region Public methods

        /// <summary>
        /// Unlike SendMessage, this method is async, so a missing or unknown id surfaces as a
        /// faulted task; ct is passed on to the write and the flush.
        /// </summary>
        public async Task<TaskResult> SendMessageAsync(string id, string message, CancellationToken ct = default) {
            logger?.Trace($"Entering SendMessageAsync with id={id}, message.Length={message?.Length}");

            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("id is not set.");
            }
            InternalPipeServer server;
            if (!servers.TryGetValue(id, out server)) {
                throw new ArgumentException("Server '" + id + "' not found.");
            }

            var result = await server.SendMessageAsync(message, ct).ConfigureAwait(false);

            logger?.Trace("Exiting SendMessageAsync");

            return result;
        }

        /// <summary>
        /// Completes when the first client connects, because the instance's StartAsync does; that
        /// client's read loop keeps running afterwards.
        /// </summary>
        public async Task StartAsync(CancellationToken ct = default) {
            logger?.Trace("Entering StartAsync");

            await StartNamedPipeServerAsync(ct).ConfigureAwait(false);

            logger?.Trace("Exiting StartAsync");
        }

        #endregion

        #region Private methods

        private void StartNamedPipeServer() {
            logger?.Trace("Entering StartNamedPipeServer");

            var pipeServer = new InternalPipeServer(pipeName, MaxNumberOfServerInstancesDefault, namedPipeFabric);
            // The instance is stored and subscribed before Start, so the connected event cannot
            // fire before this class is listening, and a send to its Id finds it as soon as it
            // connects.
            servers[pipeServer.Id] = pipeServer;
            pipeServer.ClientConnectedEvent += ClientConnectedHandler;
            pipeServer.ClientDisconnectedEvent += ClientDisconnectedHandler;
            pipeServer.MessageReceivedEvent += MessageReceivedHandler;
            pipeServer.Start();

            logger?.Info($"Server '{pipeServer.ServerId}' started.");
            logger?.Trace("Exiting StartNamedPipeServer");
        }

        /// <summary>
        /// Only the caller whose Remove succeeds goes on to stop the instance, so when a disconnect
        /// races with Stop, this class stops the instance once.
        /// </summary>
        private void StopNamedPipeServer(string id) {
            logger?.Trace("Entering StopNamedPipeServer with id=" + id);

            // Does nothing if the id was already removed.
            InternalPipeServer server;
            if (!servers.TryGetValue(id, out server) || !servers.Remove(id)) {
                logger?.Trace("Exiting StopNamedPipeServer, id not found: " + id);
                return;
            }
            UnregisterFromServerEvents(server);
            server.Stop();

            logger?.Info($"Server '{id}' stopped.");

            logger?.Trace("Exiting StopNamedPipeServer with id=" + id);
        }

        private void UnregisterFromServerEvents(InternalPipeServer server) {
            logger?.Trace("UnregisterFromServerEvents for serverId=" + server.ServerId);

            server.ClientConnectedEvent -= ClientConnectedHandler;
            server.ClientDisconnectedEvent -= ClientDisconnectedHandler;
            server.MessageReceivedEvent -= MessageReceivedHandler;
        }

        private void OnMessageReceived(ClientMessageReceivedEventArgs eventArgs) {
            logger?.Trace($"OnMessageReceived: message.Length={eventArgs?.Message?.Length}");

            MessageReceivedEvent.SafeInvoke(this, eventArgs);
        }

        private void OnClientConnected(ClientConnectedEventArgs eventArgs) {
            logger?.Trace("OnClientConnected: clientId=" + eventArgs?.ClientId);

#pragma warning disable 4014 // No need to await, fire-and-forget kind of approach is OK
            // Handlers run on the thread pool, so a slow subscriber cannot delay the next listener
            // or the read loop. As a result, a message event may reach subscribers before the
            // connected event for the same client.
            Task.Run(() => ClientConnectedEvent.SafeInvoke(this, eventArgs));
#pragma warning restore 4014
        }

        private void OnClientDisconnected(ClientDisconnectedEventArgs eventArgs) {
            logger?.Trace("OnClientDisconnected: clientId=" + eventArgs?.ClientId);

#pragma warning disable 4014 // No need to await, fire-and-forget kind of approach is OK
            Task.Run(() => ClientDisconnectedEvent.SafeInvoke(this, eventArgs));
#pragma warning restore 4014
        }

        /// <summary>
        /// Runs on the connecting instance's thread inside its StartAsync, before that instance
        /// begins reading; the new listener is started without waiting for a client.
        /// </summary>
        private void ClientConnectedHandler(object sender, ClientConnectedEventArgs eventArgs) {
            logger?.Trace("ClientConnectedHandler: clientId=" + eventArgs?.ClientId);

            OnClientConnected(eventArgs);

            // We're connected to a client, now start another NamedPipeServer for the next client and start listening
            StartNamedPipeServer();
        }

        private void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs eventArgs) {
            logger?.Trace("ClientDisconnectedHandler: clientId=" + eventArgs?.ClientId);

            OnClientDisconnected(eventArgs);

            // We've locked on an NamedPipeServer, so only we have access, we won't get an ObjectDisposedException
            StopNamedPipeServer(eventArgs.ClientId);
        }

        private void MessageReceivedHandler(object sender, ClientMessageReceivedEventArgs eventArgs) {
            logger?.Trace($"MessageReceivedHandler: message.Length={eventArgs?.Message?.Length}");

            OnMessageReceived(eventArgs);
        }

        /// <summary>
        /// Same steps as StartNamedPipeServer, but the wait for a client is awaited, so "started"
        /// is logged only after a connection.
        /// </summary>
        private async Task StartNamedPipeServerAsync(CancellationToken ct) {
            logger?.Trace("Entering StartNamedPipeServerAsync");

            var server = new InternalPipeServer(pipeName, MaxNumberOfServerInstancesDefault, namedPipeFabric);
            servers[server.Id] = server;
            server.ClientConnectedEvent += ClientConnectedHandler;
            server.ClientDisconnectedEvent += ClientDisconnectedHandler;
            server.MessageReceivedEvent += MessageReceivedHandler;
            await server.StartAsync(ct).ConfigureAwait(false);

            logger?.Info($"Server '{server.ServerId}' started.");
            logger?.Trace("Exiting StartNamedPipeServerAsync");
        }

        #endregion

    }

}
