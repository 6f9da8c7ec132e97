using System;
using System.Linq;
using System.Security.Authentication;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Security;
using TeslaDb.Common;

namespace QuaveRen.Server.Controller
{
    internal static class AuthorizationImpl
    {
        public static IUser ResolveAuthorizedUser(QuaveRen.Server.Servicing.IServiceProvider serviceProvider, string token)
        {
            // Well-known names are matched case-insensitively before the resolver runs, so a token
            // equal to the local admin name or "$anonymous" never reaches UserIdentificationImpl.
            if (string.Equals(token, TeslaDb.Common.Users.LocalAdmin.Name, StringComparison.OrdinalIgnoreCase))
            {
                return TeslaDb.Common.Users.LocalAdmin;
            }

            if (string.Equals(token, "$anonymous", StringComparison.OrdinalIgnoreCase))
            {
                return TeslaDb.Common.Users.Anonymous;
            }

            var user = UserIdentificationImpl.ResolveUser(token, serviceProvider);
            if (user == null)
            {
                throw new AuthenticationException("Cannot identify user using given authentication token.");
            }

            // An explicit "$anonymous" token is accepted above, but an anonymous user returned by
            // the resolver is rejected as an invalid token.
            if (user.IsAnonymous())
            {
                throw new AccessDeniedException("Invalid auth token.");
            }

            return user;
        }

        public static void DenyAccess(QuaveRen.Server.Servicing.IServiceProvider serviceProvider, IUser user, Policy policy)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            var store = serviceProvider.Get<IDocumentEngine>();
            if (store == null)
            {
                throw new InvalidOperationException("No document store in current context.");
            }

            // The report is read through a session opened as this user, so the result reflects
            // what this user can see. It is loaded before the root check, so a missing target
            // fails even for root.
            IDocumentEnvelope<Report> sourceReport = null;
            if (!string.IsNullOrEmpty(policy.TargetId))
            {
                using (var session = store.OpenSession(user))
                {
                    sourceReport = session.Get<Report>(policy.TargetId);
                }

                if (sourceReport == null)
                {
                    throw new DocumentNotFoundException("reports", policy.TargetId);
                }
            }

            var roles = store.GetUserRoles(user).ToArray();

            // Root skips every policy-type check below.
            if (roles.Any(r => r.IsRoot()))
            {
                return;
            }

            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.System)
            {
                 // Policy is system
                throw new AccessDeniedException(Resources.SR.NotEnoughSystemSchedulePermissions);
            }
            
            // A report policy needs a target. Policy types other than System and Report pass once
            // these checks are done.
            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.Report && sourceReport == null)
            {
                throw new InvalidOperationException("Report is not specified.");
            }

            // A non-root user needs Execute on the report to schedule it.
            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.Report && (sourceReport.EffectiveOps & DocumentOps.Execute) == 0)
            {
                // User is not root user and has no enough permissions to create report schedules
                throw new AccessDeniedException(sourceReport.Id);
            }
        }

        public static void DenyInsert(QuaveRen.Server.Servicing.IServiceProvider serviceProvider, IUser user, Policy policy)
        {
            // All DenyAccess checks run first. The template check applies only when a shared
            // template id is set.
            DenyAccess(serviceProvider, user, policy);

            if (!string.IsNullOrEmpty(policy.SharedPolicyTemplateId))
            {
                var store = serviceProvider.Get<IDocumentEngine>();
                store.CanRead<ScheduleTemplate>(user, policy.SharedPolicyTemplateId);
            }
        }
    }
}
