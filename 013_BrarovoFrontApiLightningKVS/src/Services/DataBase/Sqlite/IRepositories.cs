/*
 * Declares typed Sqlite repository interfaces for OrderInfoCashed, BumpInfoData, BumpStates and
 * FiscalState. None adds members to ISqliteRepository, so each entity simply gets its own distinct
 * type.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    // The repository of each stored entity.

    public interface IOrderInfoRepository : ISqliteRepository<OrderInfoCashed>
    {
    }

    public interface IBumpInfoRepository : ISqliteRepository<BumpInfoData>
    {
    }

    public interface IBumpStatesRepository : ISqliteRepository<BumpStates>
    {
    }

    public interface IFiscalStateRepository : ISqliteRepository<FiscalState>
    {
    }
}
