/*
 * Checks the component checker that tracks loading status, and the helpers that turn component
 * states into what a screen shows. Definitions are added and processing is started; each status
 * change then raises Changed with the state list. A second test pins the status synonyms and the
 * mapping from component states to display text.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Brarovo.LoadingStatus.Common;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using LoadingStatus.Checker;
using LoadingStatus.Helpers;
using LoadingStatus.Helpers.Enums;
using Xunit;

namespace Lightning.Tests
{
    public class LoadingStatusTests
    {
        /// <summary>
        /// Wraps a state with the given id and the actions to run for it.
        /// </summary>
        private static ComponentDefinition<IComponentDefinitionState> Definition(ComponentDefinitionStateId id,
            params System.Action<IComponentDefinition<IComponentDefinitionState>>[] actions) =>
            new ComponentDefinition<IComponentDefinitionState>(new ComponentDefinitionState { Id = id }, actions);

        [Fact]
        public void CheckerKeepsOrderRunsActionsOffThreadAndRaisesChanged()
        {
            var checker = new ComponentChecker<IComponentDefinitionState>();
            var changes = new BlockingCollection<Status[]>();
            // Each Changed is recorded as a snapshot of all statuses, in the order the definitions
            // were added.
            checker.Changed += c => changes.Add(c.ComponentStates.Select(s => s.Status).ToArray());
            var callerThread = Thread.CurrentThread.ManagedThreadId;
            var actionThread = 0;
            // The first definition's action records its thread and reports success; the second has
            // no actions.
            checker.AddComponentDefinition(Definition(ComponentDefinitionStateId.SettingDefenition,
                cd => { actionThread = Thread.CurrentThread.ManagedThreadId; cd.Success(); }));
            checker.AddComponentDefinition(Definition(ComponentDefinitionStateId.ConnectionDefenition));

            Assert.Equal(new[] { ComponentDefinitionStateId.SettingDefenition, ComponentDefinitionStateId.ConnectionDefenition },
                checker.ComponentStates.Select(s => s.Id));
            // Adding definitions alone raises no change.
            Assert.Empty(changes);

            checker.StartProcessing();
            // The action runs only after StartProcessing, on a thread other than the caller's; up
            // to 5 seconds are allowed for the change.
            Assert.True(changes.TryTake(out var afterAction, 5000));
            Assert.Equal(new[] { Status.Success, Status.Default }, afterAction);
            Assert.NotEqual(callerThread, actionThread);

            // A definition without actions changes only through the helpers, each change raised.
            checker.GetComponentDefinitionById(ComponentDefinitionStateId.ConnectionDefenition).Error("no server");
            Assert.True(changes.TryTake(out var afterError, 5000));
            Assert.Equal(new[] { Status.Success, Status.Error }, afterError);
        }

        [Fact]
        public void StatusSynonymsAreOneValueAndShowAsOneText()
        {
            // The helpers set Ok, Waiting and Warning; the screens test Success, Wait and
            // SuccessWithWarnings.
            Assert.Equal(Status.Success, Status.Ok);
            Assert.Equal(Status.Wait, Status.Waiting);
            Assert.Equal(Status.SuccessWithWarnings, Status.Warning);

            // The states go through the DTO and back into view data. The Settings id must get the
            // title Настройки, keep its messages and carry some status text, and null must give an
            // empty list.
            var view = LoadingSatusDataHelper.FillPluginStatus(ComponentDefinitionStateHelper.FillPluginStatusDto(new IComponentDefinitionState[]
            {
                new ComponentDefinitionState { Id = ComponentDefinitionStateId.Settings, Status = Status.Ok, Messages = new[] { "m" } }
            }));
            var component = Assert.Single(view.ComponentStatuses);
            Assert.Equal("Настройки", component.Title);
            Assert.Equal(new[] { "m" }, component.Messages);
            Assert.False(string.IsNullOrEmpty(component.Status));
            Assert.Empty(LoadingSatusDataHelper.FillPluginStatus(null).ComponentStatuses);
        }
    }
}
