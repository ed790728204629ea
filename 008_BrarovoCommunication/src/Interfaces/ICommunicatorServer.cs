namespace Brarovo.Communication.Interfaces
{
    /// <summary>
    /// Interface for sending message: from the server to client.
    /// </summary>
    public interface ICommunicatorServer : ICommunicatorService
    {
        /// <summary>
        /// Sends message to client (FrontOffice)
        /// </summary>
        /// <param name="clientId"> client identifier</param>
        /// <param name="message"> message text</param>
        void Send(string clientId, string message);
    }
}
