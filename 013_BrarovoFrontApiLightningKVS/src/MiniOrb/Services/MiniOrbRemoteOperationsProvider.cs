/*
 * Answers remote-control queries for one ORB-mode terminal, using the module id, terminal code and
 * name fixed at construction. GetTerminalInfo combines these with the plugin's enabled flag and
 * the host terminal from the operation service. GetTerminalLoadingStatusAsync hands the query to
 * the status function supplied by the creator.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.RemoteControl.Common;
using Brarovo.Front.Api.RemoteControl.Contracts;
using Brarovo.Front.Api.RemoteControl.Models;

namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services;
public class MiniOrbRemoteOperationsProvider : IRemoteOperationsMiniOrb
{
    private readonly IOperationService operationService;
    private readonly ILog logger;
    private readonly Func<int, Task<string>> getTerminalStatus;
    private readonly ISettingsKvs settingsPlugin;
    private readonly int moduleId;
    private readonly string terminalCode;
    private readonly string terminalName;

    public MiniOrbRemoteOperationsProvider(IOperationService operationService,
        ISettingsKvs settingsPlugin, ILog logger, string terminalCode, string terminalName, int moduleId, Func<int,Task<string>> getTerminalStatus)
    {
        this.operationService = operationService;
        this.settingsPlugin = settingsPlugin;
        this.logger = logger;
        this.moduleId = moduleId;
        this.terminalCode = terminalCode;
        this.terminalName = terminalName;
        this.getTerminalStatus = getTerminalStatus;
    }

    /// <summary>
    /// The host terminal is fetched on each call. With terminalName "Orb1" and host "POS" the name
    /// is "Orb1 on POS"; an empty or whitespace name gives "on POS". The registered operation name
    /// is built from the host id, the Orb plugin type and the terminal code.
    /// </summary>
    public PartialPluginInfo GetTerminalInfo()
    {
        logger.Info($"[{nameof(MiniOrbRemoteOperationsProvider)}.{nameof(this.GetTerminalInfo)}] Getting terminal info.");

        var hostTerminal = operationService.GetHostTerminal();
        return new PartialPluginInfo
        {
            IsActive = settingsPlugin.PluginSettings.PluginEnabled,
            ModuleId = moduleId,
            TerminalCode = terminalCode,
            TerminalMode = "ORB",
            TerminalName =
                string.IsNullOrWhiteSpace(terminalName)
                    ? $"on {hostTerminal.Name}"
                    : terminalName + " on " + hostTerminal.Name,
            RegisteredExternalOperation = Utils.GetUniqueOperationNameWithTerminalCode(hostTerminal.Id,
                PluginType.Orb, terminalCode)
        };
    }

    /// <summary>
    /// The timeout is passed unchanged to the injected function, which defines its meaning and the
    /// returned status text.
    /// </summary>
    public async Task<string> GetTerminalLoadingStatusAsync(int timeout)
    {
        logger.Info($"[{nameof(MiniOrbRemoteOperationsProvider)}.GetTerminalLoadingStatus] Trying to get loading status with timeout {timeout}.");
        
        return await getTerminalStatus.Invoke(timeout);
    }
}
