/*
 * Keeps per-order bump information in an in-memory ConcurrentDictionary keyed by Guid and mirrors
 * each change to the repository through DBOperationsQueue. The cache changes at once, while the
 * database write runs later on the queue. Reads look in the cache first and fall back to the
 * repository, adding any record found to the cache. The fiscal state date drives loading and
 * cleanup. UpdateFiscalStateDate must supply a non-null date before LoadData fills the cache, and
 * ClearData deletes rows bumped at or before that date. Insert, Get and both Update methods log
 * exceptions instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Helpers;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase
{
    public class BumpInfoService : IBumpInfoService
    {
        
        private readonly IBumpInfoRepository bumpInfoRepository;

        private readonly ILog logger;

        /// <summary>
        /// Runs repository writes as deferred tasks; every Insert, Update and BulkDelete in this
        /// class goes through it, while reads call the repository directly.
        /// </summary>
        private readonly DBOperationsQueue dbOperationsQueue;

        /// <summary>
        /// Days a never-bumped record (BumpTime equal to DateTime.MinValue) is kept, counted from
        /// TimeCreated, before ClearData deletes it.
        /// </summary>
        private const int countDateKeepDataIfBumpTimeIsMinValue = 2; 


        /// <summary>
        /// Информация о состояния блюд для заказов со статусом bumped
        /// </summary>
        public ConcurrentDictionary<Guid, BumpInfoData> Bumps { get; set; }

        /// <summary>
        /// Получает дату последней фискализации.
        /// </summary>
        public DateTime? FiscalStateDate { get; private set; }




        public BumpInfoService(IBumpInfoRepository bumpInfoRepository, ILog logger, DBOperationsQueue dbOperationsQueue)
        {
            this.bumpInfoRepository = bumpInfoRepository ?? throw new ArgumentNullException(nameof(bumpInfoRepository));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbOperationsQueue = dbOperationsQueue ?? throw new ArgumentNullException(nameof(dbOperationsQueue));
            Bumps = new ConcurrentDictionary<Guid, BumpInfoData>();
            // FiscalStateDate is still null here, so this call only logs a warning; the cache is
            // first filled when UpdateFiscalStateDate supplies a date.
            LoadData();
        }



        private void LoadData()
        {
            try
            {
                if (FiscalStateDate == null)
                {
                    logger.Warn("FiscalStateDate is null. BumpInfoData is not loaded.");
                    return;
                }
                var allBumpInfo = bumpInfoRepository.GetAll().ToList();

                if (!allBumpInfo.Any())
                {
                    // An empty repository also discards entries cached earlier by Get or Insert.
                    Bumps = new ConcurrentDictionary<Guid, BumpInfoData>();
                    return;
                }

                // Comparing hours elapsed is the same as requiring BumpTime to be later than
                // FiscalStateDate: with the fiscal date at 10:00 and now at 14:00 the limit is 4
                // hours, so a bump at 12:00 (2 hours) stays and one at 09:00 (5 hours) is dropped.
                var curDate = DateTime.Now;

                //оставляем в списке только те данные, которые после последней фискализации, а также данные с bumpTime = min value
                var bumpInfos = allBumpInfo.Where(q => 
                    q.BumpTime == DateTime.MinValue || 
                    (curDate - q.BumpTime).TotalHours < (curDate - FiscalStateDate.Value).TotalHours
                ).ToList() ?? new List<BumpInfoData>();
                
                // The dictionary is replaced, not merged, so earlier cache entries are lost;
                // ToDictionary throws on a duplicate Id, and then the catch logs and Bumps keeps
                // its previous contents.
                Bumps = new ConcurrentDictionary<Guid, BumpInfoData>(bumpInfos.ToDictionary(orderInfoCashed => orderInfoCashed.Id));
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Puts the record in the cache at once and queues its insert; an Id already cached is left
        /// untouched and nothing is queued.
        /// </summary>
        private void InsertInfo(BumpInfoData info)
        {
            if (Bumps.ContainsKey(info.Id))
            {
                return;
            }

            Bumps.AddOrUpdate(info.Id, info, (k, v) => info);

            dbOperationsQueue.EnqueueOperationTask(() => {
                bumpInfoRepository.Insert(info);
            });
        }
        /// <summary>
        /// Overwrites or adds the cache entry unconditionally and queues a repository Update, so
        /// readers see the change before it is saved.
        /// </summary>
        private void UpdateInfo (BumpInfoData info)
        {
            Bumps[info.Id] = info;

            dbOperationsQueue.EnqueueOperationTask(() => {
                bumpInfoRepository.Update(info);
            });

        }


        /// <inheritdoc />
        public void Insert(IKitchenOrder order, KitchenOrderDataDto info, DateTime timeCreated)
        {
            try
            {
                if (info == null)
                {
                    return;
                }
                // Get also caches a record found in the repository, so an order already stored is
                // in Bumps after this call.
                var bumpInfoFromDataBase = Get(order.Id);
                var bumpInfo = BumpInfoDataHelper.CreateBumpInfo(order, info,timeCreated);
                if (bumpInfo == null) return;
                // CompareTo returning 0 means the newly built data matches the stored record, so
                // nothing is written.
                if (bumpInfoFromDataBase != null && bumpInfoFromDataBase.CompareTo(bumpInfo) == 0)
                {
                    return;
                }
                // Stops for any Id already cached, including one Get just loaded, so InsertInfo
                // only runs for data not yet in Bumps.
                if (Bumps.ContainsKey(bumpInfo.Id))
                {
                    return;
                }
                InsertInfo(bumpInfo);
            }
            catch (EntityNotFoundException ex)
            {
                logger.Error($"[StorageService.Insert] not found order {order.Id}");
                logger.Error(ex.ToString());
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }




        /// <inheritdoc />
        public BumpInfoData Get(Guid orderId)
        {
            try
            {
                // Scans the cached values by their Id property instead of looking up the key, one
                // pass over the cache per call.
                var status = Bumps.Values.FirstOrDefault(ord => ord.Id == orderId);
                if (status != null)
                {
                    return status;
                }

                var statusDataBase = GetFromDataBase(orderId);
                if (statusDataBase == null)
                {
                    return null;
                }
                // TryAdd keeps an entry added meanwhile by another thread; the record read here is
                // returned either way.
                Bumps.TryAdd(orderId, statusDataBase);
                return statusDataBase;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return null;
            }
        }
        private BumpInfoData GetFromDataBase(Guid id)
        {
            return bumpInfoRepository.FindById(id);
        }

        public List<BumpInfoData> GetAllBumpInfo()
        {
            // Returns a snapshot list that later cache changes do not affect.
            return Bumps?.Values.ToList();
        }




        /// <inheritdoc />
        public void UpdateByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo)
        {
            try
            {
                // The helper changes bumpInfo in place; UpdateInfo then caches that same object
                // and queues its save.
                BumpInfoDataHelper.UpdateBumpInfoForAverage(orderDto, bumpInfo);
                UpdateInfo(bumpInfo);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }




        /// <inheritdoc />
        public void Update<T>(IKitchenOrder order, T valueToUpdate) where T : IBumpActionInfo
        {
            try
            {
                // Only the two matched types do anything; any other IBumpActionInfo passes through
                // without effect.
                switch (valueToUpdate)
                {
                    case KitchenOrderDataDto kitchenOrderData:
                        // Get returns null for an unknown order; there is nothing stored to update then.
                        var bumpInfoData = Get(order.Id);
                        if (bumpInfoData == null)
                        {
                            logger.Warn($"[BumpInfoService.Update] no bump info for order {order.Id}");
                            break;
                        }
                        BumpInfoDataHelper.UpdateBumpInfo(order, bumpInfoData, kitchenOrderData);
                        UpdateInfo(bumpInfoData);
                        break;
                    case BumpInfoData bumpInfo:
                        UpdateInfo(bumpInfo);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }





        /// <inheritdoc />
        public void ClearData()
        {
            // The whole cleanup runs later on the queue, so FiscalStateDate and the current time
            // are read when the task executes, not when ClearData is called.
            dbOperationsQueue.EnqueueOperationTask(() =>
            {
                if (FiscalStateDate == null)
                {
                    logger.Warn("FiscalStateDate is null. No data will be deleted.");
                    return;
                }

                var curDate = DateTime.Now;
                var bumpInfos = bumpInfoRepository.GetAll().ToList();

                if (!bumpInfos.Any())
                {
                    return;
                }

                // A row goes when it was bumped at or before FiscalStateDate, or was never bumped
                // and was created more than countDateKeepDataIfBumpTimeIsMinValue days ago: a
                // never-bumped row created 3 days ago is deleted (3 > 2), one created 36 hours ago
                // stays.
                var filteredBumpInfos = bumpInfos.Where(q => 
                    (q.BumpTime != DateTime.MinValue && (curDate - q.BumpTime).TotalHours >= (curDate - FiscalStateDate.Value).TotalHours)
                    ||
                    (q.BumpTime == DateTime.MinValue && 
                     (curDate - q.TimeCreated).TotalDays > countDateKeepDataIfBumpTimeIsMinValue)
                    );
                
                if (!filteredBumpInfos.Any())
                {
                    return;
                }

                logger.Info("[BumpInfoService.ClearData] Starting Delete()...");
                var ids = filteredBumpInfos.Select(bumpInfo => bumpInfo.Id);
                var deletedRecords = bumpInfoRepository.BulkDelete(ids);
                logger.Info($"[BumpInfoService.ClearData] Finished Delete(). {deletedRecords} records deleted.");
            });
        }




        /// <inheritdoc />
        public void UpdateFiscalStateDate(DateTime? fiscalStateDate)
        {
            // A null date is ignored, leaving the previous date and cache as they are.
            if (fiscalStateDate == null)
            {
                return;
            }
            FiscalStateDate = fiscalStateDate.Value;
            // Reloads against the new date, replacing Bumps as LoadData describes.
            LoadData();
        }

    }
}
