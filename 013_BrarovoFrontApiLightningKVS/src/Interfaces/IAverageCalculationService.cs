/*
 * Contract for a disposable service that maintains average timing results from kitchen orders and
 * publishes them through AverageChanged. Callers feed it orders, fiscal state, terminal settings
 * and exclusion lists, and can read the current AverageItemsResult at any time.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Average.Models;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.LightningKVS.Interfaces {
    public interface IAverageCalculationService : IDisposable {
        void RecentExistingData();
        void UpdateData(IKitchenOrder order);
        void ChangeAverageDebug(bool isDebugEnabled);
        void ChangeTerminalSettings(TerminalSettings newTerminalSettings);
        void ChangeAllowedWriteOffToAverage(List<ExcludeCalculationAverage> newExcludeCalculationAverageList);
        event EventHandler<AverageResult> AverageChanged;
        /// <summary>
        /// needSaveState defaults to false, so callers that leave it out do not ask for a save.
        /// </summary>
        void FiscalStateUpdated(FiscalState state, bool needSaveState = false);
        void CalculateAverageByOrder(double totalSeconds, double totalSecondsByBusinessDay, AverageResult currentResult);

        void CalculateAverageByItems(double totalSeconds, double totalSecondsByBusinessDay,
            List<ShortItemBumpInfo> itemBumpInfos, AverageResult currentResult);
        
        /// <summary>
        /// Takes and returns dictionaries keyed by Guid; dateShown is nullable, so implementations
        /// must accept a missing date.
        /// </summary>
        Dictionary<Guid, ShortItemBumpInfo> GetShortItemBumpInfosGroupedByBumpTime(Dictionary<Guid, ShortItemBumpInfo> itemBumpInfos, DateTime? dateShown);

        void StartUpdateAverageTime();

        /// <summary>
        /// Receives every external data entry as a string-to-string dictionary alongside the order
        /// and its state, and reports a bool.
        /// </summary>
        bool CalculateAverageByKitchenOrder(IKitchenOrder order, KitchenOrderStates state, Dictionary<string, string> allExternalData);
        AverageItemsResult GetCurrentAverageResult();
    }
}
