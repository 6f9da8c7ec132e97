using System;
using System.Threading;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents an exclusive lock which should automatically protect access to objects from other locks.
    /// <remarks>Do not reference this object, it will automatically disposed by transaction you need not to use it.</remarks>
    /// </summary>
    internal abstract class ExclusiveLock : IDisposable
    {
        /// <summary>
        /// These names identify one set of kernel objects shared by every process on the machine.
        /// </summary>
        private static readonly string MutexId = "Mutex.ExclusiveLock";
        private static readonly string SemaphoreId = "Semaphore.ExclusiveLock";
        private static readonly string EventId = "Event.ExclusiveLock";

        /// <summary>
        /// The max readers count
        /// </summary>
        protected const int MaxReadersCount = 100;
        /// <summary>
        /// The mutex
        /// </summary>
        protected readonly Mutex _mutex;
        /// <summary>
        /// The semaphore
        /// </summary>
        protected readonly Semaphore _semaphore;
        /// <summary>
        /// The event
        /// </summary>
        protected readonly EventWaitHandle _event;
        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveLock"/> class.
        /// </summary>
        protected ExclusiveLock()
        {
            // The "Global\" prefix puts the objects in the machine-wide namespace, so processes in
            // different sessions share them. When an object with the name already exists it is
            // opened, and the initial values below apply only to whoever creates it first.
            Func<string, string> globalName = id => String.Format("Global\\{0}", id);
            try
            {
                _mutex = new Mutex(false, globalName(MutexId));
                // Starts full: each active reader holds one of the MaxReadersCount slots, and all
                // slots free means no reader is inside.
                _semaphore = new Semaphore(MaxReadersCount, MaxReadersCount, globalName(SemaphoreId));
                // Starts signaled. Auto-reset means each Set wakes at most one waiting writer.
                _event = new EventWaitHandle(true, EventResetMode.AutoReset, globalName(EventId));
            }
            catch
            {
                if (_mutex != null) _mutex.Close();
                if (_semaphore != null) _semaphore.Close();
                GC.SuppressFinalize(this);
                throw;
            }
        }

        /// <summary>
        /// Called when this instance is disposing.
        /// </summary>
        protected abstract void DisposeImpl();

        /// <summary>
        /// Reached only if Dispose was never called. It calls DisposeImpl from the finalizer
        /// thread.
        /// </summary>
        ~ExclusiveLock()
        {
            Dispose();
        }
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // DisposeImpl runs before the handles are closed, because it still uses them.
            DisposeImpl();

            _mutex.Close();
            _semaphore.Close();
            _event.Close();

            GC.SuppressFinalize(this);
        }
    }
}
