/*
 * Disposable service that returns a FiscalState for a terminal name and pushes changes through
 * FiscalStateUpdated, with Init and a test hook.
 */
using System;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public delegate void FiscalStateUpdatedEventHandler(FiscalState state);
    public interface IFiscalStateService : IDisposable {
        event FiscalStateUpdatedEventHandler FiscalStateUpdated;
        FiscalState GetFiscalState(string terminalName);
        void FiscalStateUpdateForTests();
        void Init();
    }
}
