/*
 * Converts scheduling policies between the server-side IPolicy model and the remoting Policy
 * contract in both directions, and maps policy history entries to their contract form. Inbound,
 * null strings become empty, and a distribution is flattened into one method array whether it
 * arrives as a single method or as a chain. Outbound, a one-method array goes out as that method
 * alone and any other length is wrapped in a chain. Job and priority conversions are handed to
 * further FromDataContract and ToDataContract extensions.
 */
using System;
using System.Linq;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;


namespace QuaveRen.Server.Controller.Remoting
{
    internal static class SchedulingExtension
    {
        /// <summary>
        /// Overwrites the policy's fields from the contract, but Id is not copied, so the target
        /// policy keeps its own identity.
        /// </summary>
        public static void FromDataContract(this IPolicy policy, Policy contract)
        {
            policy.TargetId = contract.TargetId ?? String.Empty;
            policy.Name = contract.Name ?? String.Empty;
            policy.CreationDate = contract.CreationDate;
            policy.CreatedBy = contract.CreatedBy ?? String.Empty;
            policy.ModifiedDate = contract.ModifiedDate;
            policy.ModifiedBy = contract.ModifiedBy ?? String.Empty;
            policy.PolicyType = contract.PolicyType;
            policy.SharedPolicyTemplateId = contract.SharedPolicyTemplateId ?? String.Empty;
            // A schedule with no recurrence set is treated as no schedule at all, so the policy's
            // schedule is cleared rather than set to an empty one.
            policy.Schedule = contract.Schedule?.RecurrenceSet == null ? null : contract.Schedule;
            // A DistributionChain supplies its items as the method array, and any other
            // distribution becomes a one-element array; e.g. a chain of two methods gives Methods
            // a length of 2, while a lone method gives a length of 1.
            policy.Distribution = contract.Distribution == null ? null :
                new Distribution {Methods = (contract.Distribution as DistributionChain)?.Items.Select(x => x).ToArray() 
                    ?? new [] {contract.Distribution}};
            // The expiration rule is rebuilt from the contract's absolute appendage and sliding
            // values.
            policy.CachePolicy = contract.CachePolicy == null ? null : new CachePolicy
            {
                Priority = contract.CachePolicy.Priority,
                Expiration = new ExpirationRule(contract.CachePolicy.AbsoluteExpirationAppendage, contract.CachePolicy.SlidingExpiration)
            };
            // With no journal entry in the contract, the policy's job entry is cleared rather than
            // left unchanged.
            if (contract.JournalEntry != null)
            {
                // An empty or missing accession code in the incoming journal entry falls back to
                // the policy's current code, so an update that omits it keeps the existing one.
                var acCode = policy.JobEntry?.AccessionCode;
                var acc = String.IsNullOrEmpty(contract.JournalEntry.AccessionCode)
                    ? acCode : contract.JournalEntry.AccessionCode;
                policy.JobEntry = new JobEntryTemplate
                {
                    Priority = contract.JournalEntry.Priority.FromDataContract(),
                    Job = contract.JournalEntry.Job.FromDataContract(),
                    AccessionCode = acc
                };
            }
            else
                policy.JobEntry = null;
        }

        /// <summary>
        /// Builds a new contract that includes the Id, and fills each nested object only when the
        /// policy has it, so absent parts keep the contract's defaults.
        /// </summary>
        public static Policy ToDataContract(this IPolicy policy)
        {
            var c = new Policy
            {
                Id = policy.Id,
                TargetId = policy.TargetId,
                Name = policy.Name,
                CreationDate = policy.CreationDate,
                CreatedBy = policy.CreatedBy,
                ModifiedDate = policy.ModifiedDate,
                ModifiedBy = policy.ModifiedBy,
                PolicyType = policy.PolicyType,
                SharedPolicyTemplateId = policy.SharedPolicyTemplateId
            };

            if (policy.Schedule != null)
            {
                c.Schedule = new Schedule
                {
                    Enabled = policy.Schedule.Enabled,
                    RecurrenceSet = policy.Schedule.RecurrenceSet
                };
            }

            if (policy.Distribution?.Methods != null)
            {
                // A single method is sent as itself, which mirrors how FromDataContract treats a
                // non-chain distribution. Any other count, including zero, becomes a
                // DistributionChain.
                c.Distribution = policy.Distribution.Methods.Length == 1
                    ? policy.Distribution.Methods.First()
                    : new DistributionChain {Items = policy.Distribution.Methods.Select(x => x).ToArray()};
            }

            if (policy.CachePolicy != null)
            {
                c.CachePolicy = new Caching.CachePolicy
                {
                    Priority = policy.CachePolicy.Priority
                };

                // Expiration values are copied only when the rule is an ExpirationRule, and any
                // other IExpirationRule leaves both contract fields unset.
                if (policy.CachePolicy.Expiration is ExpirationRule exp)
                {
                    c.CachePolicy.AbsoluteExpirationAppendage = exp.AbsoluteExpirationAppendage;
                    c.CachePolicy.SlidingExpiration = exp.SlidingExpiration;
                }
            }

            if (policy.JobEntry != null)
            {
                c.JournalEntry = new JournalEntryTemplate
                {
                    AccessionCode = policy.JobEntry.AccessionCode,
                    Priority = policy.JobEntry.Priority.ToDataContract(),
                    Job = policy.JobEntry.Job.ToDataContract(policy.JobEntry.AccessionCode)
                }; 
            }

            return c;
        }

        /// <summary>
        /// Maps a scheduling history entry to its remoting counterpart and converts the nested
        /// journal entry through its own extension.
        /// </summary>
        public static QuaveRen.Server.Remoting.Controller.PolicyHistoryEntry ToDataContract(this QuaveRen.Server.Scheduling.PolicyHistoryEntry entry)
        {
            return new QuaveRen.Server.Remoting.Controller.PolicyHistoryEntry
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
