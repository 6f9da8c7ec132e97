namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents an exclusive lock which should automatically protect access to objects from other reader locks.
    /// <remarks>Do not reference this object, it will automatically disposed by transaction you need not to use it.</remarks>
    /// </summary>
    internal sealed class ReaderExclusiveLock : ExclusiveLock
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveLock"/> class.
        /// </summary>
        public ReaderExclusiveLock()
        {
            // Taking the mutex first keeps readers out while a writer holds it. The mutex is
            // released as soon as a semaphore slot is taken, so readers do not block each other.
            _mutex.WaitOne();

            _semaphore.WaitOne();
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Called when this instance is disposing.
        /// </summary>
        protected override void DisposeImpl()
        {
            // Release returns the count before release. For example, 99 + 1 == 100 means this was
            // the last reader, so a waiting writer is woken.
            if (_semaphore.Release() + 1 == MaxReadersCount)
            {
                _event.Set();
            }
        }
    }
}
