/*
 * Turns a token into an IUser. Agent tokens are checked first. Otherwise the configured security
 * provider validates the token, describes the user and filters the stored roles, and the user is
 * built from that description and the final role names. Without a security provider, every
 * non-agent token resolves to the anonymous user without being validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;


using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Servicing;

using TeslaDb.Common;
using TeslaDb.Linq;
using Role = QuaveRen.Server.Security.Domain.Role;

namespace QuaveRen.Server.Security
{
	public static class UserIdentificationImpl
	{
		public static IUser ResolveUser(string token, Servicing.IServiceProvider serviceProvider)
		{
			var store = serviceProvider.Get<IDocumentEngine>();
			if (store == null)
			{
				throw new InvalidOperationException("No document store in current context.");
			}
			else
			{
				return ResolveUser(token, store, serviceProvider);
			}
		}

		public static IUser ResolveUser(string token, IDocumentEngine store, Servicing.IServiceProvider serviceProvider)
		{
			if (store == null)
			{
				throw new ArgumentNullException("store");
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			// Check for agent tokens first
			var agentUser = AgentAuthorization.ValidateAgentToken(token);
			if (agentUser != null)
			{
				return agentUser;
			}

			var security = serviceProvider.Get<ISecurityProvider>();
			if (security == null)
			{
				// no authentication is configured, return Anonymous user
				return TeslaDb.Common.Users.Anonymous;
			}
			if (!security.ValidateToken(token))
			{
				throw new AuthenticationException("Invalid storage token");
			}
			// get user name / roles
			TeslaDb.Common.Role[] allRoles;
			// Stored roles are read through a session opened as LocalAdmin, and that session is
			// closed before the provider is consulted.
			using (var adminSession = store.OpenSession(TeslaDb.Common.Users.LocalAdmin))
			{
				allRoles = adminSession.GetCollection<TeslaDb.Common.Role>().AsEnumerable().ToArray();
			}
			var userDescription = security.GetUserDescription(token);

			// Order matters here. Internal, Anonymous and Everyone roles are dropped before the
			// provider filters, and Everyone is added back only afterwards. For example, stored
			// roles $agent (internal), Editors and Everyone become Editors, and if the provider
			// keeps it the user gets Editors and Everyone.
			var roles = RemoveInternalRoles(allRoles);
			var filteredRoles = security.FilterRoles(token, roles);
			var finalRoles = filteredRoles.AddInternalRoles(serviceProvider);
			return TeslaDb.Common.Users.Create(userDescription.FriendlyUserName, userDescription.Email, userDescription.Key, finalRoles.Select(r => r.Name).ToArray());
		}

		private static IEnumerable<IRole> RemoveInternalRoles(IEnumerable<TeslaDb.Common.Role> allRoles)
		{
			// Builds Domain.Role objects (the Role alias in this file) that keep only the names.
			return allRoles.Where(x => x.Type != RoleType.Internal && x.Name != "Anonymous" && x.Name != "Everyone").Select(x => new Role(x.Name)).ToArray();
		}

		private static IEnumerable<IRole> AddInternalRoles(this IEnumerable<IRole> roles,
			Servicing.IServiceProvider serviceProvider)
		{
			var rolesArr = roles.ToArray();

			// Everyone is appended unless a role named exactly Anonymous, by ordinal comparison,
			// is present.
			if (rolesArr.All(x=> !string.Equals(x.Name, "Anonymous", StringComparison.Ordinal)))
				return rolesArr.Concat(new[] { new Role("Everyone")});

			return rolesArr;
		}
	}
}
