/*
 * Turns remote-control requests for a KVS terminal into text commands, sends them out through one
 * event, and reports the terminal's identity and loading status. Each command method logs its
 * intent, builds a RemoteOperationEventArgs whose Command is an IdOperations value (for some
 * commands with a suffix), and raises RemoteOperationEvent. The class does not carry out any
 * command itself, so nothing happens unless a handler is subscribed. Identity comes from
 * constructor values, plugin settings and the host terminal, and loading status comes from a
 * callback. All fields are set once in the constructor.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.RemoteControl.Contracts;
using System;
using System.Threading.Tasks;
using Common = Brarovo.Front.Api.RemoteControl.Common;
using RemoteModels = Brarovo.Front.Api.RemoteControl.Models;

namespace Brarovo.Front.Api.LightningKVS.Services.Instance
{
    /// <summary>
    /// Обработчик удаленных операций
    /// </summary>
    public class RemoteOperationsProvider : IRemoteOperationsKvs
    {
        /// <summary>
        /// Source of the host terminal, which is fetched again on every GetTerminalInfo call rather
        /// than cached.
        /// </summary>
        private readonly IOperationService operationService;
        private readonly ILog logger;
        /// <summary>
        /// Read on each GetTerminalInfo call, so IsActive reflects PluginEnabled as it is at that
        /// moment.
        /// </summary>
        private readonly ISettingsKvs settingsPlugin;
        private readonly int moduleId;
        private readonly string terminalCode;
        /// <summary>
        /// Optional prefix for the reported terminal name; null, empty or whitespace means no
        /// prefix.
        /// </summary>
        private readonly string terminalNameFromRouting;
        /// <summary>
        /// Callback that takes a timeout and returns a status string; this class adds no timeout
        /// handling of its own.
        /// </summary>
        private readonly Func<int, Task<string>> getTerminalStatus;

        /// <summary>
        /// Создает обработчик удаленных операций
        /// </summary>
        public RemoteOperationsProvider(IOperationService operationService,
            ISettingsKvs settingsPlugin,
            ILog logger,
            string terminalCode,
            string terminalNameFromRouting,
            int moduleId,
            Func<int, Task<string>> getTerminalStatus)
        {
            // Arguments are stored without null checks, so a null dependency fails only later,
            // when a method first uses it.
            this.operationService = operationService;
            this.settingsPlugin = settingsPlugin;
            this.logger = logger;
            this.moduleId = moduleId;
            this.terminalCode = terminalCode;
            this.terminalNameFromRouting = terminalNameFromRouting;
            this.getTerminalStatus = getTerminalStatus;
        }

        /// <summary>
        /// The only channel through which commands leave this class. Handlers run synchronously on
        /// the caller's thread, and an exception from a handler propagates back to the caller of
        /// the command method.
        /// </summary>
        public event EventHandler<RemoteOperationEventArgs> RemoteOperationEvent;

        public RemoteModels.PartialPluginInfo GetTerminalInfo()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(GetTerminalInfo)}] Getting terminal info.");
            // The result is used for Name and Id without a null check.
            var terminal = operationService.GetHostTerminal();
            // TerminalName example: a routing name "Hot" and a host terminal named "T1" give "Hot
            // on T1", while a blank routing name gives "on T1". RegisteredExternalOperation
            // combines the host terminal Id, the KVS plugin type and the terminal code.
            return new RemoteModels.PartialPluginInfo
            {
                IsActive = settingsPlugin.PluginSettings.PluginEnabled,
                ModuleId = moduleId,
                TerminalCode = terminalCode,
                TerminalMode = "KVS",
                TerminalName = string.IsNullOrWhiteSpace(terminalNameFromRouting) ? $"on {terminal.Name}" : $"{terminalNameFromRouting} on {terminal.Name}",
                RegisteredExternalOperation = Common.Utils.GetUniqueOperationNameWithTerminalCode(terminal.Id, RemoteModels.PluginType.KVS, terminalCode)
            };
        }

        public void ServeCellN(int cellNumber)
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ServeCellN)}] Trying to serve cell {cellNumber}.");
            // The cell number is appended directly to the ServeCellN id with no separator, so cell
            // 3 yields that id followed by "3". The number is not range-checked, and a negative
            // value keeps its minus sign in the command.
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ServeCellN}{cellNumber}"
            };
            // With no subscribers the null-conditional call skips the invoke, and the command is
            // dropped without any error.
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void MoveToLeftCell()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(MoveToLeftCell)}] Trying to move to left cell.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.MoveCellLeft}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void MoveToRightCell()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(MoveToRightCell)}] Trying to move to right cell.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.MoveCellRight}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void Zoom()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(Zoom)}] Trying to change zoom.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.Zoom}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ParkOrder()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ParkOrder)}] Trying to park order.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ParkOrder}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void GetLastOrderFromHistory()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(GetLastOrderFromHistory)}] Trying to get last from history.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.LastFromHistory}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ServeCurrentCell()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ServeCurrentCell)}] Trying to serve current cell.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ServeCurrentCell}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ReturnFirstCell()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ReturnFirstCell)}] Trying to return first cell.");
            // ReturnFirstCell, like the other parameterless commands, sends the bare IdOperations
            // value with nothing appended.
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ReturnFirstCell}"
            };

            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void TerminalOn()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(TerminalOn)}] Trying to terminal on.");
            // TerminalOn and TerminalOff share one id and differ only by " true" or " false" after
            // a space, unlike the touchscreen pair, which uses two separate ids.
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.TerminalOnOff} true"
            };

            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void TerminalOff()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(TerminalOff)}] Trying to terminal off.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.TerminalOnOff} false"
            };

            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void TouchscreenOn()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(TouchscreenOn)}] Trying to touchscreen on.");
            // Touchscreen state uses its own id for each direction instead of a flag argument.
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.TouchscreenOn}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void TouchscreenOff()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(TouchscreenOff)}] Trying to touchscreen off.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.TouchscreenOff}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ScrollParked()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ScrollParked)}] Trying to scroll parked.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ScrollParked}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ServeParked()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ServeParked)}] Trying to serve parked.");
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ServeParked}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public void ServeAll()
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.{nameof(ServeAll)}] Trying to serve all.");
            // ServeAll sends a single command. Any looping over cells is left to the handler.
            var eventArgs = new RemoteOperationEventArgs()
            {
                Command = $"{IdOperations.ServeAll}"
            };
            RemoteOperationEvent?.Invoke(this, eventArgs);
        }

        public async Task<string> GetTerminalLoadingStatusAsync(int timeout)
        {
            // The timeout is passed on unchanged. The log tag names the method without its Async
            // suffix.
            logger.Info($"[{nameof(RemoteOperationsProvider)}.GetTerminalLoadingStatus] Trying to get loading status with timeout {timeout}.");
            // Exceptions from the callback, including a timeout the callback reports by throwing,
            // reach the caller through this await. A null callback throws here.
            return await getTerminalStatus(timeout);
        }
    }
}
