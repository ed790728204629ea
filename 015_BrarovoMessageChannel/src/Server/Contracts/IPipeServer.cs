/*
 * Contract for a named-pipe server: start and stop listening, send text to a client chosen by id,
 * and raise events for connections, disconnections and received messages.
 */
namespace Brarovo.MessageChannel.Server.Contracts {

    using System;
    using EventArguments;
    using System.Threading.Tasks;
    using Shared.Models;

    public interface IPipeServer {

        void Start();
        void Stop();

        Task<TaskResult> SendMessage(string clientId, string message);

        event EventHandler<ClientMessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

    }

}
