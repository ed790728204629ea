using System;
using Brarovo.Communication.Interfaces;
using Brarovo.MessageChannel.Client.Contracts;
using Brarovo.MessageChannel.Client.EventArguments;
using NLog;

namespace Brarovo.Communication.Core.Pipes
{
    /// <summary>
    /// Wraps an IPipeClient, turning its server events into plain events and logging each one.
    /// </summary>
    public class Client : IClient
    {
        /// <summary>
        /// Handler of a message recipt
        /// </summary>
        public event ReadHandler MessageHandler;

        /// <summary>
        /// Handler of connection to server established
        /// </summary>
        public event EventHandler ConnectedHandler;

        /// <summary>
        /// Handler of disconnect from server
        /// </summary>
        public event EventHandler DisconnectedHandler;

        /// <summary>
        /// Handler of error to connect to server
        /// </summary>
        public event EventHandler<ServerConnectionFailedEventArgs> ConnectionErrorHandler;

        public event EventHandler<Exception> SendMessageErrorHandler;

        private readonly ILogger logger;
        private readonly IPipeClient pipeClient;

        /// <summary>
        /// A null pipeClient throws here, so later calls can rely on it; a null logger is accepted,
        /// though most methods use it without a null check.
        /// </summary>
        public Client(IPipeClient pipeClient, ILogger logger)
        {
            this.logger = logger;
            this.pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        }

        /// <inheritdoc />
        public void Start()
        {
            // Handlers are attached before Start so that a connection or message raised during
            // start-up is not missed.
            SubscribeToPipeConnectorEvents();
            // Start is given 1000, a value passed straight to the pipe client.
            pipeClient.Start(1000);
        }

        /// <summary>
        /// Failures are never thrown to the caller; they are reported only through
        /// SendMessageErrorHandler.
        /// </summary>
        public void Send(string message)
        {
            // The full message text is written to the log before sending.
            logger.Info($"message is \"{message}\"");
            try
            {
                var result = pipeClient?.SendMessage(message);
                // When the result carries an exception, its inner exception is passed on,
                // or the exception itself when there is no inner one.
                if(result.Exception != null)
                {
                    SendMessageErrorHandler?.Invoke(this, result.Exception.InnerException ?? result.Exception);
                    return;
                }

                // This check runs only when no exception was reported above.
                if (!result.Result.IsSuccess)
                {
                    SendMessageErrorHandler?.Invoke(this, new Exception(result.Result.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "Error sending message to client");
                SendMessageErrorHandler?.Invoke(this, ex);
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            // Handlers are detached first so that events raised while stopping are not forwarded.
            UnsubscribeToPipeConnectorEvents();
            pipeClient?.Stop();
        }

        /// <summary>
        /// Subscribe BL to ipc connector events
        /// </summary>
        private void SubscribeToPipeConnectorEvents()
        {
            if (pipeClient == null)
            {
                return;
            }
            pipeClient.ServerMessageReceivedEvent += MessageReceivedEventHandler;
            pipeClient.ServerConnectedEvent += ServerConnectedEventHandler;
            pipeClient.ServerDisconnectedEvent += ServerDisconnectedEventHandler;
            pipeClient.ServerConnectionFailedEvent += ServerConnectionFailedHandler;
        }


        /// <summary>
        /// Handler for ServerConnectionFailed event of pipe client
        /// </summary>
        private void ServerConnectionFailedHandler(
            object sender,
            ServerConnectionFailedEventArgs e)
        {
            // The attempt number and exception message go to the log; the original sender is
            // passed on rather than this instance.
            logger.Info("[LightningBusinessLogic:ServerConnectionFailedHandler] Server connection attempt {AttemptNumber} failed: {ExceptionMessage}.", e.AttemptNumber, e.Exception?.Message);
            ConnectionErrorHandler?.Invoke(sender, e);
        }

        /// <summary>
        /// Handler for ServerDisconnected event of pipe client
        /// </summary>
        private void ServerDisconnectedEventHandler(object sender, ServerDisconnectedEventArgs e)
        {
            logger.Info("[LightningBusinessLogic:ServerDisconnectedEventHandler] Server is disconnected");
            DisconnectedHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Handler for ServerConnected event of pipe client
        /// </summary>
        private void ServerConnectedEventHandler(object sender, ServerConnectedEventArgs e)
        {
            logger.Info("[LightningBusinessLogic:ServerConnectedEventHandler] Server is connected.");
            ConnectedHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Handler for ServerMessageReceived event of pipe client
        /// </summary>
        private void MessageReceivedEventHandler(object sender, ServerMessageReceivedEventArgs e)
        {
            // The message is logged as a structured property before subscribers see it.
            logger.Info("[Client:MessageReceivedEventHandler] Message is Received. {@Message}", e.Message);
            MessageHandler?.Invoke(e.Message);
        }

        /// <summary>
        /// Unsubscribe BL to ipc connector events
        /// </summary>
        private void UnsubscribeToPipeConnectorEvents()
        {
            pipeClient.ServerMessageReceivedEvent -= MessageReceivedEventHandler;
            pipeClient.ServerConnectedEvent -= ServerConnectedEventHandler;
            pipeClient.ServerDisconnectedEvent -= ServerDisconnectedEventHandler;
            pipeClient.ServerConnectionFailedEvent -= ServerConnectionFailedHandler;
        }
    }
}
