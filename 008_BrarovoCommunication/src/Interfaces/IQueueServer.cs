/*
 * Contract for a disposable server that can be started and sends message text to a client chosen
 * by its identifier.
 */
using System;

namespace Brarovo.Communication.Interfaces
{
    public interface IQueueServer : IDisposable
    {
        void Send(string clientId, string message);

        void Start();
    }
}
