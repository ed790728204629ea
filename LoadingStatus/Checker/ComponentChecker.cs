/*
 * Keeps a list of loading-step definitions under one lock and runs each definition's actions in a
 * thread-pool task of its own. It reports any definition's state change as a change of the whole
 * checker. Readers get array snapshots taken under the lock, so they can enumerate while another
 * thread adds. StartProcessing runs only the definitions present when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LoadingStatus.Checker
{
    public class ComponentChecker<T> : IComponentChecker<T>
    {
        private readonly List<IComponentDefinition<T>> definitions = new List<IComponentDefinition<T>>();
        private readonly object locker = new object();
        private CancellationTokenSource cancellation = new CancellationTokenSource();

        public event Action<IComponentChecker<T>> Changed;

        public IEnumerable<T> ComponentStates
        {
            get
            {
                lock (locker)
                {
                    return definitions.Select(d => d.State).ToArray();
                }
            }
        }

        public IEnumerable<IComponentDefinition<T>> GetComponentDefinitions()
        {
            lock (locker)
            {
                return definitions.ToArray();
            }
        }

        public void AddComponentDefinition(IComponentDefinition<T> definition)
        {
            lock (locker)
            {
                definitions.Add(definition);
            }
            // The handler is attached outside the lock on every add, so adding one definition
            // twice raises Changed twice for each of its changes. Changed fires on whichever
            // thread calls ChangeState, usually an action's task.
            definition.Changed += d => Changed?.Invoke(this);
        }

        public void StartProcessing()
        {
            // The token is read once, so a later AbortProcessing, which swaps in a new source,
            // still cancels the tasks started here.
            var token = cancellation.Token;
            foreach (var definition in GetComponentDefinitions())
            {
                Task.Run(() =>
                {
                    foreach (var action in definition.Actions)
                    {
                        // Cancellation is checked only between actions, so an action already
                        // running is not interrupted.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        action(definition);
                    }
                }, token);
            }
        }

        public void AbortProcessing()
        {
            cancellation.Cancel();
            // A fresh source lets StartProcessing run again after an abort. Without it, every
            // later run would see a cancelled token and skip all actions.
            cancellation = new CancellationTokenSource();
        }

        public void Dispose() => AbortProcessing();
    }
}
