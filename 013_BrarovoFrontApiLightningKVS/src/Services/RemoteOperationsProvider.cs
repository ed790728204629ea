/*
 * Turns remote-control requests for a kitchen video terminal into command strings raised through
 * RemoteOperationEvent, and reports this terminal's identity for registration. Each operation
 * method logs, builds a command from an IdOperations constant and invokes the event synchronously
 * on the caller's thread. Subscribers do the actual work, and their exceptions reach the caller.
 * GetTerminalInfo combines the injected settings, module id and terminal code with the host
 * terminal, which it fetches from the operation service at call time. The loading-status query is
 * passed straight to a delegate supplied by the constructor.
 */
using System;

using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Interfaces;
using Brarovo.Front.Api.RemoteControl.Common;
using Brarovo.Front.Api.RemoteControl.Contracts;
using Brarovo.Front.Api.RemoteControl.Models;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    using System.Threading.Tasks;

    /// <summary>
    /// Предоставляет доступ к методам УТ КДС
    /// </summary>
    public class RemoteOperationsProvider : IRemoteOperationsKvs
    {
        /// <summary>
        /// Класс, обеспечивающий запуск метода с интервалом
        /// </summary>
        private readonly IOperationService operationService;

        /// <summary>
        /// Класс, обеспечивающий запись логов
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Настройки плагина
        /// </summary>
        private readonly ISettingsKvs settingsPlugin;

        /// <summary>
        /// Id модуля
        /// </summary>
        private readonly int moduleId;

        /// <summary>
        /// Код терминала из настроек
        /// </summary>
        private readonly string terminalCode;

        /// <summary>
        /// Имя терминала из конфигурации маршрутов
        /// </summary>
        private readonly string terminalNameFromRouting;

        /// <summary>
        /// Delegate that produces the terminal loading status for a given timeout;
        /// GetTerminalLoadingStatusAsync awaits it and returns its string unchanged.
        /// </summary>
        private readonly Func<int, Task<string>> getTerminalStatus;

        /// <summary>
        /// Создает экземпляр класса RemoteOperationsProvider
        /// </summary>
        /// <param name="operationService">Класс, обеспечивающий запуск метода с интервалом</param>
        /// <param name="settingsPlugin">Настройки плагина</param>
        /// <param name="logger">Журнал</param>
        /// <param name="terminalCode">Код терминала из KvsSettings</param>
        /// <param name="terminalNameFromRouting">Имя терминала конфигурации маршрутов</param>
        /// <param name="moduleId">id модуля</param>
        public RemoteOperationsProvider(
            IOperationService operationService,
            ISettingsKvs settingsPlugin,
            ILog logger,
            string terminalCode,
            string terminalNameFromRouting,
            int moduleId,
            Func<int, Task<string>> getTerminalStatus)
        {
            // Dependencies are stored as given. operationService and settingsPlugin are read on
            // every GetTerminalInfo call, and getTerminalStatus on every status request, so each
            // must be non-null by the time it is used.
            this.operationService = operationService;
            this.settingsPlugin = settingsPlugin;
            this.logger = logger;
            this.moduleId = moduleId;
            this.terminalCode = terminalCode;
            this.terminalNameFromRouting = terminalNameFromRouting;
            this.getTerminalStatus = getTerminalStatus;
        }

        /// <summary>
        /// Событие удаленной операции
        /// </summary>
        public event EventHandler<RemoteOperationEventArgs> RemoteOperationEvent;

        /// <summary>
        /// Получает информацию о терминале
        /// </summary>
        /// <returns>Информация о терминале</returns>
        public PartialPluginInfo GetTerminalInfo()
        {
            logger.Info("[RemoteOperationsProvider.GetTerminalInfo] Getting terminal info.");

            // The host terminal is fetched on each call rather than cached, so the name and id in
            // the result reflect the current host.
            var terminal = operationService.GetHostTerminal();
            // TerminalName example: routing name "Bar" on host "POS1" gives "Bar on POS1", while a
            // null, empty or whitespace routing name gives just "on POS1".
            // RegisteredExternalOperation is derived from the host terminal id, the Kvs plugin
            // type and the terminal code.
            var info = new PartialPluginInfo
            {
                IsActive = settingsPlugin.PluginSettings.PluginEnabled,
                ModuleId = moduleId,
                TerminalCode = terminalCode,
                TerminalMode = "KVS",
                TerminalName = string.IsNullOrWhiteSpace(terminalNameFromRouting) ? "on " + terminal.Name : terminalNameFromRouting + " on " + terminal.Name,
                RegisteredExternalOperation = Utils.GetUniqueOperationNameWithTerminalCode(terminal.Id, PluginType.Kvs, terminalCode)
            };

            return info;
        }

        /// <summary>
        /// Событие обработки удаленной операции - обслужить N-ную ячейку
        /// </summary>
        /// <param name="cellNumber">Номер ячейки</param>
        public void ServeCellN(int cellNumber)
        {
            logger.Info($"[RemoteOperationsProvider.ServeCellN] Trying to serve cell {cellNumber}.");
            // The cell number is appended directly after the ServeCell constant with no separator,
            // so for cell 3 the command ends in "3". If nothing is subscribed, the
            // null-conditional invoke does nothing and only the log line records the request.
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs{ Command = $"{IdOperations.ServeCell}{cellNumber}" });
        }

        public void MoveToLeftCell()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to move to left cell.");
            // Parameterless operations such as this one send only the IdOperations constant, so a
            // handler can identify them by exact value.
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs{ Command = $"{IdOperations.MoveToLeftCell}" });
        }

        public void MoveToRightCell()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to move to right cell.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs{ Command = $"{IdOperations.MoveToRightCell}" });
        }

        /// <summary>
        /// Событие обработки удаленной операции - изменить масштаб
        /// </summary>
        public void Zoom()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to change zoom.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.Zoom}" });
        }

        /// <summary>
        /// Событие обработки удаленной операции - запарковать заказ
        /// </summary>
        public void ParkOrder()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to park order.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.Park}" });
        }

        public void GetLastOrderFromHistory()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to get last from history.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.GetLastOrderFromHistory}" });
        }

        /// <summary>
        /// Событие обработки удаленной операции - обслужить текущую открытую ячейку
        /// </summary>
        public void ServeCurrentCell()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to serve current cell.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.ServeCurrentCell}" });
        }

        public void ReturnFirstCell()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to return first cell.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.ReturnFirstCell}" });
        }

        public void TerminalOn()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to terminal on.");
            // Terminal on and off share the TerminalOn constant and carry the state as a
            // space-separated " true" or " false" suffix, so a handler must read the flag rather
            // than match the whole string.
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.TerminalOn} true" });
        }

        public void TerminalOff()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to terminal off.");
            // Same constant as TerminalOn, with the " false" suffix instead of " true".
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.TerminalOn} false" });
        }

        public void TouchscreenOn()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to touchscreen on.");
            // Unlike the terminal pair, the touchscreen pair uses two separate constants and no
            // argument.
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.TouchscreenOn}" });
        }

        public void TouchscreenOff()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to touchscreen off.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.TouchscreenOff}" });
        }

        public void ScrollParked()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to scroll parked.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.ScrollParked}" });
        }

        public void ServeParked()
        {
            logger.Info("[RemoteOperationsProvider.ServeCellN] Trying to serve parked.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.ServeParked}" });
        }

        /// <summary>
        /// Событие обработки удаленной операции - обслужить все ячейки
        /// </summary>
        public void ServeAll()
        {
            logger.Info("[RemoteOperationsProvider.ServeAll] Trying to serve all.");
            RemoteOperationEvent?.Invoke(this, new RemoteOperationEventArgs { Command = $"{IdOperations.ServeAll}" });
        }

        public async Task<string> GetTerminalLoadingStatusAsync(int timeout)
        {
            logger.Info($"[{nameof(RemoteOperationsProvider)}.GetTerminalLoadingStatus]" +
                        $" Trying to get loading status with timeout {timeout}.");

            // The timeout is passed through unchanged; the delegate decides its unit and what
            // happens when it elapses, and any exception it throws surfaces from this await.
            return await getTerminalStatus(timeout);
        }
    }
}
