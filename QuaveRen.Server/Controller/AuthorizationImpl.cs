/*
 * Resolves a caller's token to a user and checks whether that user may read or insert a schedule
 * policy. ResolveAuthorizedUser handles the two reserved names first, then looks the token up, and
 * rejects tokens that resolve to nothing or to an anonymous user. DenyAccess loads the policy's
 * target report, lets users with a root role through, and otherwise throws for default policies
 * and for report policies whose report lacks the execute-policy right. DenyInsert runs the same
 * check, then passes any shared template id to the document engine's CanRead.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using TeslaDb.Common;
using QuaveRen.Server.Controller.Management;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Controller
{
	internal static class AuthorizationImpl
	{
		public static IUser ResolveAuthorizedUser(IServiceProvider serviceProvider, String token)
		{
			// Both special names are matched without case before any token lookup, and they skip
			// it. The local admin's name counts only from this machine; from another it is looked
			// up as any token.
			if ( String.Equals(token, Users.LocalAdmin.Name, StringComparison.OrdinalIgnoreCase) && IsLocalCaller())
				return Users.LocalAdmin;

			// The literal name yields the anonymous user from any caller, while a token that
			// merely resolves to an anonymous user is refused further down.
			if (String.Equals(token, "$anonymous", StringComparison.OrdinalIgnoreCase))
				return Users.Anonymous;

			var user = UserIdentificationImpl.ResolveUser(token, serviceProvider);

			// An unknown token is an authentication failure; a known but anonymous one is an
			// access denial.
			if ( user == null )
				throw new System.Security.Authentication.AuthenticationException(
					"Cannot identify user using given authentication token." );

			if(user.IsAnonymous())
				throw new AccessDeniedException("Invalid auth token.");

			return user;
		}

		/// <summary>
		/// True for a call in this process, or a service call from a loopback address. Mono's tcp
		/// transport sets no RemoteEndpointMessageProperty; there the channel's remote address is
		/// the caller's socket address.
		/// </summary>
		private static bool IsLocalCaller()
		{
			var context = OperationContext.Current;
			// No operation context means the call did not arrive through a service channel, so it
			// is treated as local.
			if (context == null)
				return true;

			object property;
			var address = context.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property)
				? ((RemoteEndpointMessageProperty)property).Address
				: context.Channel.RemoteAddress?.Uri.DnsSafeHost;
			IPAddress ip;
			return IPAddress.TryParse(address, out ip) && IPAddress.IsLoopback(ip);
		}

        public static void DenyAccess(IServiceProvider serviceProvider, IUser user, Policy policy)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            if (user == null)
                throw new ArgumentNullException("user");

            if (policy == null)
                throw new ArgumentNullException("policy");

            var db = serviceProvider.Get<IDocumentEngine>();

            if (db == null)
                throw new InvalidOperationException("No document store in current context.");

            IDocumentEnvelope<Report> report = null;
            // The report is loaded before the root check, so a missing target report throws even
            // for a root user.
            if (!String.IsNullOrEmpty(policy.TargetId))
            {
                using (var session = db.OpenSession(user))
                    report = session.Get<Report>(policy.TargetId);

                if (report == null)
                    throw new DocumentNotFoundException("reports", policy.TargetId);
            }

            // A single role reporting IsRoot is enough to skip all later checks.
            var isRoot = db.GetUserRoles(user).ToArray().Any(r => r.IsRoot());

            if (isRoot)
                return;

            // Default policies are open only to root users.
            if (policy.PolicyType == PolicyType.Default)
                throw new AccessDeniedException(Resources.SR.NotEnoughSystemSchedulePermissions);

            // Policy types other than Default and Report return without further checks.
            if (policy.PolicyType == PolicyType.Report)
            {
                if (report == null)
                    throw new InvalidOperationException("Report is not specified.");

                // EffectiveOps is a flag set; a zero AND result means the execute-policy bit is
                // absent.
                if ((report.EffectiveOps & ReportAcrs.ExecutePolicy) == 0)
                    throw new AccessDeniedException(report.Id);
            }
        }

        public static void DenyInsert(IServiceProvider serviceProvider, IUser user, Policy policy)
		{
            // Insert needs everything that access needs, so the access check runs first and its
            // exceptions propagate.
            DenyAccess(serviceProvider, user, policy);

            if (!String.IsNullOrEmpty(policy.SharedPolicyTemplateId))
                serviceProvider.Get<IDocumentEngine>().CanRead<ScheduleTemplate>(user, policy.SharedPolicyTemplateId);
		}
	}
}
