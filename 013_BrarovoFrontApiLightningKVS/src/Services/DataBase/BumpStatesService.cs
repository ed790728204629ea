/*
 * Caches per-order bump states in a ConcurrentDictionary and persists changes through
 * DBOperationsQueue: the cache changes at once, the repository Insert, Update or BulkDelete runs
 * later. Nothing is loaded at construction; LoadData runs only when UpdateFiscalStateDate gets a
 * non-null date, and then keeps in memory only states created or modified after that date. Get
 * falls back to the repository and caches what it finds, and InsertState uses it to choose between
 * inserting and updating. ClearData deletes old rows using the fiscal date, or a fixed number of
 * days when no date is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase
{
    public class BumpStatesService : IBumpStatesService
    {
        private readonly IBumpStatesRepository bumpStatesRepository;

        private readonly ILog logger;

        private readonly DBOperationsQueue dbOperationsQueue;

        /// <summary>
        /// Days kept by ClearData when no fiscal date has been set.
        /// </summary>
        private const int KeepDataInDatabaseDays = 3;

        /// <summary>
        /// Получает или задает все стейты Bump.
        /// </summary>
        public ConcurrentDictionary<Guid, BumpStates> States { get; set; }
        
        /// <summary>
        /// Получает дату последней фискализации.
        /// </summary>
        public DateTime? FiscalStateDate { get; private set; }

        
        public BumpStatesService(IBumpStatesRepository bumpStatesRepository, ILog logger, DBOperationsQueue dbOperationsQueue)
        {
            this.bumpStatesRepository = bumpStatesRepository ?? throw new ArgumentNullException(nameof(bumpStatesRepository));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbOperationsQueue = dbOperationsQueue ?? throw new ArgumentNullException(nameof(dbOperationsQueue));
            States = new ConcurrentDictionary<Guid, BumpStates>();
        }



        private void LoadData()
        {
            try
            {
                var allInfos = bumpStatesRepository.GetAll().ToList();
                // An empty repository leaves States unchanged.
                if (!allInfos.Any())
                {
                    return;
                }
                
                
                
                if (FiscalStateDate != null)
                {
                    // A state counts as actual when TimeCreated or TimeModified is later than
                    // FiscalStateDate; with the fiscal date 6 hours ago, a state created 20 hours
                    // ago but modified 2 hours ago is kept.
                    var curDate = DateTime.Now;

                    //оставляем в памяти все нужные стейты
                    Func<BumpStates, bool> isActual = q =>
                        (curDate - q.TimeCreated).TotalHours < (curDate - FiscalStateDate.Value).TotalHours ||
                        (curDate - q.TimeModified).TotalHours < (curDate - FiscalStateDate.Value).TotalHours;
                    var filteredInfos = allInfos.Where(isActual).ToList();

                    foreach (var orderInfoCashed in filteredInfos)
                    {
                        // TryAdd leaves an already cached state in place instead of replacing it
                        // with the stored copy.
                        States.TryAdd(orderInfoCashed.Id, orderInfoCashed);
                    }

                    // Evicts cached states, including ones added by Get, Insert or Update, that
                    // are no longer actual; ToList snapshots the pairs first, and removing by pair
                    // deletes an entry only while its key still maps to that same value.
                    foreach (var pair in States.Where(p => !isActual(p.Value)).ToList())
                    {
                        ((ICollection<KeyValuePair<Guid, BumpStates>>)States).Remove(pair);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <inheritdoc />
        public void Insert(Guid orderId, KitchenOrderStates states)
        {
            try
            {
                // Checks only the cache; the repository is consulted in InsertState.
                var bumpStates = States.Values.FirstOrDefault(oi => oi.Id == orderId);
                if (bumpStates != null)
                {
                    return;
                }
                bumpStates = BumpStatesHelper.CreateBumpStates(orderId, states);
                if (bumpStates == null)
                {
                    return;
                }

                InsertState(bumpStates);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// An equal stored record (CompareTo returns 0) is skipped, a missing one is inserted, a
        /// differing one updated, and the cache then holds info.
        /// </summary>
        private void InsertState(BumpStates info)
        {
            if (States.ContainsKey(info.Id))
            {
              return; //заметка для программиста - выше тоже была такая строчка. Удалять нельзя.
            }
            // Get caches a repository hit in States, which the assignment at the end then
            // overwrites with info.
            var bumpStatesDataBase = Get(info.Id);
            if (bumpStatesDataBase != null && bumpStatesDataBase.CompareTo(info) == 0)
            {
              return;
            }

            if (bumpStatesDataBase == null)
                dbOperationsQueue.EnqueueOperationTask(() => { bumpStatesRepository.Insert(info); });
            else
                dbOperationsQueue.EnqueueOperationTask(() => { bumpStatesRepository.Update(info); });

            States[info.Id] = info;
        }

        /// <inheritdoc />
        public BumpStates Get(Guid orderId)
        {
            try
            {
                var status = States.Values.FirstOrDefault(ord => ord.Id == orderId);
                if (status != null)
                {
                    return status;
                }

                var statusDataBase = bumpStatesRepository.FindById(orderId); 
                if (statusDataBase == null)
                {
                    return null;
                }
                // TryAdd keeps an entry added concurrently; the loaded record is returned either
                // way.
                States.TryAdd(statusDataBase.Id, statusDataBase);
                return statusDataBase;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                // Errors read as not found: callers get null.
                return null;
            }
        }

        /// <inheritdoc />
        public void Update(BumpStates currentStates, KitchenOrderStates state)
        {
            try
            {
                BumpStatesHelper.UpdateStates(currentStates, state);
                // A fresh TimeModified lets LoadData keep this state when the next fiscal date is
                // earlier than now.
                currentStates.TimeModified = DateTime.Now;
                UpdateState(currentStates);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }



        /// <summary>
        /// Chooses Insert or Update by whether the Id is cached, not by asking the repository; the
        /// cache entry is set after the write is queued.
        /// </summary>
        private void UpdateState(BumpStates info)
        {
            if (!States.ContainsKey(info.Id))
            {
                dbOperationsQueue.EnqueueOperationTask(() =>
                {
                    bumpStatesRepository.Insert(info);
                });
            }
            else
            {
                dbOperationsQueue.EnqueueOperationTask(() =>
                {
                    bumpStatesRepository.Update(info);
                });
            }
            States[info.Id] = info;
        }

        /// <inheritdoc />
        public void ClearData()
        {

            dbOperationsQueue.EnqueueOperationTask(() =>
            {

                // The cutoff is taken when the task runs: the fiscal date if set, otherwise now
                // minus KeepDataInDatabaseDays, so a task run at noon with no fiscal date uses
                // noon three days earlier.
                var date = FiscalStateDate != null ? FiscalStateDate.Value : DateTime.Now.AddDays(-KeepDataInDatabaseDays);

                // Everything the repository returns from DateTime.MinValue up to the cutoff is
                // deleted in one BulkDelete.
                var bumpStates = bumpStatesRepository.GetByTimeRange(DateTime.MinValue, date).ToList();
                if (!bumpStates.Any())
                {
                    return;
                }

                var ids = bumpStates.Select(q => q.Id).ToList();

                logger.Info("[BumpStatesService.ClearData] Starting Delete()...");
                var countDeletedObjects = bumpStatesRepository.BulkDelete(ids);
                logger.Info($"[BumpStatesService.ClearData] Finished Delete(). Deleted {countDeletedObjects} records.");
            });
        }




        /// <inheritdoc />
        public void UpdateFiscalStateDate(DateTime? fiscalStateDate)
        {
            // A null date is ignored and LoadData does not run.
            if (fiscalStateDate == null)
            {
                return;
            }
            FiscalStateDate = fiscalStateDate.Value;
            // Unlike a full replace, cached states that are still actual stay as they are.
            LoadData();
        }



    }
}
