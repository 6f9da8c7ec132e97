/*
 * Answers remoting schedule-policy queries for the user behind an access token, returning only
 * policies that user may read. Select checks its arguments, fetches the scheduler, document store
 * and user, and works out once whether the user holds a root role. That flag and the store back
 * two closures, canReadReport and filter, that the query branches share. The query is then matched
 * by type, run against the scheduler as the matching implementation query, converted to contracts
 * and filtered. History queries for non-root users first narrow the policy ids through
 * GetHistoryPolicyIds, according to the schedule security mode read from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using TeslaDb.Linq;
using CommonExtensions = QuaveRen.Server.Extensions.CommonExtensions;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Controller.Remoting
{
	using Controller = QuaveRen.Server.Remoting.Controller;

	internal static class ScheduleQueryImpl
	{
		public static PolicyQueryResult Select(
			IServiceProvider serviceProvider, string token, PolicyQuery query)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			// A blank or whitespace token is rejected up front, before any service lookup, with
			// ArgumentNullException even when the string itself is not null.
			if (string.IsNullOrWhiteSpace(token))
			{
				throw new ArgumentNullException("token");
			}

			// get active scheduler
			var scheduler = serviceProvider.Get<IScheduler>();
			if (scheduler == null)
			{
				throw new InvalidOperationException("No required IScheduler service.");
			}

			// get document store
			var store = serviceProvider.Get<TeslaDb.Common.IDocumentEngine>();
			if (store == null)
			{
				throw new InvalidOperationException(
					"No document store in current context.");
			}

			var user = AuthorizationImpl.ResolveAuthorizedUser(serviceProvider, token);
			// Root is decided once per call: if any of the user's roles is root, every later
			// permission check in this method short-circuits to true.
			var isRoot = store.GetUserRoles(user).Any(r => r.IsRoot());

			Func<String, Boolean> canReadReport =
				reportId => isRoot || store.CanRead<Documents.Report>(user, reportId);

			// function to filter returned policies by the user read permissions
			Func<Controller.Policy, bool> filter = pol =>
			{
				// the RS admin has read permissions for all policies
				if (isRoot)
				{
					return true;
				}

				// For non-root users a subscription needs read rights on both its target report
				// and its own schedule, a snapshot needs only the report, and system policies or
				// any other type are never returned.
				switch (pol.PolicyType)
				{
					case PolicyType.Subscription:
						return canReadReport(pol.TargetId) &&
							store.CanReadSchedule(user, pol.Id.ToString());

					case PolicyType.Snapshot:
						return canReadReport(pol.TargetId);

					case PolicyType.System:
						return false;
				}

				return false;
			};

			// single
			var instanceQuery = query as Controller.PolicyInstanceQuery;
			if (instanceQuery != null)
			{
				var instance = CommonExtensions.IfNotNull(scheduler.Select(
					new Implementation.PolicyInstanceQuery(instanceQuery.Id)),
					p => p.ToDataContract());

				// A policy the user may not read comes back as a null Instance, the same answer as
				// a policy that does not exist.
				if (instance != null && !filter(instance))
				{
					instance = null;
				}

				return new PolicyInstanceQueryResult { Instance = instance };
			}

			// policies for targetId
			var targetQuery = query as Controller.TargetPolicyQuery;
			if (targetQuery != null)
			{
				// Here an unreadable target report throws AccessDeniedException, whereas the
				// history branch below answers the same case with an empty array.
				if (!canReadReport(targetQuery.TargetId))
				{
					throw new AccessDeniedException(targetQuery.TargetId);
				}

				return new PolicyCollectionQueryResult
				{
					Collection =
						scheduler.Select(new Implementation.TargetPolicyQuery(targetQuery.TargetId))
							.Select(x => x.ToDataContract()).Where(filter).ToArray()
				};
			}

			// policies for templateId
			var templateQuery = query as Controller.TemplatePolicyQuery;
			if (templateQuery != null)
			{
				return new PolicyCollectionQueryResult
				{
					Collection =
						scheduler.Select(new Implementation.TemplatePolicyQuery(templateQuery.TemplateId))
							.Select(x => x.ToDataContract()).Where(filter).ToArray()
				};
			}

			// policies count for templateId
			var templateCountQuery = query as Controller.TemplatePolicyCountQuery;
			if (templateCountQuery != null)
			{
				// The count is taken after converting and filtering each returned policy, so it
				// counts only the policies this user may read, not every policy on the template.
				return new PolicyCountQueryResult
				{
					Count = scheduler.Select(new Implementation.TemplatePolicyCountQuery(
						templateCountQuery.TemplateId)).Select(x => x.ToDataContract()).Where(filter).Count()
				};
			}

			// policies history
			var historyQuery = query as Controller.PolicyHistoryQuery;
			if (historyQuery != null)
			{
				if (!canReadReport(historyQuery.TargetId))
				{
					return new PolicyHistoryQueryResult { History = new Controller.PolicyHistoryEntry[0] };
				}

				// Root users pass the requested ids through unchanged; others get the id list
				// produced by the configured security mode.
				var accessionCodes = isRoot ? historyQuery.PolicyIds :
					GetHistoryPolicyIds(historyQuery, GetSecurityLevel(serviceProvider), scheduler, store, user);

				return new PolicyHistoryQueryResult
				{
					History = scheduler.Select(
						new Implementation.PolicyHistoryQuery(historyQuery.TargetId, accessionCodes))
						.Select(x => x.ToDataContract()).ToArray()
				};
			}

			var comparsionQuery = query as Controller.PolicyComparsionQuery;
			if (comparsionQuery != null)
			{
				// The submitted policy is rebuilt as a non-persistent policy with the same Id for
				// the scheduler's comparison, and the matches are filtered like the other
				// collection branches.
				var policy = new NotPersistentPolicy { Id = comparsionQuery.Policy.Id };
				policy.FromDataContract(comparsionQuery.Policy);

				return new PolicyCollectionQueryResult
				{
					Collection =
						scheduler.Select(new Implementation.PolicyComparsionQuery(policy))
							.Select(x => x.ToDataContract()).Where(filter).ToArray()
				};
			}

			// Unrecognised query types yield null rather than an exception.
			return null;
		}

		private static String[] GetHistoryPolicyIds(
			Controller.PolicyHistoryQuery historyQuery, ScheduleSecurity security, IScheduler scheduler, TeslaDb.Common.IDocumentEngine store,
			TeslaDb.Common.IUser user)
		{
			switch (security)
			{
				case ScheduleSecurity.ById:
					// In by-id mode the requested ids, or all target policies for null, are narrowed
					// to schedules the user may read.
					return GetHistoryPolicyById();

				case ScheduleSecurity.ByRoles:
					return GetHistoryPolicyByRoles(historyQuery, scheduler, store, user);

				case ScheduleSecurity.ByOwner:
					return GetHistoryPolicyByOwner(historyQuery, scheduler, user);
				
				default:
					// A security value outside the three handled modes throws here.
					throw new ArgumentOutOfRangeException();
			}

			string[] GetHistoryPolicyById()
			{
				var policies = scheduler.Select(new Implementation.TargetPolicyQuery(historyQuery.TargetId));

				if (historyQuery.PolicyIds != null)
				{
					policies = policies.Where(p => historyQuery.PolicyIds.Contains(p.Id.ToString(),
						StringComparer.OrdinalIgnoreCase));
				}

				return policies.Select(p => p.Id.ToString())
					.Where(id => store.CanReadSchedule(user, id)).ToArray();
			}

			string[] GetHistoryPolicyByRoles(Controller.PolicyHistoryQuery query, IScheduler sched, TeslaDb.Common.IDocumentEngine _store,
				TeslaDb.Common.IUser _user)
			{
				var targetPolicyQuery = new Implementation.TargetPolicyQuery(query.TargetId);
				var policies = sched.Select(targetPolicyQuery);

				if (query.PolicyIds != null)
				{
					policies = policies.Where(p => query.PolicyIds.Contains(p.Id.ToString(),
						StringComparer.OrdinalIgnoreCase));
				}

				// Everyone is removed so that membership in that role alone never links the caller
				// to a creator. For example, a caller in Everyone and Sales sees a policy whose
				// creator is in sales, since the match ignores case, but not one whose creator is
				// only in Everyone.
				var roles = _user.Roles.ToList();
				roles.Remove("Everyone");
				var accessionCodes = new List<string>();

				// Creator accounts are looked up in a session opened as the local administrator,
				// not as the caller.
				using (var session = _store.OpenSession(TeslaDb.Common.Users.LocalAdmin))
				{
					foreach (var policy in policies)
					{
						// The caller's own policies are kept without a lookup.
						if (String.Equals(_user.Name, policy.CreatedBy, StringComparison.OrdinalIgnoreCase))
						{
							accessionCodes.Add(policy.Id.ToString());
							continue;
						}
						var userName = policy.CreatedBy;
						var users = session.Users().Find(x => String.Equals(x.Name, userName, StringComparison.OrdinalIgnoreCase));

						// Only the first account matching the creator name is checked, and a
						// creator with no account leaves the policy out.
						if (users != null && users.Length > 0 &&
						    users[0].Value.Roles.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
						{
							accessionCodes.Add(policy.Id.ToString());
						}
					}
				}

				return accessionCodes.ToArray();
			}

			string[] GetHistoryPolicyByOwner(Controller.PolicyHistoryQuery query, IScheduler sched, TeslaDb.Common.IUser _user)
			{
				var targetPolicyQuery = new Implementation.TargetPolicyQuery(query.TargetId);
				var policies = sched.Select(targetPolicyQuery);

				if (query.PolicyIds != null)
				{
					policies = policies.Where(p => query.PolicyIds.Contains(p.Id.ToString(),
						StringComparer.OrdinalIgnoreCase));
				}

				// Only policies whose creator name equals the caller's name, ignoring case, are
				// kept; the PolicyIds filter above can narrow this set but never widen it.
				var accessionCodes = policies.Where(x => String.Equals(x.CreatedBy, _user.Name,
					StringComparison.OrdinalIgnoreCase)).Select(x => x.Id.ToString()).ToArray();

				return accessionCodes;
			}
		}

		private static ScheduleSecurity GetSecurityLevel(
			IServiceProvider provider)
		{
			// Without a configuration service the security mode can't be read, so this throws
			// InvalidOperationException instead of falling back to a default.
			var config = provider.Get<IConfiguration>();
			if (config != null)
			{
				return new ScheduleSecurityConfiguration(config).Security;
			}
			throw new InvalidOperationException(string.Format(
				"Unable to retrieve service: {0}.", typeof(IConfiguration)));
		}
	}
}
