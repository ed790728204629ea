/*
 * Contract for a disposable client that can be started and sends message text.
 */
using System;

namespace Brarovo.Communication.Interfaces
{
    public interface IQueueClient : IDisposable
    {
        void Start();
    
        void Send(string message);
    }
}
