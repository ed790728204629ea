/*
 * Shared contract of the single-connection client and the failover connector: start with a connect
 * timeout, stop, send, and observe four events. Calls made through this interface use its default
 * of 1000 ms, not the implementations' own defaults.
 */
using Brarovo.MessageChannel.Client.EventArguments;
using Brarovo.MessageChannel.Shared.Models;
using System;
using System.Threading.Tasks;

namespace Brarovo.MessageChannel.Client.Contracts
{
    public interface IPipeClient
    {
        bool Start(int tryConnectTimeout = 1000);

        void Stop();

        Task<TaskResult> SendMessage(string message);

        event EventHandler<ServerMessageReceivedEventArgs> ServerMessageReceivedEvent;
        event EventHandler<ServerConnectedEventArgs> ServerConnectedEvent;
        event EventHandler<ServerDisconnectedEventArgs> ServerDisconnectedEvent;
        event EventHandler<ServerConnectionFailedEventArgs> ServerConnectionFailedEvent;
    }
}
