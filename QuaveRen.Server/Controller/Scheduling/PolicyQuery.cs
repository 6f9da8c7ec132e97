/*
 * Answers several kinds of policy lookups against a queryable set of stored policy records. It
 * picks the branch by the runtime type of the wrapped query object and casts the result to TResult
 * through object. Record-backed results are wrapped in Policy objects that share the calendar and
 * reader-writer lock given to the constructor. The history branch also reads the job journal
 * through the data source and consults the cache provider to flag succeeded runs. A query of no
 * known type gets the raw records as an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Controller.Caching;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
	internal class PolicyQuery<TResult> : IPersistentQuery<Data.Policy, TResult>
	{
		/// <summary>
		/// Caps both the journal rows read per policy and the final merged history list.
		/// </summary>
		private const int HistoryCount = 20;

		private readonly ReaderWriterLockSlim _lock;
		private readonly ICalendar _calendar;
		private readonly IDataSource _journal;
		private readonly IQuery<IPolicy, TResult> _query;
		private readonly QuaveRen.Server.Caching.ICacheProvider _cacheProvider;

		public PolicyQuery(ReaderWriterLockSlim syncLock, ICalendar calendar, IDataSource journal, IQuery<IPolicy, TResult> query, QuaveRen.Server.Caching.ICacheProvider cacheProvider)
		{
			if (syncLock == null)
			{
				throw new ArgumentNullException("syncLock");
			}

			if (calendar == null)
			{
				throw new ArgumentNullException("calendar");
			}

			if (journal == null)
			{
				throw new ArgumentNullException("journal");
			}

			if (query == null)
			{
				throw new ArgumentNullException("query");
			}

			if (cacheProvider == null)
			{
				throw new ArgumentNullException("cacheProvider");
			}

			_lock = syncLock;
			_calendar = calendar;
			_journal = journal;
			_query = query;
			_cacheProvider = cacheProvider;
		}

		/// <summary>
		/// Types are tested in order and the first match wins. Each cast assumes TResult fits that
		/// branch (a Policy, CachePolicy, Policy array or PolicyHistoryEntry array); otherwise the
		/// cast throws InvalidCastException.
		/// </summary>
		public TResult Execute(IQueryable<Data.Policy> source)
		{
			var instanceQuery = _query as PolicyInstanceQuery;
			if (instanceQuery != null)
			{
				var policy = source.FirstOrDefault(x => x.Id == instanceQuery.Id);
				if (policy == null)
				{
					return default(TResult);
				}

				return (TResult)(object)new Policy(_calendar, _lock, policy);
			}

			var cachePolicyQuery = _query as CachePolicyQuery;
			if (cachePolicyQuery != null)
			{
				// Only unscheduled policies of the target are considered. A missing record or a
				// null cache policy yields default.
				var cachePolicy = source
					.Where(x => x.Schedule == null && x.TargetId == cachePolicyQuery.TargetId)
					.Select(x => x.CachePolicy)
					.FirstOrDefault();
				if (cachePolicy == null)
				{
					return default(TResult);
				}

				return (TResult)(object)new CachePolicy(cachePolicy);
			}

			var targetQuery = _query as TargetPolicyQuery;
			if (targetQuery != null)
			{
				// ToArray materializes the records first, so Policy objects are built in memory
				// rather than by the query provider.
				return (TResult)(object)source
					.Where(x => x.TargetId == targetQuery.TargetId)
					.ToArray()
					.Select(x => new Policy(_calendar, _lock, x))
					.ToArray();
			}

			var policyComparsionQuery = _query as PolicyComparsionQuery;
			if (policyComparsionQuery != null)
			{
				// Candidates exclude the compared policy itself and keep only those with the same
				// CreatedBy. The PolicyComparer check runs in memory after ToArray.
				return (TResult)(object)source
					.Where(p => p.Id != policyComparsionQuery.Policy.Id && p.CreatedBy == policyComparsionQuery.Policy.CreatedBy)
					.ToArray()
					.Where(x => new PolicyComparer(x).Equals(policyComparsionQuery.Policy))
					.Select(x => new Policy(_calendar, _lock, x))
					.ToArray();
			}

			var templateQuery = _query as TemplatePolicyQuery;
			if (templateQuery != null)
			{
				return (TResult)(object)source
					.Where(x => x.SharedPolicyTemplateId == templateQuery.TemplateId)
					.ToArray()
					.Select(x => new Policy(_calendar, _lock, x))
					.ToArray();
			}

			var templateCountQuery = _query as TemplatePolicyCountQuery;
			if (templateCountQuery != null)
			{
				return (TResult)(object)source
					.Where(x => x.SharedPolicyTemplateId == templateCountQuery.TemplateId)
					.ToArray()
					.Select(x => new Policy(_calendar, _lock, x))
					.ToArray();
			}

			var historyQuery = _query as PolicyHistoryQuery;
			if (historyQuery != null)
			{
				// Projects only the fields the history needs, including the template's accession
				// code used as the journal prefix.
				var query =
					from policy in source.Where(x => x.TargetId == historyQuery.TargetId)
					select new
					{
						policy.Id,
						policy.TargetId,
						policy.Name,
						policy.JobEntryTemplate.AccessionCode,
						policy.CachePolicy,
						policy.Type
					};
				var entries = new List<PolicyHistoryEntry>();
				foreach (var policy in query)
				{
					var policyType = (PolicyType) policy.Type;
					// Only Report and Snapshot policies produce history. When PolicyIds is set, a
					// policy is skipped unless the string form of its Id is in the list.
					if (policyType == PolicyType.Report || policyType == PolicyType.Snapshot)
					{
						if (historyQuery.PolicyIds != null &&
							!historyQuery.PolicyIds.Contains(policy.Id.ToString()))
						{
							continue;
						}

						new CachePolicy(policy.CachePolicy);
						// Journal requests whose accession string starts with the policy's
						// accession code are taken newest first, at most HistoryCount per policy.
						var queryResult = _journal.Query((IQueryable<JobRequest> requests) =>
						{
							var journalEntries =
								from request in requests
								where request.JobEntry.Job.AccessionString.StartsWith(policy.AccessionCode)
								select new
								{
									request.Id,
									request.JobEntry.Job.AccessionCode,
									request.JobRequestStatus,
									JobId = request.JobEntry.Id,
									request.JobEntry.JobEntryStatus,
									request.JobEntry.ScheduledTime,
									request.JobEntry.Job.Data,
									request.JobEntry.Details
								};

							return journalEntries
								.OrderByDescending(x => x.ScheduledTime)
								.Take(HistoryCount)
								.ToArray();
						});

						entries.AddRange(queryResult.Select(
											 x => new PolicyHistoryEntry(
												  policyId: policy.Id,
												  policyName: policy.Name,
												  targetId: policy.TargetId,
                                                  isExpired: JobQueue.Convert(x.JobRequestStatus, x.JobEntryStatus) == JournalEntryStatus.Succeeded && !IsExistsInCache(policy.Name, JobEntryDetails.FromBytes(x.Details)),
												  journalEntry: new Implementation.JournalEntry
												  {
													  Id = x.Id,
													  AccessionCode = x.AccessionCode,
													  Status = JobQueue.Convert(x.JobRequestStatus, x.JobEntryStatus),
													  ScheduledTime = x.ScheduledTime,
													  Details = CreateDetails(x.AccessionCode, x.Data, JobEntryDetails.FromBytes(x.Details))
												  })));
					}
				}

				// Entries from all policies are merged and re-sorted. For example, three policies
				// with 20 rows each give 60 entries, trimmed to the newest 20.
				return (TResult)(object)entries.OrderByDescending(x => x.JournalEntry.ScheduledTime).Take(HistoryCount).ToArray();
			}

			var accessionCodeQuery = _query as AccessionCodePolicyQuery;
			if (accessionCodeQuery != null)
			{
				// First looks for a policy on the target whose template accession code is a prefix
				// of the requested code. If none matches, it falls back to any unscheduled policy
				// on the target that is neither Cache nor Snapshot.
				var policy = source.FirstOrDefault(
					x => x.TargetId == accessionCodeQuery.TargetId &&
						 accessionCodeQuery.AccessionCode.StartsWith(x.JobEntryTemplate.AccessionCode));
				if (policy == null)
				{
					policy = source.FirstOrDefault(
						x => (PolicyType)x.Type != PolicyType.Cache &&
							 (PolicyType)x.Type != PolicyType.Snapshot &&
							 x.TargetId == accessionCodeQuery.TargetId && x.Schedule == null);
				}

				if (policy == null)
				{
					return default(TResult);
				}

				return (TResult)(object)new Policy(_calendar, _lock, policy);
			}

			return (TResult)(object)source.ToArray();
		}

		/// <summary>
		/// The key is the task id in "N" format (32 hex digits, no hyphens), a backslash, then the
		/// policy name. Returns true only for a RemoteCache value whose NonExistentKey is null or
		/// empty. Null details give false.
		/// </summary>
		private bool IsExistsInCache(string name, JobEntryDetails details)
		{
			if (details == null)
			{
				return false;
			}

			var cacheKey = string.Format("{0}\\{1}", details.TaskId.ToString("N"), name);
			var value = _cacheProvider.Lookup(cacheKey);
			var cache = value as RemoteCache;
			return cache != null && string.IsNullOrEmpty(cache.NonExistentKey);
		}

		/// <summary>
		/// The key comes from the job definition rebuilt from the accession code and data. Task id
		/// and result are read from details through IfNotNull.
		/// </summary>
		private static IJournalEntryDetails CreateDetails(string accessionCode, byte[] data, JobEntryDetails details)
		{
			return new PersistentJournalEntryDetails(
				PersistentJob.Create(accessionCode, data).GetDefinition().Key,
				details.IfNotNull(c => c.TaskId),
				details.IfNotNull(c => c.Result));
		}
	}
}
