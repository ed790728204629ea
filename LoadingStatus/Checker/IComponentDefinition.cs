using System;
using System.Collections.Generic;

namespace LoadingStatus.Checker
{
    /// <summary>
    /// One loading step: its state, and the actions that bring it to a result.
    /// </summary>
    public interface IComponentDefinition<T>
    {
        T State { get; }

        IEnumerable<Action<IComponentDefinition<T>>> Actions { get; }

        /// <summary>
        /// Raised on every ChangeState, with this definition.
        /// </summary>
        event Action<IComponentDefinition<T>> Changed;

        void ChangeState(T state);
    }
}
