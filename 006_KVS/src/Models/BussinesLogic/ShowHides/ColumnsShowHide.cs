/*
 * Counts how many optional order-list columns are shown and turns them on or off one step at a
 * time. The show path walks eight steps in a fixed order, each setting one Extra flag. The hide
 * path walks the first four steps backwards. Both paths end by recomputing ExtraColumn from the
 * flags. The two step counters are independent, and the show counter is reset to zero whenever the
 * dining tables setting emits. Dispatch settings can also force the order-number flag, and column
 * widths are converted from percentages to absolute sizes.
 */
using KVS.Resources;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;




namespace KVS.Models.BussinesLogic.ShowHides
{
    public partial class ColumnsShowHide
    {
        /// <summary>
        /// Each tuple's stepOrder equals its list index; lookups go by index, not by stepOrder.
        /// </summary>
        private readonly List<(int stepOrder, Action step)> showSteps;
        private readonly List<(int stepOrder, Action step)> hideSteps;

        private int defaultVisibleColumnCount;

        private int currentShowStepOrder;
        private int currentVisibleColumnCount;
        private int currentHideStepOrder;

        /// <summary>
        /// Number of extra columns currently on, from 0 to 8; UpdateExtraColumn recomputes it after
        /// every flag change.
        /// </summary>
        public int ExtraColumn { get; private set; }
        public int MaxColumns { get; private set; }
        /// <summary>
        /// Set to 1 when dispatch settings leave the order number off, otherwise 0.
        /// </summary>
        public int ColumnNotShown { get; private set; }

        // Add New Columns
        public bool ExtraOrderNumber { get; private set; }
        public bool ExtraSource { get; private set; }
        public bool ExtraExpectedTime { get; private set; }
        // 1st Added Columns
        public bool ExtraStatus { get; private set; }
        public bool ExtraPinCode { get; private set; }
        public bool ExtraTimer { get; private set; }
        public bool ExtraDeliveryAddress { get; private set; }
        public bool ExtraExternalId { get; private set; }

        public ColumnsShowHide(int defaultVisibleColumnCount)
        {
            this.defaultVisibleColumnCount = defaultVisibleColumnCount;
            // Fixed ceiling that TryChangeDefaultNumberOfColumns checks the default plus extra
            // columns against.
            MaxColumns = 11;

            currentShowStepOrder = 0;
            currentVisibleColumnCount = defaultVisibleColumnCount;
            // Hiding starts at step 4 and invokes hideSteps[3], which clears ExtraStatus; the
            // counter then moves down by one on each call.
            currentHideStepOrder = 4;

            ExtraOrderNumber = false;
            ExtraSource = false;
            ExtraStatus = false;
            ExtraPinCode = false;
            ExtraTimer = false;
            ExtraExpectedTime = false;
            ExtraDeliveryAddress = false;
            ExtraExternalId = false;// 1st Added Columns

            ColumnNotShown = 0;

            // All flags are false at this point, so ExtraColumn starts at 0.
            UpdateExtraColumn();

            showSteps = new List<(int stepOrder, Action step)>();
            SetupShowSteps();

            hideSteps = new List<(int stepOrder, Action step)>();
            SetupHideSteps();

            SubscribeOnChangeNumberOfShowDiningTablesNumbers();
        }

        /// <summary>
        /// Hide OrderNumber < Source < ExpectedTime < Status < PinCode < Timer < DeliveryAddress <ExternalId
        /// </summary>
        public bool TryChangeDefaultNumberOfColumnsByHiding()
        {
            // The hide counter is never raised again, so at most four hides succeed per instance.
            // They clear ExtraStatus, ExtraExpectedTime, ExtraSource and ExtraOrderNumber, in that
            // order.
            if (currentHideStepOrder <= 0)
                return false;

            hideSteps[currentHideStepOrder - 1].step.Invoke();
            currentHideStepOrder--;

            UpdateExtraColumn();
            return true;
        }

        /// <summary>
        /// Show OrderNumber > Source > ExpectedTime > Status > PinCode > Timer > DeliveryAddress > ExternalId
        /// </summary>
        public bool TryChangeDefaultNumberOfColumns()
        {
            // Refuses once the columns would reach the ceiling or all eight steps have run.
            // Example: with a default of 8 and ExtraColumn 3, 8 + 3 = 11 is not below 11, so
            // nothing more is shown.
            if (defaultVisibleColumnCount + ExtraColumn >= MaxColumns || currentShowStepOrder >= showSteps.Count())
                return false;

            // currentShowStepOrder advances by one on each call until the dining tables setting
            // resets it to 0.
            showSteps[currentShowStepOrder].step.Invoke();
            currentShowStepOrder++;

            UpdateExtraColumn();
            return true;
        }

        private void UpdateExtraColumn()
        {
            // The first three flags contribute their count (0 to 3) through the pairwise checks,
            // and each later flag adds one. Example: ExtraOrderNumber, ExtraExpectedTime and
            // ExtraTimer set gives 2 + 1 = 3.
            ExtraColumn = 0;
            if (ExtraOrderNumber || ExtraSource || ExtraExpectedTime)
                ExtraColumn = 1;
            if (ExtraOrderNumber && ExtraSource
                || ExtraOrderNumber && ExtraExpectedTime
                || ExtraSource && ExtraExpectedTime)
                ExtraColumn = 2;
            if (ExtraOrderNumber && ExtraSource && ExtraExpectedTime)
                ExtraColumn = 3;

            // 1st Added Columns
            if (ExtraStatus)
                ExtraColumn++;

            if (ExtraPinCode)
                ExtraColumn++;

            if (ExtraTimer)
                ExtraColumn++;

            if (ExtraDeliveryAddress)
                ExtraColumn++;

            if (ExtraExternalId)
                ExtraColumn++;
        }

        private void SetupShowSteps()
        {
            showSteps.AddRange(new[]
            {
                (0, new Action(() => ExtraOrderNumber = true)),
                (1, new Action(() => ExtraSource = true)),
                (2, new Action(() => ExtraExpectedTime = true)),

                // 1st Added Columns
                (3, new Action(() => ExtraStatus = true)),
                (4, new Action(() => ExtraPinCode = true)),
                (5, new Action(() => ExtraTimer = true)),
                (6, new Action(() => ExtraDeliveryAddress = true)),
                (7, new Action(() => ExtraExternalId = true)),
            });
        }

        private void SetupHideSteps()
        {
            hideSteps.AddRange(new[]
            {
                (0, new Action(() => ExtraOrderNumber = false)),
                (1, new Action(() => ExtraSource = false)),
                (2, new Action(() => ExtraExpectedTime = false)),

                // 1st Added Columns
                (3, new Action(() => ExtraStatus = false)),
                (4, new Action(() => ExtraPinCode = false)),
                (5, new Action(() => ExtraTimer = false)),
                (6, new Action(() => ExtraDeliveryAddress = false)),
                (7, new Action(() => ExtraExternalId = false)),
            });
        }

        private void SubscribeOnChangeNumberOfShowDiningTablesNumbers()
        {
            // Only the show counter is reset and the flags stay set. Later show calls therefore
            // replay steps from the first, and ExtraColumn grows only when a step turns on a flag
            // that was off.
            Setting.DiningTablesNumber.Subscribe(_ => currentShowStepOrder = 0);
        }


        #region Logic for ZoneC and ZoneD(Grid)

        /// <summary>
        /// The order-number column is on only when both arguments are true; every other combination
        /// turns it off and marks one column as not shown.
        /// </summary>
        public void UpdateDispatchSettingsSignalR(bool enableMark, bool orderNumbers)
        {
            if (enableMark && orderNumbers)
            {
                ExtraOrderNumber = true;
                ColumnNotShown = 0;
            }
            else if (enableMark && !orderNumbers)
            {
                ExtraOrderNumber = false;
                ColumnNotShown = 1;
            }
            else
            {
                ExtraOrderNumber = false;
                ColumnNotShown = 1;
            }

            UpdateExtraColumn();
        }

        public void UpdateSizeOrderList(int totalWidth, double colIndexWidth, double colOrderNumberWidth, double colSourceWidth, double colStatusWidth, double colTimerWidth, double colPickupTimeWidth, double colPinCodeWidth, double colDeliveryAddressWidth, double colExternalIdWidth)
        {
            // A zero width returns early, leaving the previous widths in place.
            if (totalWidth == 0) return;

            // Each argument is a percentage of totalWidth, e.g. 12.5 with a total of 800 gives
            // 12.5 * 800 / 100 = 100. The double argument keeps the arithmetic in floating point.
            double newColIndexWidth = colIndexWidth * totalWidth / 100;
            double newColOrderNumberWidth = colOrderNumberWidth * totalWidth / 100;
            double newColSourceWidth = colSourceWidth * totalWidth / 100;
            double newColStatusWidth = colStatusWidth * totalWidth / 100;
            double newColTimerWidth = colTimerWidth * totalWidth / 100;
            double newColPickupTimeWidth = colPickupTimeWidth * totalWidth / 100;
            double newColPinCodeWidth = colPinCodeWidth * totalWidth / 100;
            double newColDeliveryAddressWidth = colDeliveryAddressWidth * totalWidth / 100;
            double newColExternalIdWidth = colExternalIdWidth * totalWidth / 100;

            ColIndexWidth = newColIndexWidth;
            ColOrderNumberWidth = newColOrderNumberWidth;
            ColSourceWidth = newColSourceWidth;
            ColStatusWidth = newColStatusWidth;
            ColTimerWidth = newColTimerWidth;
            ColPickupTimeWidth = newColPickupTimeWidth;
            ColPinCodeWidth = newColPinCodeWidth;
            ColDeliveryAddressWidth = newColDeliveryAddressWidth;
            ColExternalIdWidth = newColExternalIdWidth;
        }
        #endregion
    }
}
