/*
 * Decides who a service call runs as and whether that user may create or change a schedule policy.
 * ResolveAuthorizedUser turns a token into a user: the local admin's name from a local caller, the
 * "$anonymous" keyword, or otherwise a lookup through UserIdentificationImpl. DenyAccess returns
 * quietly when the user may act and throws when not; root roles pass every policy check.
 * DenyInsert runs the same checks and then also checks the user's read access to a shared schedule
 * template.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Channels;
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
            // The local admin's name counts only from this machine; from another it is looked up
            // as any token.
            if (string.Equals(token, TeslaDb.Common.Users.LocalAdmin.Name, StringComparison.OrdinalIgnoreCase) && IsLocalCaller())
            {
                return TeslaDb.Common.Users.LocalAdmin;
            }

            // The keyword is matched in any case and gives the anonymous user directly, whereas a
            // token that the lookup resolves to an anonymous user is rejected below.
            if (string.Equals(token, "$anonymous", StringComparison.OrdinalIgnoreCase))
            {
                return TeslaDb.Common.Users.Anonymous;
            }

            var user = UserIdentificationImpl.ResolveUser(token, serviceProvider);
            if (user == null)
            {
                throw new AuthenticationException("Cannot identify user using given authentication token.");
            }

            if (user.IsAnonymous())
            {
                throw new AccessDeniedException("Invalid auth token.");
            }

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
            if (context == null)
            {
                // With no operation context the call did not arrive through a service channel, so
                // it counts as local.
                return true;
            }

            object property;
            var address = context.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property)
                ? ((RemoteEndpointMessageProperty)property).Address
                : context.Channel.RemoteAddress?.Uri.DnsSafeHost;
            IPAddress ip;
            // An address that does not parse as an IP, such as a host name, counts as remote even
            // if it names this machine.
            return IPAddress.TryParse(address, out ip) && IPAddress.IsLoopback(ip);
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

            // A missing document engine throws rather than letting the checks be skipped.
            var store = serviceProvider.Get<IDocumentEngine>();
            if (store == null)
            {
                throw new InvalidOperationException("No document store in current context.");
            }

            // Stays null when the policy names no target; a named target that the user's session
            // cannot find throws DocumentNotFoundException.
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

            // The report lookup above runs before the root check, so a missing target fails even
            // for a root user.
            var roles = store.GetUserRoles(user).ToArray();

            if (roles.Any(r => r.IsRoot()))
            {
                return;
            }

            // For a non-root user, a System policy always throws, and a policy type other than
            // System or Report passes with no further check.
            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.System)
            {
                 // Policy is system
                throw new AccessDeniedException(Resources.SR.NotEnoughSystemSchedulePermissions);
            }
            
            // Checking for a missing report here keeps sourceReport non-null when the next
            // condition reads its EffectiveOps.
            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.Report && sourceReport == null)
            {
                throw new InvalidOperationException("Report is not specified.");
            }

            if (policy.PolicyType == QuaveRen.Server.Scheduling.PolicyType.Report && (sourceReport.EffectiveOps & DocumentOps.Execute) == 0)
            {
                // User is not root user and has no enough permissions to create report schedules
                throw new AccessDeniedException(sourceReport.Id);
            }
        }

        public static void DenyInsert(QuaveRen.Server.Servicing.IServiceProvider serviceProvider, IUser user, Policy policy)
        {
            // DenyAccess runs first, so its argument and policy checks apply before the template
            // is looked at.
            DenyAccess(serviceProvider, user, policy);

            // Only a policy that names a shared template gets this extra read check on that
            // ScheduleTemplate.
            if (!string.IsNullOrEmpty(policy.SharedPolicyTemplateId))
            {
                var store = serviceProvider.Get<IDocumentEngine>();
                store.CanRead<ScheduleTemplate>(user, policy.SharedPolicyTemplateId);
            }
        }
    }
}
