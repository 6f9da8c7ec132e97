/*
 * Decides whether a stored policy record and an IPolicy describe the same policy, stopping at the
 * first field that differs. PolicyComparer first compares plain fields on the record. It then
 * loads each related record (schedule, distribution, job entry template, cache policy) when needed
 * and hands it to a nested comparer for that part. Each nested comparer decodes its record's
 * stored bytes once in its constructor and compares the result with the other side's typed object
 * in Equals. Ordered collections are matched by position, so the same items in another order count
 * as different.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using Schedule = QuaveRen.Server.Controller.Data.Schedule;
using Distribution = QuaveRen.Server.Controller.Data.Distribution;
using JobEntryTemplate = QuaveRen.Server.Controller.Data.JobEntryTemplate;
using CachePolicy = QuaveRen.Server.Controller.Data.CachePolicy;
using QuaveRen.Server.Serialization;

namespace QuaveRen.Server.Controller.Scheduling
{
	internal class PolicyComparer : IEquatable<IPolicy>
	{
		/// <summary>
		/// The record under comparison; Equals loads its references as a side effect, so its load
		/// state can change after a call.
		/// </summary>
		private readonly Data.Policy _policy;

		public PolicyComparer(Data.Policy policy)
		{
			_policy = policy;
		}

		/// <summary>
		/// Plain fields are compared before any reference is loaded, so a mismatch there returns
		/// without loading anything.
		/// </summary>
		public bool Equals(IPolicy other)
		{
			if (_policy.CreatedBy != other.CreatedBy)
				return false;

			if (_policy.SharedPolicyTemplateId != other.SharedPolicyTemplateId)
				return false;

			if (_policy.TargetId != other.TargetId)
				return false;

			// Loading has to happen before the nested comparer is built, because each comparer
			// reads the related record in its constructor.
			if (!_policy.ScheduleReference.IsLoaded)
				_policy.ScheduleReference.Load();

			if(!(new ScheduleComparer(_policy.Schedule).Equals(other.Schedule)))
				return false;

			if (!_policy.DistributionReference.IsLoaded)
				_policy.DistributionReference.Load();

			if (!(new DistributionComparer(_policy.Distribution).Equals(other.Distribution)))
				return false;

			if (!_policy.JobEntryTemplateReference.IsLoaded)
				_policy.JobEntryTemplateReference.Load();

			if (!(new JobEntryTemplateComparer(_policy.JobEntryTemplate).Equals(other.JobEntry)))
				return false;

			if (!_policy.CachePolicyReference.IsLoaded)
				_policy.CachePolicyReference.Load();

			// The cache policy is the last check, so its result is the overall answer.
			return (new CachePolicyComparer(_policy.CachePolicy).Equals(other.CachePolicy));
		}

		class ScheduleComparer : IEquatable<ISchedule>
		{
			private readonly Schedule _schedule;
			/// <summary>
			/// Decoded once from the schedule's stored bytes; null when the schedule or its bytes
			/// are null.
			/// </summary>
			private readonly RecurrenceSet _recurrenceSet;

			public ScheduleComparer(Schedule schedule)
			{
				_schedule = schedule;
				// Only the serialized recurrence set is kept; when the schedule is null it stays
				// null, and Equals checks for that before reading it.
				if (_schedule != null)
					_recurrenceSet = Deserialize(_schedule.RecurrenceSet);
			}

			/// <summary>
			/// Two null schedules are equal, and so are two missing recurrence sets; a null on only
			/// one side means different.
			/// </summary>
			public bool Equals(ISchedule other)
			{
				if ((_schedule == null) != (other == null))
					return false;
				if (_schedule == null)
					return true;
				if ((_recurrenceSet == null) != (other.RecurrenceSet == null))
					return false;
				if (_recurrenceSet == null)
					return true;

				// Rules are paired by index, so the same rules in a different order compare as
				// different.
				if (_recurrenceSet.StartDate != other.RecurrenceSet.StartDate)
					return false;

				if (_recurrenceSet.RecurrenceRules.Length != other.RecurrenceSet.RecurrenceRules.Length)
					return false;

				for (int i = 0; i < _recurrenceSet.RecurrenceRules.Length; i++)
				{
					var rule = _recurrenceSet.RecurrenceRules[i];
					var otherRule = other.RecurrenceSet.RecurrenceRules[i];

					if (rule.Interval != otherRule.Interval)
						return false;

					if (rule.Frequency != otherRule.Frequency)
						return false;

					if (rule.ByDayList.Length != otherRule.ByDayList.Length)
						return false;

					// ByDay entries must match in order as well as content; a rule listing Monday
					// then Friday differs from one listing Friday then Monday.
					for (int k = 0; k < rule.ByDayList.Length; k++)
					{
						var day = rule.ByDayList[k];
						var otherDay = otherRule.ByDayList[k];

						if (day.DayOfWeek != otherDay.DayOfWeek)
							return false;

						if (day.Ordinal != otherDay.Ordinal)
							return false;
					}
				}

				return true;
			}

			/// <summary>
			/// Null bytes stand for no recurrence set; anything else goes to the recurrence set
			/// serializer.
			/// </summary>
			private static RecurrenceSet Deserialize(byte[] recurrenceSet)
			{
				if (recurrenceSet == null)
					return null;

				return RecurrenceSetSerializer.Deserialize(recurrenceSet);
			}
		}

		class DistributionComparer : IEquatable<IDistribution>
		{
			private readonly Distribution _distribution;
			/// <summary>
			/// Holds the decoded methods; Deserialize wraps the single stored method in an array of
			/// length one.
			/// </summary>
			private readonly DistributionMethod[] _methods;


			public DistributionComparer(Distribution distribution)
			{
				_distribution = distribution;
				if (_distribution != null)
					_methods = Deserialize(distribution.Methods);
			}

			public bool Equals(IDistribution other)
			{
				if ((_distribution == null && other != null) || (_distribution != null && other == null))
					return false;

				// Are they both empty?
				if (_distribution == null && other == null)
					return true;

				// This side never holds more than one method, so the other side must also have
				// exactly one to match; a distribution with two methods fails here, since 1 does
				// not equal 2.
				if (_methods.Length != other.Methods.Length)
					return false;


				for (int i = 0; i < _methods.Length; i++)
				{
					var method = _methods[i];
					var otherMethod = other.Methods[i];

					// Both sides need the exact same runtime type, which guarantees the `as` casts
					// below return non-null on the other side too.
					if (method.GetType() != otherMethod.GetType())
						return false;

					var email = method as EMailDistribution;
					if (email != null)
					{
						var otherEMail = otherMethod as EMailDistribution;

						// Check against the set of EMail properties
						if (email.AsAttachment != otherEMail.AsAttachment)
							return false;
						if (email.AsLink != otherEMail.AsLink)
							return false;
						if (email.BaseUri != otherEMail.BaseUri)
							return false;
						if (email.MessageBody != otherEMail.MessageBody)
							return false;
						if (email.Subject != otherEMail.Subject)
							return false;
						// Recipient lists must both be null or both present; present lists are
						// compared entry by entry in order.
						if ((email.To == null && otherEMail.To != null) || (email.To != null && otherEMail.To == null))
							return false;
						if (email.To != null && otherEMail.To != null)
						{
							if (email.To.Length != otherEMail.To.Length)
								return false;

							for (int k = 0; k < email.To.Length; k++)
							{
								var to = email.To[k];
								var otherTo = otherEMail.To[k];
								if (to != otherTo)
									return false;
							}
						}
					}

					// Methods that are neither e-mail nor file share pass on the type check alone.
					var fileShare = method as FileShareDistribution;
					if (fileShare != null)
					{
						var otherFileShare = otherMethod as FileShareDistribution;

						if (fileShare.ExistingBehavior != otherFileShare.ExistingBehavior)
							return false;
						if (fileShare.FileName != otherFileShare.FileName)
							return false;
						if (fileShare.Path != otherFileShare.Path)
							return false;
						if (fileShare.ExtensionBehavior != otherFileShare.ExtensionBehavior)
							return false;
						if (fileShare.User != otherFileShare.User)
							return false;
					}
				}

				return true;
			}

			/// <summary>
			/// The stored column holds one serialized method, not a list.
			/// </summary>
			private static DistributionMethod[] Deserialize(byte[] distributionMethod)
			{
				if (distributionMethod == null)
					return null;

				return new[] { DistributionMethodSerializer.Deserialize(distributionMethod) };
			}
		}

		class JobEntryTemplateComparer : IEquatable<IJobEntryTemplate>
		{
			private readonly JobEntryTemplate _jobEntryTemplate;
			/// <summary>
			/// The job decoded from the template's Data bytes with the shared formatter.
			/// </summary>
			private readonly Job _job;
			
			public JobEntryTemplateComparer(JobEntryTemplate template)
			{
				_jobEntryTemplate = template;
				if (_jobEntryTemplate != null)
					_job = Deserialize(_jobEntryTemplate.Data);
			}

			/// <summary>
			/// One static formatter instance serves every comparer instance.
			/// </summary>
			private static readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter Serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();


			public bool Equals(IJobEntryTemplate other)
			{
				// Not equal if one is null and the other is not
				if ((_jobEntryTemplate == null && other != null) || (_jobEntryTemplate != null && other == null))
					return false;

				// Are they both empty?
				if (_jobEntryTemplate == null && other == null)
					return true;

				// If the other side's Job is not of type Job, the cast yields null and the pair
				// counts as different unless this side's job is also null.
				Job otherJob = other.Job as Job;
				// Not equal if one is null and the other is not
				if ((_job == null && otherJob != null) || (_job != null && otherJob == null))
					return false;

				if (_job == null && otherJob == null)
					return true;


				// Tasks are compared in order, reading each pair through ElementAt.
				if (_job.Tasks.Count() != otherJob.Tasks.Count())
					return false;

				for(int i = 0; i < _job.Tasks.Count(); i++)
				{
					ITaskDefinition task = _job.Tasks.ElementAt(i);
					ITaskDefinition otherTask = otherJob.Tasks.ElementAt(i);
					// Task types must match exactly; only render report tasks are compared field
					// by field, and other task types pass on the type check alone.
					if (task.GetType() != otherTask.GetType())
						return false;

					var renderTask = task as RenderReportTask;
					if (renderTask != null)
					{
						var renderOtherTask = otherTask as RenderReportTask;

						if (renderTask.Extension != renderOtherTask.Extension)
							return false;
						if (renderTask.ReportType != renderOtherTask.ReportType)
							return false;

						if (renderTask.Parameters.Count != renderOtherTask.Parameters.Count)
							return false;

						// Parameters are paired by index and compared on Domain and then on their
						// value lists.
						for (int k = 0; k < renderTask.Parameters.Count; k++)
						{
							var param = renderTask.Parameters[k];
							var otherParam = renderOtherTask.Parameters[k];
							if (param.Domain != otherParam.Domain)
								return false;

							// Values differ when only one side is null; two null value lists
							// are treated as equal.
							if ((param.Values == null) != (otherParam.Values == null))
								return false;
							if (param.Values != null && param.Values.Length != otherParam.Values.Length)
								return false;

							// The null test in the loop condition skips the loop when both value
							// lists are null.
							for (int j = 0; param.Values != null && j < param.Values.Length; j++)
							{
								var value = param.Values[j];
								var otherValue = otherParam.Values[j];
								if (value != otherValue)
									return false;
							}
						}
					}
				}

				return true;
			}
			
			/// <summary>
			/// The memory stream is disposed once the job has been read from it.
			/// </summary>
			private static Job Deserialize(byte[] job)
			{
				if (job == null)
					return null;

				using (var ms = new System.IO.MemoryStream(job))
				{
					return (Job)Serializer.Deserialize(ms);
				}
			}
		}

		class CachePolicyComparer : IEquatable<ICachePolicy>
		{
			private readonly CachePolicy _cachePolicy;

			public CachePolicyComparer(CachePolicy cachePolicy)
			{
				_cachePolicy = cachePolicy;
			}

			public bool Equals(ICachePolicy other)
			{
				// Not equal if one is null and the other is not
				if ((_cachePolicy == null && other != null) || (_cachePolicy != null && other == null))
					return false;

				// Are they both empty?
				if (_cachePolicy == null && other == null)
					return true;

				// An expiration of any type other than ExpirationRule counts as different.
				var otherRule = other.Expiration as ExpirationRule;
				if (otherRule == null)
					return false;

				if(_cachePolicy.AbsoluteExpirationAppendage.HasValue != otherRule.AbsoluteExpirationAppendage.HasValue)
					return false;

				if (_cachePolicy.AbsoluteExpirationAppendage.HasValue)
				{
					// The stored values are tick counts that are turned into TimeSpans first; for
					// example, 36000000000 ticks is one hour and matches a TimeSpan of 01:00:00.
					if (TimeSpan.FromTicks(_cachePolicy.AbsoluteExpirationAppendage.Value) !=
					    otherRule.AbsoluteExpirationAppendage.Value)
					{
						return false;
					}
				}
					
				// Sliding expiration follows the same rule: both sides set or both unset, and when
				// set, equal after converting from ticks.
				if(_cachePolicy.SlidingExpiration.HasValue != otherRule.SlidingExpiration.HasValue)
					return false;
				if (_cachePolicy.SlidingExpiration.HasValue)
				{
					if (TimeSpan.FromTicks(_cachePolicy.SlidingExpiration.Value) !=
					          otherRule.SlidingExpiration.Value)
					{
						return false;
					}
				}

				return true;
			}
		}
	}
}
