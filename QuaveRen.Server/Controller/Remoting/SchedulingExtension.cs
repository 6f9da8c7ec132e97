/*
 * Copies scheduling policies between their remoting contract form and the server's policy objects,
 * in both directions. FromDataContract overwrites the fields of an existing policy, replacing null
 * strings with empty ones and clearing optional parts the contract leaves out. ToDataContract
 * builds a new contract and fills the optional parts only when present. Job and priority
 * conversion is delegated to JournalExtension, and a distribution with other than one method
 * travels as a chain while a single method travels alone.
 */
using QuaveRen.Server.Scheduling;
using contract = QuaveRen.Server.Remoting.Controller;
using System.Linq;
using QuaveRen.Server.Implementation;
using JournalEntryTemplate = QuaveRen.Server.Implementation.JobEntryTemplate;
using QuaveRen.Server.Storage.Rest;

namespace QuaveRen.Server.Controller.Remoting
{
	/// <summary>
	/// Scheduling-realated items conversion tools.
	/// </summary>
	internal static class SchedulingExtension
	{
		public static void FromDataContract(this IPolicy policy, contract.Policy contract)
		{
			// Null strings become empty, so the policy never holds null for these text fields.
			policy.TargetId = contract.TargetId ?? string.Empty;
			policy.Name = contract.Name ?? string.Empty;
			policy.CreationDate = contract.CreationDate;
			policy.CreatedBy = contract.CreatedBy ?? string.Empty;
			policy.ModifiedDate = contract.ModifiedDate;
			policy.ModifiedBy = contract.ModifiedBy ?? string.Empty;
			policy.PolicyType = contract.PolicyType;
			policy.ParentId = contract.ParentId;
			policy.SharedPolicyTemplateId = contract.SharedPolicyTemplateId ?? string.Empty;

			// A schedule without a recurrence set is dropped entirely rather than kept with only
			// its Enabled flag.
			if (contract.Schedule != null && contract.Schedule.RecurrenceSet != null)
			{
				policy.Schedule = new Implementation.Schedule { Enabled = contract.Schedule.Enabled, RecurrenceSet = contract.Schedule.RecurrenceSet.ConvertTo<RecurrenceSet>() };
			}
			else
			{
				policy.Schedule = null;
			}

			if (contract.Distribution != null)
			{
				// Check if dto is a chain, convert to array for easy access
				var chain = contract.Distribution as DistributionChain;
				// A chain is unpacked into its items and any other distribution becomes a
				// one-element array; for example, a chain of three methods gives Methods of length
				// 3.
				policy.Distribution = new Distribution {
					Methods = chain != null ?
						(chain.Items).Select(x => x).ToArray() :
						new [] { contract.Distribution }
				};
			}
			else
			{
				policy.Distribution = null;
			}

			if (contract.CachePolicy != null)
			{
				// The contract's two separate expiration values are combined into one
				// ExpirationRule.
				policy.CachePolicy = new Implementation.CachePolicy
				{
					Priority = contract.CachePolicy.Priority,
					Expiration = new ExpirationRule(contract.CachePolicy.AbsoluteExpirationAppendage, contract.CachePolicy.SlidingExpiration)
				};
			}
			else
			{
				policy.CachePolicy = null;
			}

			if (contract.JournalEntry != null)
			{
				// A null or empty accession code in the contract keeps the one already on the
				// policy, so an update without it does not lose the existing code; with no
				// existing job entry it stays null.
				var accessionCode = policy.JobEntry?.AccessionCode;
				var normalizedAccessionCode = string.IsNullOrEmpty(contract.JournalEntry.AccessionCode) ?
					accessionCode :
					contract.JournalEntry.AccessionCode;

				policy.JobEntry = new JournalEntryTemplate
				{
					Priority = JournalExtension.FromDataContract(contract.JournalEntry.Priority),
					Job = JournalExtension.FromDataContract(contract.JournalEntry.Job),
					AccessionCode = normalizedAccessionCode,
				};
			}
			else
			{
				policy.JobEntry = null;
			}
		}

		public static contract.Policy ToDataContract(this IPolicy policy)
		{
			var contractPolicy = new contract.Policy 
			{
				Id = policy.Id,
				TargetId = policy.TargetId,
				ParentId = policy.ParentId,
				Name = policy.Name,
				CreationDate = policy.CreationDate,
				CreatedBy = policy.CreatedBy,
				ModifiedDate = policy.ModifiedDate,
				ModifiedBy = policy.ModifiedBy,
				PolicyType = policy.PolicyType,
				SharedPolicyTemplateId = policy.SharedPolicyTemplateId,
			};

			if (policy.Schedule != null)
			{
				contractPolicy.Schedule = new contract.Schedule
				{
					Enabled = policy.Schedule.Enabled,
					RecurrenceSet = policy.Schedule.RecurrenceSet.ConvertTo<contract.RecurrenceSet>()
				};
			}

			if (policy.Distribution != null &&
				policy.Distribution.Methods != null)
			{
				// Mirrors the unpacking in FromDataContract: exactly one method is sent bare, and
				// any other count, including zero, is wrapped in a chain.
				contractPolicy.Distribution = policy.Distribution.Methods.Length != 1 ?
					new DistributionChain
					{
						Items = policy.Distribution.Methods.Select(x => x).ToArray()
					} :
					policy.Distribution.Methods.First();
			}

			if (policy.CachePolicy != null)
			{
				contractPolicy.CachePolicy = new contract.CachePolicy
				{
					Priority = policy.CachePolicy.Priority
				};

				// Expiration values are only filled when the expiration is an ExpirationRule;
				// other kinds leave them at their defaults.
				ExpirationRule expiration = policy.CachePolicy.Expiration as ExpirationRule;
				if (expiration != null)
				{
					contractPolicy.CachePolicy.AbsoluteExpirationAppendage = expiration.AbsoluteExpirationAppendage;
					contractPolicy.CachePolicy.SlidingExpiration = expiration.SlidingExpiration;
				}
			}

			if (policy.JobEntry != null)
			{
				// The template's own accession code is passed down and stamped on every task of
				// the job.
				contractPolicy.JournalEntry = new contract.JournalEntryTemplate
				{
					AccessionCode = policy.JobEntry.AccessionCode,
					Priority = policy.JobEntry.Priority.ToDataContract(),
					Job = policy.JobEntry.Job.ToDataContract(policy.JobEntry.AccessionCode),
				};
			}

			return contractPolicy;
		}

		public static contract.PolicyHistoryEntry ToDataContract(this PolicyHistoryEntry entry)
		{
			// The nested journal entry carries its result and job only when its details are the
			// persistent kind.
			return new contract.PolicyHistoryEntry
			{
				PolicyId = entry.PolicyId,
				PolicyName = entry.PolicyName,
				TargetId = entry.TargetId,
				IsExpired = entry.IsExpired,
				JournalEntry = entry.JournalEntry.ToDataContract()
			};
		}
	}
}
