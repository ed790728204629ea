/*
 * Disposable contract that exposes only a boolean terminal status change event.
 */
using System;
using System.Net.Sockets;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IDTRunnerService : IDisposable {
        event EventHandler<bool> OnTerminalStatusChanged;
    }
}
