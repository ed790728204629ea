/*
 * Declares a disposable service that computes average times from kitchen orders and announces
 * results through AverageChanged. Debug mode, terminal settings and the write-off exclusion list
 * can be replaced at runtime. Fiscal state changes arrive with an optional flag asking that the
 * state be saved. Averages are computed per order or per item from total seconds plus seconds
 * within the business day, and GetCurrentAverageResult returns an AverageItemsResult.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IAverageCalculationService : IDisposable
    {
        event EventHandler<AverageResult> AverageChanged;

        void RecentExistingData();
        void UpdateData(IKitchenOrder order);
        void ChangeAverageDebug(bool isDebugEnabled);
        void ChangeTerminalSettings(TerminalSettings newTerminalSettings);
        void ChangeAllowedWriteOffToAverage(List<ExcludeCalculationAverage> newExcludeCalculationAverageList);
        void FiscalStateUpdated(FiscalState state, bool needSaveState = false);
        void CalculateAverageByOrder(double totalSeconds, double totalSecondsByBusinessDay, AverageResult currentResult);
        void CalculateAverageByItems(double totalSeconds, double totalSecondsByBusinessDay, List<ShortItemBumpInfo> itemBumpInfos, AverageResult currentResult);
        /// <summary>
        /// The shown date is nullable, so callers may group item bump infos without one; input and
        /// output are both keyed by Guid.
        /// </summary>
        Dictionary<Guid, ShortItemBumpInfo> GetShortItemBumpInfosGroupedByBumpTime(Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, DateTime? dateShown);
        void StartUpdateAverageTime();
        bool CalculateAverageByKitchenOrder(IKitchenOrder order, KitchenOrderStates state, Dictionary<string, string> allExternalData);
        AverageItemsResult GetCurrentAverageResult();
    }
}
