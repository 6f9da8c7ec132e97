/*
 * Answers a scheduling policy query by turning it into LINQ over stored policy rows and wrapping
 * the matching rows as scheduling objects. Execute tests the wrapped query's runtime type in a
 * fixed order, and the first match decides the result's shape: one Policy, one CachePolicy, an
 * array of Policy, or an array of history entries. Any other query returns the raw rows as an
 * array. The calendar and lock given to the constructor are passed into every Policy it builds,
 * and the history branch also reads job requests through the journal data source.
 */
using System.Collections.Generic;
using System.Data.Objects.DataClasses;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Core;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;
using IPolicy = QuaveRen.Server.Scheduling.IPolicy;

namespace QuaveRen.Server.Controller.Scheduling
{
	/// <summary>
	/// Represent a <see cref="IQuery"/> that queries policies from the database.
	/// </summary>
	internal class PolicyQuery<TResult> : IPersistentQuery<QuaveRen.Server.Controller.Data.Policy, TResult>
	{
		/// <summary>
		/// The lock is never taken here; it is only handed to each Policy built from a row.
		/// </summary>
		private readonly ReaderWriterLockSlim _lock;
		private readonly ICalendar _calendar;
		private readonly IDataSource _journal;
		private readonly IQuery<IPolicy, TResult> _query;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyQuery{TResult}"/> class.
        /// </summary>
        /// <param name="syncLock">The synchronization lock.</param>
        /// <param name="calendar">The calendar.</param>
        /// <param name="journal">The journal.</param>
        /// <param name="query">The query to create a IPolicy.</param>
        /// <exception cref="System.ArgumentNullException">syncLock</exception>
        public PolicyQuery(ReaderWriterLockSlim syncLock, ICalendar calendar, IDataSource journal, IQuery<IPolicy, TResult> query)
		{
			// Every dependency is required, and a null argument throws before any field is
			// assigned.
			if (syncLock == null)
			{
				throw new System.ArgumentNullException("syncLock");
			}

			if (calendar == null)
			{
				throw new System.ArgumentNullException("calendar");
			}

			if (journal == null)
			{
				throw new System.ArgumentNullException("journal");
			}

			if (query == null)
			{
				throw new System.ArgumentNullException("query");
			}

			_lock = syncLock;
			_calendar = calendar;
			_journal = journal;
			_query = query;
		}
 
        /// <summary>
        /// Executes the query against the specified data source.
        /// </summary>
        /// <param name="source">The data source.</param>
        /// <returns>The query result.</returns>
		public TResult Execute(IQueryable<QuaveRen.Server.Controller.Data.Policy> source)
		{
			// Checks whether the implements query for policy instance
			var instanceQuery = _query as PolicyInstanceQuery;
			if (instanceQuery != null)
			{
				// The match is on the primary key, and a missing row returns default(TResult),
				// which is null for reference types.
				var result = source.FirstOrDefault(x => x.Id == instanceQuery.Id);
                if (result == null)
                {
                    return default(TResult);
                }
                // The cast goes through object because TResult is generic, so a caller asking for
                // a TResult that Policy cannot convert to gets an InvalidCastException at run
                // time.
                return (TResult)(object)new Policy(_calendar, _lock, result);
			}

			// Checks whether the implements query for cache policy
			var cachePolicyQuery = _query as CachePolicyQuery;

			if (cachePolicyQuery != null)
			{
				// The cache policy comes from the first row for the target that has no schedule,
				// so scheduled policies for the same target are ignored here.
				var policy = source.Where(x => x.Schedule == null && x.TargetId == cachePolicyQuery.TargetId).Select(x => x.CachePolicy).FirstOrDefault();
                if (policy == null)
                {
                    return default(TResult);
                }
                return (TResult)(object)new QuaveRen.Server.Controller.Scheduling.CachePolicy(policy);
			}

			// Checks whether the implements query for target policy
			var targetQuery = _query as TargetPolicyQuery;

			if (targetQuery != null)
			{
				var result = source.Where(x => x.TargetId == targetQuery.TargetId).ToArray();
                // ToArray runs the query first, so the Policy wrappers are built in memory over
                // the fetched rows.
                return (TResult)(object)result.Select(x => new Policy(_calendar, _lock, x)).ToArray();
			}

            var policyComparsionQuery = _query as PolicyComparsionQuery;

            if (policyComparsionQuery != null)
            {
                // The candidates are rows by the same creator, minus the compared policy itself,
                // and PolicyComparer then filters them in memory after ToArray.
                var result = source.Where(p => p.Id != policyComparsionQuery.Policy.Id && p.CreatedBy == policyComparsionQuery.Policy.CreatedBy).ToArray();
                return (TResult)(object) result.Where(x => new PolicyComparer(x).Equals(policyComparsionQuery.Policy)).Select(x => new Policy(_calendar, _lock, x)).ToArray();
            }

			// Checks whether the implements query for template
			var templateQuery = _query as TemplatePolicyQuery;

			if (templateQuery != null)
			{
				var result = source.Where(x => x.SharedPolicyTemplateId == templateQuery.TemplateId).ToArray();
                return (TResult)(object)result.Select(x => new Policy(_calendar, _lock, x)).ToArray();
			}

			// Checks whether the implements query for template count
			var templateCountQuery = _query as TemplatePolicyCountQuery;

			if (templateCountQuery != null)
			{
				// This returns the same array of Policy as the template query, not a number.
				var result = source.Where(x => x.SharedPolicyTemplateId == templateCountQuery.TemplateId).ToArray();
				return (TResult)(object)result.Select(x => new Policy(_calendar, _lock, x)).ToArray();
			}

			// Checks whether the implements query for policy history
			var historyQuery = _query as PolicyHistoryQuery;

			if (historyQuery != null)
			{
				// The projection fetches only the fields the history needs, and foreach enumerates
				// it row by row.
				var policies = source.Where(x => x.TargetId == historyQuery.TargetId)
					.Select(x => new
					{
						Id = x.Id,
						TargetId = x.TargetId,
						Name = x.Name,
						AccessionCode = x.JobEntryTemplate.AccessionCode,
						CachePolicy = x.CachePolicy,
						Type = x.Type
					});

				var histories = new List<PolicyHistoryEntry>();

				foreach (var policy in policies)
				{
					// Rows whose Type is not 0 add no history.
					if (policy.Type != 0)
					{
						continue;
					}

					// A null PolicyIds means no filter; otherwise the ids are compared as strings.
					if (historyQuery.PolicyIds != null)
					{
						if (!historyQuery.PolicyIds.Contains(policy.Id.ToString()))
						{
							continue;
						}
					}

					var cachePolicy = new CachePolicy(policy.CachePolicy);
					
					// Each policy gets its own journal query for job requests whose accession
					// string starts with the policy's accession code, newest 20 by scheduled time.
					var result = _journal.Query((IQueryable<JobRequest> requests) => requests.Where(x => x.JobEntry.Job.AccessionString.StartsWith(policy.AccessionCode))
							.Select(x => new
							{
								Id = x.Id,
								AccessionCode = x.JobEntry.Job.AccessionCode,
								JobRequestStatus = x.JobRequestStatus,
								JobId = x.JobEntry.Id,
								JobEntryStatus = x.JobEntry.JobEntryStatus,
								ScheduledTime = x.JobEntry.ScheduledTime,
								Data = x.JobEntry.Job.Data,
								TaskEntries = x.JobEntry.TaskEntries
							}).OrderByDescending(x => x.ScheduledTime).Take(20).ToArray());

					// Each entry's expiration is built from its scheduled time. A result that is
					// not an Expiration becomes null through the as cast, which IsExpired treats
					// as not expired.
					histories.AddRange(result.Select(x => new PolicyHistoryEntry(policy.Id, policy.Name, policy.TargetId, IsExpired(cachePolicy.Expiration.CreateExpiration(x.ScheduledTime) as Expiration),  new JournalEntry()
														 {
															Id = x.Id,
                        																	AccessionCode = x.AccessionCode,
														 	Status = JobQueue.Convert(x.JobRequestStatus, x.JobEntryStatus),
														 	ScheduledTime = x.ScheduledTime,
														 	Details = CreateDetails(x.AccessionCode, x.JobId, x.Data, x.TaskEntries.Select(taskEntry => taskEntry.Details.FromBinaryData<ITaskResult>()))
                                                         })));
				}

				// The per-policy lists are merged, re-sorted and cut to 20, so three policies with
				// 20 entries each give 60 candidates, of which the 20 newest remain.
				return (TResult)(object)histories.OrderByDescending(x => x.JournalEntry.ScheduledTime).Take(20).ToArray();
			}

			// Checks whether the implements query for accession code
			var accessionCodeQuery = _query as AccessionCodePolicyQuery;

			if (accessionCodeQuery != null)
			{
				// This looks for a policy whose template accession code is a prefix of the
				// requested code, so a requested "AB12" matches a template code "AB".
				var policy = source.Where(x => x.TargetId == accessionCodeQuery.TargetId && accessionCodeQuery.AccessionCode.StartsWith(x.JobEntryTemplate.AccessionCode)).FirstOrDefault();

				if (policy == null)
				{
					// With no prefix match, the target's unscheduled policy is the fallback.
					policy = source.Where(x => x.TargetId == accessionCodeQuery.TargetId && x.Schedule == null).FirstOrDefault();
				}

				if (policy != null)
				{
                    var result = policy;
				    return (TResult) (object) new Policy(_calendar, _lock, result);
				}

				return default(TResult);
			}
            
            // An unrecognized query type returns every row of the source unfiltered.
            return (TResult)(object)source.ToArray();
		}

		private static bool IsExpired(Expiration expiration)
		{
			// A policy counts as expired only when its absolute time is already past on the local
			// clock.
			return expiration != null && (expiration.Absolute < System.DateTime.Now);
		}

		private static IJournalEntryDetails CreateDetails(string accessionCode, System.Guid jobId, byte[] data, IEnumerable<ITaskResult> taskResults)
		{
			// The stored job is rebuilt from its accession code and bytes so that its definition
			// key can go with the task results.
			var job = Journal.PersistentJob.Create(accessionCode, data);
			var definition = job.GetDefinition();
			var details = new PersistentJournalEntryDetails(definition.Key, taskResults);
			return details;
		}
	}
}
