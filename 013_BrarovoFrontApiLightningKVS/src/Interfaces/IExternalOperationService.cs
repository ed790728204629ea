/*
 * Disposable contract for calling named external operations with a string request and a typed
 * result, and for raising MainTerminalConnected with a MainTerminalDto.
 */
using System;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public delegate void MainTerminalConnected(MainTerminalDto mainTerminal);

    public interface IExternalOperationService : IDisposable {
        event MainTerminalConnected MainTerminalConnected;
        void Init();
        bool SetTerminal();
        /// <summary>
        /// T must be a reference type.
        /// </summary>
        T CallExternalOperation<T>(string operationName, string request, int moduleId, string serviceName)
            where T : class;
    }
}
