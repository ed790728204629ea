/*
 * Declares a disposable service that reads fiscal state by terminal name and raises
 * FiscalStateUpdated, whose handler receives a FiscalState.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public delegate void FiscalStateUpdatedEventHandler(FiscalState state);

    public interface IFiscalStateService : IDisposable
    {
        event FiscalStateUpdatedEventHandler FiscalStateUpdated;

        FiscalState GetFiscalState(string terminalName);
        void FiscalStateUpdateForTests();
        void Init();
    }
}
