/*
 * Declares a disposable service that raises MainTerminalConnected with a MainTerminalDto, returns
 * a bool from SetTerminal and returns an ITerminal from GetTerminal.
 */
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using System;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public delegate void MainTerminalConnected(MainTerminalDto mainTerminal);

    public interface IMainTerminalService : IDisposable
    {
        void Init();
        event MainTerminalConnected MainTerminalConnected;
        bool SetTerminal();
        ITerminal GetTerminal();
    }
}
