/*
 * Opens three system-wide named kernel objects, shared by every instance in any process or session
 * because of the Global prefix: a mutex, a semaphore with MaxReadersCount slots and an auto-reset
 * event. Subclasses coordinate through these protected handles and free their own resources in
 * DisposeImpl, which Dispose runs before closing the handles.
 */
using System;
using System.Threading;

namespace QuaveRen.Server
{
    internal abstract class ExclusiveLock : IDisposable
    {
        #region Data members

        /// <summary>
        /// Used as both the initial and the maximum count of the semaphore, so at most 100 holders
        /// at once.
        /// </summary>
        protected const int MaxReadersCount = 100;

        private static readonly string MutexId = "Mutex.ExclusiveLock";
        private static readonly string SemaphoreId = "Semaphore.ExclusiveLock";
        private static readonly string EventId = "Event.ExclusiveLock";

        protected readonly Mutex _mutex;
        protected readonly Semaphore _semaphore;
        protected readonly EventWaitHandle _event;

        #endregion

        #region Constructors

        static ExclusiveLock()
        {
            // Replaces the field initializer values, so these are the names actually opened.
            MutexId = "{E46356D1-BE80-44c2-9A43-2C85B1A820F4}";
            SemaphoreId = "{F787CC5C-4100-4F07-BE7D-970F35335BCF}";
            EventId = "{F7EB9D59-5FD5-4BAC-8BB5-30281714F96E}";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveLock" /> class.
        /// </summary>
        protected ExclusiveLock()
        {
            Func<string, string> getUniqueName = (id) => String.Format("Global\\{0}", id);
            _mutex = new Mutex(false, getUniqueName(MutexId));
            _semaphore = new Semaphore(MaxReadersCount, MaxReadersCount, getUniqueName(SemaphoreId));
            // Starts signaled, and auto-reset lets one waiter through per signal.
            _event = new EventWaitHandle(true, EventResetMode.AutoReset, getUniqueName(EventId));
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ExclusiveLock"/> class.
        /// </summary>
        ~ExclusiveLock()
        {
            this.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Disposes implementation-specific resource.
        /// </summary>
        protected abstract void DisposeImpl();

        public void Dispose()
        {
            // Runs first so subclass cleanup can still use the handles.
            this.DisposeImpl();
            if (_mutex != null) _mutex.Close();
            if (_semaphore != null) _semaphore.Close();
            if (_event != null) _event.Close();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
