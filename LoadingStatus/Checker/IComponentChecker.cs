using System;
using System.Collections.Generic;

namespace LoadingStatus.Checker
{
    /// <summary>
    /// Keeps the loading steps of one screen or plug-in in the order they were added and runs
    /// their actions.
    /// </summary>
    public interface IComponentChecker<T> : IDisposable
    {
        /// <summary>
        /// Raised, with this checker, whenever a definition's state changes.
        /// </summary>
        event Action<IComponentChecker<T>> Changed;

        /// <summary>
        /// The states of the definitions in insertion order, as a snapshot.
        /// </summary>
        IEnumerable<T> ComponentStates { get; }

        IEnumerable<IComponentDefinition<T>> GetComponentDefinitions();

        void AddComponentDefinition(IComponentDefinition<T> definition);

        /// <summary>
        /// Runs each definition's actions, in order, on a thread of its own.
        /// </summary>
        void StartProcessing();

        /// <summary>
        /// Actions not started yet are skipped; running ones finish on their own.
        /// </summary>
        void AbortProcessing();
    }
}
