using System;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents an exclusive lock which should automatically protect access to objects from other writer or reader locks.
    /// <remarks>Do not reference this object, it will automatically disposed by transaction you need not to use it.</remarks>
    /// </summary>
    internal sealed class WriterExclusiveLock : ExclusiveLock
    {
        /// <summary>
        /// Bounds each wait in milliseconds, so a missed event signal delays the writer by at most
        /// this long per round.
        /// </summary>
        private const int EventWaitTimeout = 125;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveLock"/> class.
        /// </summary>
        public WriterExclusiveLock()
        {
            /* We use combine both semaphore and shared event to meet our purpose which
             * will wait until all the readers have left their locks.
             *
             * To wait until all semaphore handles will be released we need to make a loop
             * that constantly try to enter the handle or wait until the shared event with automatic reset will be notified.
             *
             * We add a small interval to the semaphore waiting timeout for reliability of the algorithm.
             * In the worst case this piece of code will wait until all semaphore handles will be released,
             * but in most cases it will wait only until writers leave the lock. Suppose two threads get the date at the same time - a reader from the semaphore and the record from the event
             * If the event has ignored, the writer will lock until the timeout expires.
             */
            _mutex.WaitOne();

            // The probe takes a slot and returns it at once. If the count before release + 1
            // equals MaxReadersCount, no other reader holds a slot; for example, 99 + 1 == 100.
            Func<bool> allReadersLeft = () =>
            {
                _semaphore.WaitOne();
                return (_semaphore.Release() + 1) == MaxReadersCount;
            };
            // The mutex stays held throughout, so no new reader can take a slot. The loop only
            // waits for readers already inside to leave.
            while (!allReadersLeft())
            {
                _event.WaitOne(EventWaitTimeout);
            }
        }

        /// <summary>
        /// Called when this instance is disposing.
        /// </summary>
        protected override void DisposeImpl()
        {
            // Only the mutex is held here, because the probe already returned its semaphore slot.
            // ReleaseMutex must run on the thread that acquired the mutex, so the lock has to be
            // disposed on the thread that created it.
            _mutex.ReleaseMutex();
        }
    }
}
