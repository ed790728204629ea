using System.Threading.Tasks;
using Brarovo.Front.Api.LightningKVS.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb;

/// <summary>
/// One order board terminal, as MessageProcessor drives it.
/// </summary>
public interface IMiniOrbPluginInstance : IPluginInstance
{
    void AbortProcessing();

    Task<string> GetTerminalLoadingStatusAsync(int timeout);
}
