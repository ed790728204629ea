namespace Brarovo.Communication.Interfaces
{
    /// <summary>
    /// Interface for sending message from the client to server.
    /// </summary>
    public interface ICommunicatorClient : ICommunicatorService
    {
        /// <summary>
        /// Sends message to server
        /// </summary>
        /// <param name="message"> message text</param>
        void Send(string message);
    }
}
