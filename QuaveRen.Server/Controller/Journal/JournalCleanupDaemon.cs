/*
 * Finds every job entry whose stored status byte is one of the ended statuses and deletes it with
 * the requests and task entries that point at it, all inside one Chain call on the data source; a
 * timer can repeat this, and Dispose stops it.
 */
using System;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Journal
{
    /// <summary>
    /// Removes the job entries that ended without a result (cancelled, overridden or aborted),
    /// with their task entries and requests; with a period, it does so on a timer.
    /// </summary>
    internal sealed class JournalCleanupDaemon : IJournalCleaner, IDisposable
    {
        /// <summary>
        /// Held as bytes because the JobEntryStatus column is a byte, so Contains compares raw
        /// column values.
        /// </summary>
        private static readonly byte[] EndedStatuses =
        {
            (byte)JobEntryStatus.Cancelled, (byte)JobEntryStatus.Overriden,
            (byte)JobEntryStatus.AbortedCancelled, (byte)JobEntryStatus.AbortedFailed
        };

        private readonly IDataSource _source;
        private Timer _timer;

        public JournalCleanupDaemon(IDataSource source, TimeSpan? period)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            _source = source;
            // Due time and period are equal, so the first cleanup runs one period after
            // construction; with no period, Clean runs only when called.
            if (period.HasValue)
                _timer = new Timer(_ => CleanSafe(), null, period.Value, period.Value);
        }

        public void Clean()
        {
            _source.Chain(source =>
            {
                var ids = source.Query<JobEntry, Guid[]>(entries => entries
                    .Where(x => EndedStatuses.Contains(x.JobEntryStatus)).Select(x => x.Id).ToArray());
                foreach (var id in ids)
                {
                    var entryId = id;
                    // Requests and task entries go first so that none is left referring to a
                    // removed entry.
                    source.Delete<JobRequest>(x => x.JobEntry.Id == entryId);
                    source.Delete<TaskEntry>(x => x.JobEntry.Id == entryId);
                    source.Delete<JobEntry>(x => x.Id == entryId);
                }
            });
        }

        public void Dispose()
        {
            var timer = Interlocked.Exchange(ref _timer, null);
            if (timer != null)
                timer.Dispose();
        }

        /// <summary>
        /// Catches and traces errors, because an exception escaping a timer callback would end the
        /// process.
        /// </summary>
        private void CleanSafe()
        {
            try
            {
                Clean();
            }
            catch (Exception e)
            {
                DiagContext.Controller.TraceError("Journal cleanup failed: " + e.Message);
            }
        }
    }
}
