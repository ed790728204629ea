using System;

namespace Brarovo.Communication.Interfaces
{
    /// <summary>
    /// Receives a message together with the identifier of the terminal that sent it.
    /// </summary>
    public delegate void ReadClientMessageHandler(string clientId, string message);
    /// <summary>
    /// Gives the sender, the target client and the cause of a failed send.
    /// </summary>
    public delegate void SendMessageErrorHandler(object sender, string clientId, Exception exception);

    public interface IServer
    {
        void Start();
        void Stop();
        void Send(string clientId, string content);

        /// <summary>
        /// Handler of read message from client
        /// </summary>
        event ReadClientMessageHandler MessageHandler;

        /// <summary>
        /// Handler of connection of client
        /// </summary>
        event EventHandler<string> ConnectedHandler;
        /// <summary>
        /// Raised with the identifier of the terminal that disconnected.
        /// </summary>
        event EventHandler<string> DisconnectedHandler;

        /// <summary>
        /// Handler of error to send message
        /// </summary>
        event SendMessageErrorHandler SendMessageErrorHandler;
    }
}
