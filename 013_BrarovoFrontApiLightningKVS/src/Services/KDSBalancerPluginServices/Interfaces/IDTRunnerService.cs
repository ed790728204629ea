/*
 * Declares a disposable source of terminal status change events carrying a bool.
 */
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.KDSBalancerPluginServices.Interfaces
{
    public interface IDTRunnerService : IDisposable
    {
        event EventHandler<bool> OnTerminalStatusChanged;
    }
}
