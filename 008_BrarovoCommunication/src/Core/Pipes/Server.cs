using System;
using Brarovo.Communication.Interfaces;
using Brarovo.MessageChannel.Server.Contracts;
using NLog;
using Brarovo.MessageChannel.Server.EventArguments;

namespace Brarovo.Communication.Core.Pipes
{
    /// <summary>
    /// Wraps an IPipeServer, forwarding client connect, disconnect and message events with the
    /// client identifier.
    /// </summary>
    public class Server : IServer
    {
        /// <summary>
        /// Handler of a message recipt
        /// </summary>
        public event ReadClientMessageHandler MessageHandler;

        /// <summary>
        /// Handler of connection to client established
        /// </summary>
        public event EventHandler<string> ConnectedHandler;

        /// <summary>
        /// Handler of disconnect of client
        /// </summary>
        public event EventHandler<string> DisconnectedHandler;

        /// <summary>
        /// Handler of error to send message
        /// </summary>
        public event SendMessageErrorHandler SendMessageErrorHandler;

        private IPipeServer pipeServer;
        private readonly ILogger logger;
        private readonly int timeout = 300;

        /// <summary>
        /// A null pipeServer throws here; the logger may be null.
        /// </summary>
        public Server(IPipeServer pipeServer, ILogger logger)
        {
            this.logger = logger;
            this.pipeServer = pipeServer ?? throw new ArgumentNullException(nameof(pipeServer));
        }

        /// <inheritdoc />
        public void Start()
        {
            // Subscribing before Start keeps early client connections and messages from being
            // lost.
            SubscribeToPipeServerEvents();
            pipeServer.Start();
        }

        /// <inheritdoc />
        public void Send(string clientId, string content)
        {
            try
            {
                var result = pipeServer.SendMessage(clientId, content);
                if(result.Exception != null)
                {
                    // The inner exception of the result is forwarded, or the exception itself when
                    // there is no inner one.
                    SendMessageErrorHandler?.Invoke(this, clientId, result.Exception.InnerException ?? result.Exception);
                }

                // Runs only when the result carries no exception, so a failure is reported once.
                else if (!result.Result.IsSuccess)
                {
                    SendMessageErrorHandler?.Invoke(this, clientId, new Exception(result.Result.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without its stack trace.
                logger?.Error(ex.Message);
                SendMessageErrorHandler?.Invoke(this, clientId, ex);
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            // Events are detached before stopping so that nothing is forwarded during shutdown.
            UnsubscribeFromPipeServerEvents();
            pipeServer?.Stop();
        }

        /// <summary>
        /// Subscribe BL to ipc connector events
        /// </summary>
        private void SubscribeToPipeServerEvents()
        {
            if (pipeServer == null)
            {
                return;
            }
            pipeServer.ClientConnectedEvent += PipeServer_ClientConnectedEvent;
            pipeServer.ClientDisconnectedEvent += PipeServer_ClientDisconnectedEvent;
            pipeServer.MessageReceivedEvent += PipeServer_MessageReceivedEvent;
        }

        /// <summary>
        /// Handler for MessageReceived event of PipeServer
        /// </summary>
        private void PipeServer_MessageReceivedEvent(object sender, ClientMessageReceivedEventArgs e)
        {
            // Both the client id and the full message text are written to the log.
            logger?.Info("PipeServer_MessageReceivedEvent \"" + e.ClientId + "\" \"" + e.Message + "\"");
            MessageHandler?.Invoke(e.ClientId, e.Message);
        }

        private void PipeServer_ClientDisconnectedEvent(object sender, ClientDisconnectedEventArgs e)
        {
            logger?.Info("PipeServer_ClientDisconnectedEvent \"" + e.ClientId + "\"");
            DisconnectedHandler?.Invoke(this, e.ClientId);
        }

        private void PipeServer_ClientConnectedEvent(object sender, ClientConnectedEventArgs e)
        {
            logger?.Info("PipeServer_ClientConnectedEvent \"" + e.ClientId + "\"");
            ConnectedHandler?.Invoke(this, e.ClientId);
        }

        /// <summary>
        /// Unsubscribe from pipe server events
        /// </summary>
        private void UnsubscribeFromPipeServerEvents()
        {
            if (pipeServer == null)
            {
                return;
            }
            pipeServer.ClientConnectedEvent -= PipeServer_ClientConnectedEvent;
            pipeServer.ClientDisconnectedEvent -= PipeServer_ClientDisconnectedEvent;
            pipeServer.MessageReceivedEvent -= PipeServer_MessageReceivedEvent;
        }
    }
}
