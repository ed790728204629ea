/*
 * Holds the latest fiscal state in memory and persists it through DBOperationsQueue. At
 * construction the stored record with the greatest date becomes State. Update then reuses that
 * record's Id, so later changes overwrite the same row instead of adding rows. ClearData deletes
 * every stored record whose date is not the maximum.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase
{
    public class FiscalStateCashService : IFiscalStateCashService
    {
        private readonly IFiscalStateRepository fiscalStateRepository;

        private readonly ILog logger;

        private readonly DBOperationsQueue dbOperationsQueue;


        /// <summary>
        /// Получает последний статус фискализации.
        /// </summary>
        public FiscalState State { get; private set; }



        public FiscalStateCashService(IFiscalStateRepository fiscalStateRepository, ILog logger, DBOperationsQueue dbOperationsQueue)
        {
            this.fiscalStateRepository = fiscalStateRepository ?? throw new ArgumentNullException(nameof(fiscalStateRepository));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbOperationsQueue = dbOperationsQueue ?? throw new ArgumentNullException(nameof(dbOperationsQueue));
            // If the repository is empty or the read fails, State stays null and the first Update
            // inserts a row.
            LoadData();
        }



        private void LoadData()
        {
            try
            {
                var allFiscalStates = fiscalStateRepository.GetAll().ToList();
                if (!allFiscalStates.Any())
                {
                    return;
                }

                var maxFiscalStateTime = allFiscalStates.Max(fiscalState => fiscalState.date);

                // Several records can share the maximum date; FirstOrDefault takes the first of
                // them in repository order.
                var fiscalState = allFiscalStates.FirstOrDefault(fiscalState => fiscalState.date == maxFiscalStateTime);

                if (fiscalState == null)
                {
                    return;
                }

                State = fiscalState;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }


        /// <inheritdoc />
        public void Update(FiscalState state)
        {
            if (State != null)
            {
                // Copying the current Id makes the incoming state target the existing row and
                // keeps the Id out of the CompareTo check below.
                if (state.Id != State.Id)
                {
                    state.Id = State.Id;
                }
                // An equal state means no write, and State keeps its current object.
                if(State.CompareTo(state) == 0) return;

                // A state with no creation time gets the current time before it is saved.
                if (state.TimeCreated == default)
                {
                    state.TimeCreated = DateTime.Now;
                }

                dbOperationsQueue.EnqueueOperationTask(() =>
                {
                    fiscalStateRepository.Update(state);
                });
                // State changes at once, while the repository Update runs later on the queue.
                State = state;


            }
            else
            {
                // With no state loaded yet, the first one is inserted as given, with its own Id
                // and TimeCreated.
                dbOperationsQueue.EnqueueOperationTask(() =>
                {
                    fiscalStateRepository.Insert(state);
                });
                State = state;
            }
        }
        
        /// <inheritdoc />
        public void ClearData()
        {
            dbOperationsQueue.EnqueueOperationTask(() =>
            {

                var allFiscalState = fiscalStateRepository.GetAll().ToList();
                if (!allFiscalState.Any())
                {
                    return;
                }

                var maxFiscalStateTime = allFiscalState.Max(fiscalState => fiscalState.date);

                // All rows sharing the newest date survive: with dates d1 < d2 and two rows at d2,
                // only the d1 row is deleted.
                var filteredFiscalState = allFiscalState.Where(r => r.date != maxFiscalStateTime).ToList();
                if (!filteredFiscalState.Any())
                {
                    return;
                }

                var ids = filteredFiscalState.Select(r => r.Id).ToList();

                logger.Info("[FiscalStateCashService.ClearData] Starting Delete()...");
                var deletedRows = fiscalStateRepository.BulkDelete(ids);
                logger.Info($"[FiscalStateCashService.ClearData] Finished Delete(). Deleted {deletedRows} records.");
            });
        }

    }
}
