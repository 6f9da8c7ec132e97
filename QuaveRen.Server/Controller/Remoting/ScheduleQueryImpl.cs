/*
 * Answers remoting policy queries against the scheduler and trims the results to what the calling
 * user may see. Select gets the scheduler, document store and user from the service provider, then
 * builds one shared filter. Root users pass everything. Other users need read access to the target
 * report and, for report and subscription policies, to the schedule itself. Each query type maps
 * to a scheduler query whose converted results go through that filter. History queries instead
 * narrow the policy ids according to the configured schedule security level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using QuaveRen.Server.Controller.Management;
using TeslaDb.Linq;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using PolicyHistoryEntry = QuaveRen.Server.Remoting.Controller.PolicyHistoryEntry;

namespace QuaveRen.Server.Controller.Remoting
{
	internal static class ScheduleQueryImpl
	{
		public static PolicyQueryResult Select(IServiceProvider serviceProvider, string token,
			PolicyQuery query)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException(nameof(serviceProvider));
			}

			if (string.IsNullOrWhiteSpace(token))
			{
				throw new ArgumentNullException(nameof(token));
			}

			var scheduler = serviceProvider.Get<IScheduler>();
			if (scheduler == null)
			{
				throw new InvalidOperationException("No required IScheduler service.");
			}

			var store = serviceProvider.Get<IDocumentEngine>();
			if (store == null)
			{
				throw new InvalidOperationException("No document store in current context.");
			}

			var user = AuthorizationImpl.ResolveAuthorizedUser(serviceProvider, token);

			// isRoot is computed once and short-circuits both the report check and the policy
			// filter, so root users skip every per-item store lookup.
			var isRoot = store.GetUserRoles(user).Any(r => r.IsRoot());
			Func<string, bool> canReadReport = reportId => isRoot ||
			                                               store.CanRead<Report>(user, reportId);

			// Custom and unrecognized policy types are hidden from non-root users. Bursting
			// policies need only report access. Report and export policies check the schedule by
			// id, while subscriptions pass the whole policy.
			Func<Policy, bool> filter = pol =>
			{
				if (isRoot) return true;

				switch (pol.PolicyType)
				{
					case PolicyType.Report:
					case PolicyType.ExportReport:
						return canReadReport(pol.TargetId) &&
						       store.CanReadSchedule(user, pol.Id.ToString());
					case PolicyType.Subscription:
						return canReadReport(pol.TargetId) && store.CanReadSchedule(user, pol);
					case PolicyType.Bursting:
						return canReadReport(pol.TargetId);
					case PolicyType.Custom:
						return false;
					default:
						return false;
				}
			};

			if (query is PolicyInstanceQuery instanceQuery)
			{
				// A missing instance stays null, and an instance the user may not see is also
				// returned as null, so both cases produce the same result.
				var policy = scheduler
					.Select(new Implementation.PolicyInstanceQuery(instanceQuery.Id))
					.IfNotNull(p => p.ToDataContract());

				if (policy != null && !filter(policy))
				{
					policy = null;
				}

				return new PolicyInstanceQueryResult
				{
					Instance = policy
				};
			}

			if (query is TargetPolicyQuery targetPolicyQuery)
			{
				// Unlike the template queries, a target query without report access throws instead
				// of returning an empty collection.
				if (!canReadReport(targetPolicyQuery.TargetId))
				{
					throw new AccessDeniedException(targetPolicyQuery.TargetId);
				}

				var policies = scheduler
					.Select(new Implementation.TargetPolicyQuery(targetPolicyQuery.TargetId))
					.Select(x => x.ToDataContract())
					.Where(filter);

				return new PolicyCollectionQueryResult
				{
					Collection = policies.ToArray()
				};
			}

			// Template queries have no report precheck, so each policy is filtered by its own
			// target.
			if (query is TemplatePolicyQuery templatePolicyQuery)
			{
				var policies = scheduler
					.Select(new Implementation.TemplatePolicyQuery(templatePolicyQuery.TemplateId))
					.Select(x => x.ToDataContract())
					.Where(filter);

				return new PolicyCollectionQueryResult
				{
					Collection = policies.ToArray()
				};
			}

			if (query is TemplatePolicyCountQuery countQuery)
			{
				// Root users get the scheduler's count query directly. Others load, convert and
				// filter every template policy, so their count matches what a TemplatePolicyQuery
				// would return to them.
				var count = isRoot
					? scheduler
						.Select(new Implementation.TemplatePolicyCountQuery(countQuery.TemplateId))
						.Count()
					: scheduler
						.Select(new Implementation.TemplatePolicyQuery(countQuery.TemplateId))
						.Select(x => x.ToDataContract())
						.Where(filter)
						.Count();
				return new PolicyCountQueryResult
				{
					Count = count
				};
			}

			if (query is PolicyHistoryQuery policyHistoryQuery)
			{
				// Without report access the caller gets an empty history rather than an error.
				if (!canReadReport(policyHistoryQuery.TargetId))
				{
					return new PolicyHistoryQueryResult
					{
						History = new PolicyHistoryEntry[0]
					};
				}

				// Root users pass the requested ids straight through, even when they are null.
				// Other users get ids narrowed by GetHistoryPolicyIds.
				string[] ids = isRoot
					? policyHistoryQuery.PolicyIds
					: GetHistoryPolicyIds(policyHistoryQuery, GetSecurityLevel(serviceProvider),
						scheduler, store, user);

				var history = scheduler
					.Select(
						new Implementation.PolicyHistoryQuery(policyHistoryQuery.TargetId,
							ids))
					.Select(x => x.ToDataContract());

				return new PolicyHistoryQueryResult
				{
					History = history.ToArray()
				};
			}

			if (query is PolicyComparsionQuery comparsionQuery)
			{
				// The incoming contract is rebuilt as a non-persistent policy with the same id so
				// it can be handed to the scheduler's comparison query.
				var policy = new Scheduling.NotPersistentPolicy {Id = comparsionQuery.Policy.Id};
				policy.FromDataContract(comparsionQuery.Policy);

				var policies = scheduler
					.Select(new Implementation.PolicyComparsionQuery(policy))
					.Select(x => x.ToDataContract())
					.Where(filter);

				return new PolicyCollectionQueryResult
				{
					Collection = policies.ToArray()
				};
			}

			// Query types not matched above yield null rather than an exception.
			return null;
		}

		/// <summary>
		/// Picks the policy ids whose history a non-root user may see. NoFilter returns the
		/// requested ids unchanged, possibly null. ConstraintToUser keeps only policies the user
		/// created. FilterInCollection also admits policies whose author shares a role with the
		/// user.
		/// </summary>
		private static string[] GetHistoryPolicyIds(PolicyHistoryQuery historyQuery,
			ScheduleSecurity security, IScheduler scheduler, IDocumentEngine store, IUser user)
		{
			string[] ids;
			switch (security)
			{
				case ScheduleSecurity.FilterInCollection:
					var query = new Implementation.TargetPolicyQuery(historyQuery.TargetId);
					var policies = scheduler.Select(query);

					// A null PolicyIds makes every policy of the target a candidate; otherwise ids
					// are matched case-insensitively as strings.
					if (historyQuery.PolicyIds != null)
					{
						policies = policies.Where(p => historyQuery.PolicyIds.Contains(
							p.Id.ToString(), StringComparer.OrdinalIgnoreCase));
					}

					var roles = user.Roles.ToList();
					// Everyone is dropped so that sharing that role alone never admits another
					// author's policy.
					roles.Remove("Everyone");

					var allowedIds = new List<string>();
					// The session is opened as the local admin, so author records are read without
					// depending on the caller's own document rights.
					using (var session = store.OpenSession(Users.LocalAdmin))
					{
						foreach (var policy in policies)
						{
							string createdBy;

							// Example: user "ann" with roles Sales and Everyone. Her own policies
							// are kept. A policy by "bob" is kept if bob's record has Sales, but
							// not if it has only Everyone. A policy whose author has no user
							// record is skipped.
							if (string.Equals(user.Name, policy.CreatedBy,
								StringComparison.OrdinalIgnoreCase))
							{
								allowedIds.Add(policy.Id.ToString());
							}
							else
							{
								createdBy = policy.CreatedBy;
								var authors =
									ArsDocumentCollections.Users(session)
										.Find(x =>
											string.Equals(x.Name, createdBy,
												StringComparison.OrdinalIgnoreCase));

								// Only the roles of the first matching author record are compared.
								if (authors != null && authors.Length != 0 && authors[0].Value.Roles
									    .Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
								{
									allowedIds.Add(policy.Id.ToString());
								}
							}
						}
					}
					ids = allowedIds.ToArray();
					break;
				case ScheduleSecurity.NoFilter:
					ids = historyQuery.PolicyIds;
					break;
				case ScheduleSecurity.ConstraintToUser:
					var targetQuery = new Implementation.TargetPolicyQuery(historyQuery.TargetId);
					var targetPolicies = scheduler.Select(targetQuery);

					if (historyQuery.PolicyIds != null)
					{
						targetPolicies = targetPolicies.Where(p => historyQuery.PolicyIds.Contains(
							p.Id.ToString(), StringComparer.OrdinalIgnoreCase));
					}

					ids = targetPolicies
						.Where(x => string.Equals(x.CreatedBy, user.Name,
							StringComparison.OrdinalIgnoreCase)).Select(x => x.Id.ToString())
						.ToArray();
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			return ids;
		}

		/// <summary>
		/// Throws when no configuration service is available; otherwise the level comes from
		/// ScheduleSecurityConfiguration.
		/// </summary>
		private static ScheduleSecurity GetSecurityLevel(IServiceProvider provider)
		{
			var config = provider.Get<IConfiguration>();

			if (config == null)
			{
				throw new InvalidOperationException(
					$"Unable to retrieve service: {typeof(IConfiguration)}.");
			}

			return new ScheduleSecurityConfiguration(config).Security;
		}
	}
}
