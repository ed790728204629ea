using System;
using System.Collections.Generic;

namespace LoadingStatus.Checker
{
    public class ComponentDefinition<T> : IComponentDefinition<T>
    {
        public ComponentDefinition(T state, params Action<IComponentDefinition<T>>[] actions)
        {
            State = state;
            Actions = actions ?? Array.Empty<Action<IComponentDefinition<T>>>();
        }

        public T State { get; private set; }

        public IEnumerable<Action<IComponentDefinition<T>>> Actions { get; }

        public event Action<IComponentDefinition<T>> Changed;

        /// <summary>
        /// Callers may hand back the same state object they changed in place, so the change is
        /// always reported.
        /// </summary>
        public void ChangeState(T state)
        {
            State = state;
            Changed?.Invoke(this);
        }
    }
}
