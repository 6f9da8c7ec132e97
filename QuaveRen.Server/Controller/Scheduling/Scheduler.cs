/*
 * Stores scheduling policies and turns calendar events into jobs. Each read or write of the policy
 * store uses a fresh ScheduleDataContext and the ReaderWriterLockSlim passed in, which is also
 * handed to every Policy and PolicyQuery built here, so all of them share one lock. When the
 * calendar raises an event for a schedule, the licence is checked first. Then every policy on that
 * schedule contributes its job template, and one JobEntry per template goes to the ScheduleJob
 * subscribers.
 */
using System;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Scheduling;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using JobEntry = QuaveRen.Server.Implementation.JobEntry;

namespace QuaveRen.Server.Controller.Scheduling
{
	internal class Scheduler : IScheduler
	{
		/// <summary>
		/// Appended to the ids of scheduled jobs built in QueueJob.
		/// </summary>
		public const string ScheduleJobSuffix = "-schedule";

		private readonly IServiceProvider _serviceProvider;
		private readonly ICalendar _calendar;
		private readonly ReaderWriterLockSlim _lock;
		private readonly IDataSource _journalSource;

		public Scheduler(IServiceProvider serviceProvider, ICalendar calendar, ReaderWriterLockSlim syncLock, IDataSource journalSource)
		{
			if (serviceProvider == null)
				throw new ArgumentNullException("serviceProvider");
			if (calendar == null)
				throw new ArgumentNullException("calendar");
			if (syncLock == null)
				throw new ArgumentNullException("syncLock");

			if (journalSource == null)
				throw new ArgumentNullException("journalSource");

			_serviceProvider = serviceProvider;
			_calendar = calendar;
			_lock = syncLock;
			_journalSource = journalSource;

			// From construction on, calendar events run OnCalendarEvent.
			_calendar.Event += OnCalendarEvent;
		}

		#region Implementation of IScheduler

		public event Action<JobEntry> ScheduleJob;

		public TResult Select<TResult>(IQuery<IPolicy, TResult> query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			// A query that already runs against stored policies is used directly; any other is
			// wrapped in a PolicyQuery with the lock, calendar, journal and cache provider.
			IPersistentQuery<Data.Policy, TResult> policyQuery = query as IPersistentQuery<Data.Policy, TResult> ??
				new PolicyQuery<TResult>(_lock, _calendar, _journalSource, query, _serviceProvider.Get<Server.Caching.ICacheProvider>());

			using (ScheduleDataContext dataSource = new ScheduleDataContext())
			{
				_lock.EnterReadLock();
				try
				{
					return policyQuery.Execute(dataSource.Policies);
				}
				finally
				{
					_lock.ExitReadLock();
				}
			}
		}

		public IPolicy Create()
		{
			using (ScheduleDataContext dataSource = new ScheduleDataContext())
			{
				// Empty strings fill the mandatory columns so the row can be saved before a caller
				// sets real values.
				var policy = new Data.Policy
				{
					Id = Guid.NewGuid(),

					// mandatory fields
					TargetId = string.Empty,
					ParentId = string.Empty,
					Name = string.Empty,
					CreationDate = DateTime.Now,
					CreatedBy = string.Empty,
					ModifiedDate = DateTime.Now,
					ModifiedBy = string.Empty,
					SharedPolicyTemplateId = string.Empty
				};

				dataSource.AddPolicy(policy);

				_lock.EnterWriteLock();
				try
				{
					dataSource.SaveChanges();
					// The wrapper is built while the write lock is still held.
					return new QuaveRen.Server.Controller.Scheduling.Policy(_calendar, _lock, policy);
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
				throw new ArgumentNullException("policy");

			// Associations are cleared and saved through the policy before its row is deleted.
			policy.CachePolicy = null;
			policy.Distribution = null;
			policy.Schedule = null;
			policy.JobEntry = null;
			policy.Save();

			using (ScheduleDataContext dataSource = new ScheduleDataContext())
			{
				_lock.EnterWriteLock();
				try
				{
					Data.Policy deletedPolicy = dataSource.Policies.FirstOrDefault(x => x.Id == policy.Id);

					// A policy already missing from the store is skipped without error.
					if (deletedPolicy != null)
					{
						dataSource.DeletePolicy(deletedPolicy);
						dataSource.SaveChanges();
					}
				}
				finally
				{
					_lock.ExitWriteLock();
				}
			}
		}

		#endregion

		private void OnCalendarEvent(long scheduleId, DateTime eventTime)
		{
			// Throws InformationException before any data is read if the licence is missing,
			// invalid or expired, so no jobs are queued.
			CheckLicense();

			using (ScheduleDataContext dataSource = new ScheduleDataContext())
			{
				// The upgradeable read lock lets the template lookup run alongside plain readers
				// and later move to the write lock without releasing it; only one thread can hold
				// it at a time.
				_lock.EnterUpgradeableReadLock();
				try
				{
					Data.JobEntryTemplate[] templates = dataSource.Policies.Where(x => x.Schedule.Id == scheduleId)
						.Select(x => x.JobEntryTemplate).ToArray();

					// With no policy on this schedule the write lock is never taken.
					if (templates.Length == 0)
						return;

					_lock.EnterWriteLock();
					try
					{
						foreach (Data.JobEntryTemplate template in templates)
						{
							QueueJob(new Controller.Scheduling.JobEntryTemplate(template), eventTime);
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
			// With no subscribers the template produces no job.
			if (ScheduleJob != null)
			{
				// AccessionCode "R7" with Version 2 gives "R7-2-schedule".
				string id = string.Format("{0}-{1}{2}", template.AccessionCode, template.Version, ScheduleJobSuffix);
				var jobEntry = new JobEntry(id, template.Priority, MergePolicy.None, jobTime, template.Job);
				ScheduleJob.Invoke(jobEntry);
			}
		}

		private ILicenseManager LicenseManager
		{
			get
			{
				// Resolved from the service provider on every access, so each licence check uses
				// whatever manager is registered at that moment.
				return _serviceProvider.Get<ILicenseManager>();
			}
		}

		/// <summary>
		/// A missing manager, missing info or Invalid status gives the no-licence message.
		/// Expired gives its own message. Any other status passes.
		/// </summary>
		private void CheckLicense()
		{
			ILicenseManager lm = LicenseManager;
			if (lm == null)
				throw new InformationException(SR.Scheduler_NoLicense);

			var info = lm.GetLicenseInfo(SubjectFactory.GetControllerId());
			if (info == null || info.Status == LicenseStatus.Invalid)
				throw new InformationException(SR.Scheduler_NoLicense);

			if (info.Status == LicenseStatus.Expired)
				throw new InformationException(SR.Scheduler_ExpiredLicense);
		}
	}
}
