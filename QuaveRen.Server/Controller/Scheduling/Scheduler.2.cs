/*
 * Serves as the entry point for policy storage and for turning calendar firings into queued jobs.
 * Select, Create and Destroy open a fresh ScheduleDataContext for each call. They guard database
 * work with a ReaderWriterLockSlim that is shared with the Policy and PolicyQuery objects they
 * create. When the calendar raises its event for a schedule, the license is checked first. Then
 * every policy using that schedule has its job template turned into a JobEntry, which is passed to
 * ScheduleJob subscribers.
 */
using System;
using System.Threading;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Scheduler : IScheduler
    {
        /// <summary>
        /// Appended to every generated job id, marking the job as one created by the calendar.
        /// </summary>
        public const string ScheduleJobSuffix = "-schedule";

        private readonly QuaveRen.Server.Servicing.IServiceProvider _serviceProvider;
        private readonly ICalendar _calendar;
        /// <summary>
        /// Supplied by the caller and handed on to the Policy and PolicyQuery objects, so all of
        /// them serialize against the same lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;
        private readonly IDataSource _journalSource;

        public Scheduler(
            QuaveRen.Server.Servicing.IServiceProvider serviceProvider, 
            ICalendar calendar, 
            ReaderWriterLockSlim syncLock,
            IDataSource journalSource)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (calendar == null)
            {
                throw new ArgumentNullException("calendar");
            }

            if (syncLock == null)
            {
                throw new ArgumentNullException("syncLock");
            }

            if (journalSource == null)
            {
                throw new ArgumentNullException("journalSource");
            }

            _serviceProvider = serviceProvider;
            _calendar = calendar;
            _lock = syncLock;
            _journalSource = journalSource;

            // From here on each calendar firing reaches OnCalendarEvent; the subscription is never
            // removed.
            _calendar.Event += OnCalendarEvent;
        }

        public event Action<JobEntry> ScheduleJob;

        public TResult Select<TResult>(IQuery<IPolicy, TResult> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            // A query that already understands the persisted Policy table runs directly. Any other
            // query is wrapped in PolicyQuery, which adapts it to the stored rows.
            var q = query as Data.IPersistentQuery<Data.Policy, TResult> ??
                new PolicyQuery<TResult>(_lock, _calendar, _journalSource, query);

            using (var dc = new ScheduleDataContext())
            {
                // Only the query's execution against the context is under the read lock; creating
                // the context is not.
                _lock.EnterReadLock();
                try
                {
                    return q.Execute(dc.Policies);
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public IPolicy Create()
        {
            // Non-key text fields start empty and both timestamps are set to local time. The row
            // is added to the context first, then written under the write lock before the Policy
            // wrapper is returned.
            using (var dc = new ScheduleDataContext())
            {
                var policy = new Data.Policy
                {
                    Id = Guid.NewGuid(),
                    TargetId = string.Empty,
                    Name = string.Empty,
                    CreationDate = DateTime.Now,
                    CreatedBy = string.Empty,
                    ModifiedDate = DateTime.Now,
                    ModifiedBy = string.Empty,
                    SharedPolicyTemplateId = string.Empty
                };

                dc.AddPolicy(policy);
                _lock.EnterWriteLock();
                try
                {
                    dc.SaveChanges();
                    return new Policy(_calendar, _lock, policy);
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        public void Destroy(IPolicy policy)
        {
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            // The policy's parts are cleared and saved before its row is deleted.
            policy.CachePolicy = null;
            policy.Distribution = null;
            policy.Schedule = null;
            policy.JobEntry = null;

            policy.Save();

            using (var dc = new ScheduleDataContext())
            {
                _lock.EnterWriteLock();
                try
                {
                    // A policy whose row is already gone is treated as destroyed, and nothing more
                    // happens.
                    var p = dc.Policies.FirstOrDefault(x => x.Id == policy.Id);
                    if (p == null)
                    {
                        return;
                    }

                    dc.DeletePolicy(p);
                    dc.SaveChanges();
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        private void OnCalendarEvent(long scheduleId, DateTime eventTime)
        {
            // Runs before any database work; without a usable license an InformationException
            // propagates to whoever raised the calendar event, and no jobs are queued.
            CheckLicense();

            using (var dc = new ScheduleDataContext())
            {
                // The upgradeable lock allows reading while other readers continue, and lets this
                // thread upgrade to the write lock without releasing it; only one thread at a time
                // can hold it.
                _lock.EnterUpgradeableReadLock();
                try
                {
                    var templates =
                        dc.Policies
                            .Where(x => x.Schedule.Id == scheduleId)
                            .Select(x => x.JobEntryTemplate).ToArray();

                    if (templates.Length == 0)
                    {
                        return;
                    }

                    // Exclusive access is taken only when at least one policy uses the schedule.
                    _lock.EnterWriteLock();
                    try
                    {
                        foreach (var template in templates)
                        {
                            QueueJob(new JobEntryTemplate(template), eventTime);
                        }
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
                finally
                {
                    _lock.ExitUpgradeableReadLock();
                }
            }
        }

        private void QueueJob(IJobEntryTemplate template, DateTime jobTime)
        {
            // With no subscribers the firing is dropped, since no JobEntry is built.
            if (ScheduleJob != null)
            {
                // For example, accession code "AB12" and version 3 give "AB12-3-schedule", so all
                // firings of one template version share an id.
                var id = string.Format("{0}-{1}{2}", template.AccessionCode, template.Version, ScheduleJobSuffix);
                ScheduleJob(new JobEntry(id, template.Priority, MergePolicy.None, jobTime, template.Job));
            }
        }

        private ILicenseManager LicenseManager
        {
            get { return _serviceProvider.Get<ILicenseManager>(); }
        }

        /// <summary>
        /// A missing manager, a missing license or an Invalid status reports no license, and
        /// Expired reports an expired license; any other status lets scheduling proceed.
        /// </summary>
        private void CheckLicense()
        {
            ILicenseManager manager = LicenseManager;
            if (manager == null)
            {
                throw new InformationException(Controller.Resources.SR.Scheduler_NoLicense);
            }

            var info = manager.GetLicenseInfo(SubjectFactory.GetControllerId());
            if (info == null || info.Status == LicenseStatus.Invalid)
            {
                throw new InformationException(Controller.Resources.SR.Scheduler_NoLicense);
            }

            if (info.Status == LicenseStatus.Expired)
            {
                throw new InformationException(Controller.Resources.SR.Scheduler_ExpiredLicense);
            }
        }
    }
}
