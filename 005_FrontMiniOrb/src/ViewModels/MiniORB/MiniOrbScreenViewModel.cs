/*
 * Keeps eight fixed position slots, four per column, and fills them from each window update. A
 * background loop recolors the slots every 100 ms and fires each position's action once its bump
 * time is older than the configured display duration. ManualUpdate and the loop share the columns
 * under columnsLock. checkBumpEvent is reset while an update runs and set afterwards, so the loop
 * does not start a pass mid-update. timedOutPositions records which orders already had their
 * action fired and is emptied on each update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using FrontLightning.CommonMiniOrb.Configs;
using FrontLightning.CommonMiniOrb.Enums;
using FrontLightning.CommonMiniOrb.Models;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB;
using FrontMiniOrb.Models;
using FrontMiniOrb.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace FrontMiniOrb.ViewModels.MiniORB
{
    public class MiniOrbScreenViewModel : ReactiveObject, IMiniOrbScreenViewModel
    {

        private readonly IAgentModel currentAgent;
        private readonly IMiniOrbFrontLightnSettings settings;
        private readonly ILog logger;
        private bool enablePagination;
        private int activePage;

        /// <summary>
        /// Orders whose action already fired since the last ManualUpdate, keyed by OrderId, so an
        /// order is acted on at most once per update.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IMiniOrbPositionViewModel> timedOutPositions = new();
        private readonly object columnsLock = new object();
        private readonly CancellationToken cancellationToken;
        private readonly CancellationTokenSource cancellationSource;
        /// <summary>
        /// Starts signalled, so the checking loop can run before the first update arrives.
        /// </summary>
        private readonly ManualResetEventSlim checkBumpEvent = new ManualResetEventSlim(true);



        public List<IMiniOrbPositionViewModel> ColumnOne { get; }
        public List<IMiniOrbPositionViewModel> ColumnTwo { get; }


        public bool EnablePagination
        {
            get => enablePagination;
            set => this.RaiseAndSetIfChanged(ref enablePagination, value);
        }
        public int ActivePage { get => activePage; set => activePage = value; }

        public MiniOrbScreenViewModel(IAgentModel currentAgent, IMiniOrbFrontLightnSettings settings, ILog logger)
        {
            this.currentAgent = currentAgent ?? throw new ArgumentNullException(nameof(currentAgent));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Slot objects are created once and never replaced. Updates copy data into them with
            // Update or reset them with Clear, so each list always holds four items.
            ColumnOne = new()
            {
                CreateEmptyVm(),
                CreateEmptyVm(),
                CreateEmptyVm(),
                CreateEmptyVm()
            };


            ColumnTwo = new()
            {
                CreateEmptyVm(),
                CreateEmptyVm(),
                CreateEmptyVm(),
                CreateEmptyVm()
            };

            // Starts the checking loop without awaiting it. Its first pass runs synchronously
            // here. Later passes read cancellationToken again, which the finalizer cancels.
            RunBumpTimeCheckingAsync();
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
        }
        ~MiniOrbScreenViewModel()
        {
            cancellationSource.Cancel();
            cancellationSource.Dispose();
        }

        public void ManualUpdate(IWindowInfoBase window)
        {
            if (window is not IWindowInfo info)
                return;

            lock (columnsLock)
            {
                // Pauses the checking loop before the slots are rewritten; Set below resumes it
                // after the lock is released.
                checkBumpEvent.Reset();
                // Forgetting fired actions here means a position that is still past its limit in
                // the new data gets its action called again on a later pass.
                timedOutPositions.Clear();
                // Builds one view model per incoming position in incoming order, and that order
                // decides the slot each one lands in.
                var positions = info.MiniOrbPosControlInfos
                    .Select(c =>
                        new MiniOrbPositionViewModel(
                            c.Id,
                            currentAgent,
                            c.Command,
                            c.Text,
                            c.ShowTime,
                            c.MiniOrbWarningSeconds,
                            c.BumpTime,
                            c.BumpTime.HasValue)).ToList();
                UpdatePositions(positions);
            }

            EnablePagination = info.EnablePagination;
            ActivePage = info.ActivePage;
            checkBumpEvent.Set();
        }

        private void UpdatePositions(List<MiniOrbPositionViewModel> positions)
        {
            // Maps each occupied slot to its current OrderId, so a position keeps the
            // FirstBumpTimeFromUi of the slot that held it before, even when it moves to another
            // slot. Empty slots carry Guid.Empty and are left out. Two slots with the same OrderId
            // would make ToDictionary throw.
            var existedPositionsByOrderId = ColumnOne
                .Concat(ColumnTwo)
                .Where(p => p.OrderId != Guid.Empty)
                .ToDictionary(p => p.OrderId, p => p);

            const int rowCount = 8;
            // Positions beyond the eighth are ignored. Example: five positions fill ColumnOne 0 to
            // 3 and ColumnTwo[0], and ColumnTwo[1] to [3] are cleared.
            for (var i = 0; i < rowCount; i++)
            {
                if (i < positions.Count)
                {
                    // An order not held by any slot before gets null as its old value.
                    existedPositionsByOrderId.TryGetValue(positions[i].OrderId, out var positionVm);
                    var oldValue = positionVm?.FirstBumpTimeFromUi;
                    
                    if (i<4)
                        ColumnOne[i].Update(positions[i], oldValue);
                    else if (i<8)
                        ColumnTwo[i-4].Update(positions[i], oldValue);
                }
                else if (i < 4)
                {
                    ColumnOne[i].Clear();
                }
                else if (i < 8)
                {
                    ColumnTwo[i-4].Clear();
                }
            }
        }

        /// <summary>
        /// Placeholder slot with Guid.Empty, the MiniOrbEmpty command and no bump time, so the
        /// checking loop never fires its action.
        /// </summary>
        private MiniOrbPositionViewModel CreateEmptyVm() =>
            new(Guid.Empty,
                currentAgent,
                IdOperations.MiniOrbEmpty,
                string.Empty,
                null,
                int.MaxValue,
                null, false);

        private void CheckAndPerformActions(List<IMiniOrbPositionViewModel> column)
        {
            foreach (var pos in column)
            {
                pos.UpdateColor();
                // Only positions with a bump time can time out; all others are just recolored.
                if (pos.BumpTime is { } bumpTime)
                {
                    var dateTimeCheckingCondition = DateTime.Now;
                    // Compares full date and time, so a bump just before midnight checked after
                    // midnight gives the real elapsed seconds.
                    var timeSinceBump = (dateTimeCheckingCondition - bumpTime).TotalSeconds;
                    double? orderDisplayDurationAfterResetInSeconds = settings.OrderDisplayDurationAfterResetInSeconds;
                    // A null setting makes HasValue false, so no action fires. Example: with the
                    // setting at 10 and a bump 12.3 s ago, 12.3 >= 10, so Action runs once and the
                    // order is recorded.
                    if (timeSinceBump >= orderDisplayDurationAfterResetInSeconds.GetValueOrDefault()
                        && orderDisplayDurationAfterResetInSeconds.HasValue
                        && !timedOutPositions.ContainsKey(pos.OrderId))
                    {
                        logger.Info($"[CheckAndPerformActions] For order {pos.OrderId} " +
                                                $"current date: {dateTimeCheckingCondition} " +
                                                $"show time in seconds after bump {timeSinceBump}.");
                        pos.Action();
                        timedOutPositions.TryAdd(pos.OrderId, pos);
                        logger.Info($"[CheckAndPerformActions] Bump for order {pos.OrderId} has been sent.");
                    }
                    else
                    {
                        logger.Trace($"[CheckAndPerformActions] Order {pos.OrderId} is not ready for bump. " +
                        $"TimeSinceBump: {timeSinceBump}. timedOutPositions.ContainsKey: {timedOutPositions.ContainsKey(pos.OrderId)}.");
                    }
                }
            }
        }

        private async Task RunBumpTimeCheckingAsync()
        {
            var delay = TimeSpan.FromMilliseconds(100);
            // Loops until cancellation is requested. Each pass blocks while an update holds the
            // event reset, then checks both columns under the lock and waits 100 ms.
            while (true)
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    checkBumpEvent.Wait();
                    lock (columnsLock)
                    {
                        CheckAndPerformActions(ColumnOne);
                        CheckAndPerformActions(ColumnTwo);
                        logger.Trace($"[RunBumpTimeCheckingAsync] Orders for ColumnOne={ColumnOne.Count}, ColumnTwo={ColumnTwo.Count}.");
                    }
                    await Task.Delay(delay);
                }
                catch (OperationCanceledException ex)
                {
                    logger.Error($"[RunBumpTimeCheckingAsync] operation was cancled {ex}");
                }
            }
        }

        /// <summary>
        ///  Событие нажатия на левую часть агента
        /// </summary>
        public void LeftClick() => SendInputAction(IdOperations.MiniOrbScreenLeftClick);
        

        //  Событие нажатия на правую часть агента
        public void RightClick() => SendInputAction(IdOperations.MiniOrbScreenRightClick);

        /// <summary>
        /// Left and right clicks reach the agent as ButtonPress inputs that differ only in the
        /// operation id.
        /// </summary>
        private void SendInputAction(IdOperations operation)
        {
            IInputInfo info = new InputInfo
            {
                Id = operation,
                Type = InputType.ButtonPress
            };

            currentAgent.SendAction(info);
        }
    }
}
