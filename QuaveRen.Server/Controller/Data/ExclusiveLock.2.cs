/*
 * Base class that opens three machine-wide named kernel objects (a mutex, a 100-slot semaphore and
 * an auto-reset event), which are shared by any process using the same names. Subclasses supply
 * DisposeImpl, and Dispose runs it before closing the handles.
 */
using System;
using System.Threading;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Supports mutual exclusion between readers and exclusive access for one writer from the concurrent processes.
    /// </summary>
    internal abstract class ExclusiveLock : IDisposable
    {
        private static readonly string MutexId = "Mutex.ExclusiveLock";
        private static readonly string SemaphoreId = "Semaphore.ExclusiveLock";
        private static readonly string EventId = "Event.ExclusiveLock";

        protected const int MaxReadersCount = 100;

        protected readonly Mutex _mutex;
        protected readonly Semaphore _semaphore;
        protected readonly EventWaitHandle _event;

        protected ExclusiveLock()
        {
            // The Global\ prefix puts each name in the global kernel namespace, so processes in
            // different sessions open the same objects.
            var formatId = new Func<string, string>(id => $@"Global\{id}");

            try
            {
                _mutex = new Mutex(false, formatId(MutexId));
                // The initial count equals the maximum, so 100 waits succeed before one blocks.
                _semaphore = new Semaphore(MaxReadersCount, MaxReadersCount, formatId(SemaphoreId));
                // The event starts signaled, and each signal releases one waiter before it resets.
                _event = new EventWaitHandle(true, EventResetMode.AutoReset, formatId(EventId));
            }
            catch
            {
                // This closes whichever handles opened before the failure, and suppressing
                // finalization stops the finalizer from disposing a half-built object.
                if (_mutex != null) _mutex.Close();
                if (_semaphore != null) _semaphore.Close();
                GC.SuppressFinalize(this);
                throw;
            }
        }

        ~ExclusiveLock()
        {
            Dispose();
        }

        protected abstract void DisposeImpl();

        public void Dispose()
        {
            // The subclass cleanup runs while all three handles are still open.
            DisposeImpl();
            _mutex.Close();
            _semaphore.Close();
            _event.Close();
            GC.SuppressFinalize(this);
        }
    }
}
