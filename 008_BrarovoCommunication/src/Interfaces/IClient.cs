using System;
using Brarovo.MessageChannel.Client.EventArguments;

namespace Brarovo.Communication.Interfaces
{
    /// <summary>
    /// Receives one message text from the server.
    /// </summary>
    public delegate void ReadHandler(string message);

    /// <summary>
    /// Terminal side of the channel: one server, messages with no address.
    /// </summary>
    public interface IClient
    {
        void Start();
        void Stop();
        void Send(string message);

        /// <summary>
        /// Handler of connection to server
        /// </summary>
        event EventHandler ConnectedHandler;

        /// <summary>
        /// Handler of read message from server
        /// </summary>
        event ReadHandler MessageHandler;

        /// <summary>
        /// Handler of disconnect from server
        /// </summary>
        event EventHandler DisconnectedHandler;

        /// <summary>
        /// Handler of connection error to server
        /// </summary>
        event EventHandler<ServerConnectionFailedEventArgs> ConnectionErrorHandler;

        /// <summary>
        /// Raised with the cause whenever sending to the server fails.
        /// </summary>
        event EventHandler<Exception> SendMessageErrorHandler;
    }
}
