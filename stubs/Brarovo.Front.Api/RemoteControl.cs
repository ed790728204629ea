// Stand-in for the remote-control client the plug-in registers its operations with (not
// available, and no remote-control server is rebuilt here): a plain stand-in that keeps what is
// registered and calls nothing. Only the members the plug-in calls.
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.RemoteControl.Contracts;
using Brarovo.Front.Api.RemoteControl.Models;

namespace Brarovo.Front.Api.RemoteControl.Models
{
    /// <summary>
    /// The kind of terminal an operation belongs to; the plug-in spells the screens two ways.
    /// </summary>
    public enum PluginType
    {
        Kvs,
        KVS = Kvs,
        Orb,
        MiniOrb = Orb
    }

    public class PartialPluginInfo
    {
        public bool IsActive { get; set; }
        public int ModuleId { get; set; }
        public string TerminalCode { get; set; }
        public string TerminalMode { get; set; }
        public string TerminalName { get; set; }
        public string RegisteredExternalOperation { get; set; }
    }
}

namespace Brarovo.Front.Api.RemoteControl.Contracts
{
    public interface IRemoteOperations
    {
        PartialPluginInfo GetTerminalInfo();

        Task<string> GetTerminalLoadingStatusAsync(int timeout);
    }

    public interface IRemoteOperationsKvs : IRemoteOperations
    {
    }

    public interface IRemoteOperationsMiniOrb : IRemoteOperations
    {
    }

    public interface ITerminalLoadingStatus
    {
        string StepName { get; set; }
        string StepText { get; set; }
        string StepColor { get; set; }
        string[] Message { get; set; }
    }
}

namespace Brarovo.Front.Api.RemoteControl.Common
{
    public static class Utils
    {
        public static string GetUniqueOperationNameWithTerminalCode(Guid terminalId, PluginType pluginType, string terminalCode) =>
            $"{terminalId}.{pluginType}.{terminalCode}";
    }
}

namespace Brarovo.Front.Api.RemoteControl.Client
{
    public class RemoteClient : IDisposable
    {
        public RemoteClient(PluginType pluginType, string terminalCode)
        {
            PluginType = pluginType;
            TerminalCode = terminalCode;
        }

        public PluginType PluginType { get; }

        public string TerminalCode { get; }

        public IRemoteOperations Operations { get; private set; }

        public void RegisterOperations(IRemoteOperations operations) => Operations = operations;

        public void Dispose() => Operations = null;
    }
}
