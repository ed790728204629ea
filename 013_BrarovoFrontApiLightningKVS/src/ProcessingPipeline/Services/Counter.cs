using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces;
using System.Threading;

namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services
{
    /// <summary>
    /// Счетчик обработанных разделов.
    /// </summary>
    public class Counter : ICounter
    {
        /// <summary>
        /// Счетчик обработанных разделов.
        /// </summary>
        private int count;

        /// <summary>
        /// Потокобезопасна блокировка.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Количество обработанных разделов.
        /// </summary>
        public int Count
        {
            // The getter is a plain read and is not synchronized with Increment or Decrement, so a
            // concurrent caller may see a value that is about to change.
            get
            {
                return this.count;
            }
        }

        /// <summary>
        /// Увеличение счетчика.
        /// </summary>
        public void Increment()
        {
            // The atomic increment keeps concurrent updates from being lost; the event then fires
            // outside any lock, so handlers may see a value already changed again.
            Interlocked.Increment(ref this.count);
            this.ChangedEventHandler?.Invoke();
        }

        /// <summary>
        /// Уменьшение счетчика.
        /// </summary>
        public void Decrement()
        {
            Interlocked.Decrement(ref this.count);
            this.ChangedEventHandler?.Invoke();
        }

        /// <summary>
        /// Событие изменения счетчика.
        /// </summary>
        public event CounterChangedEventHendler ChangedEventHandler;

        /// <summary>
        /// Сброс счетчика.
        /// </summary>
        public void Reset()
        {
            // Reset is a plain write with no Interlocked call and raises no change event, so
            // subscribers are not told about it.
            this.count = 0;
        }
    }
}
