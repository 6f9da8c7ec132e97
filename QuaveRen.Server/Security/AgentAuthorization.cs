using System;
using System.Linq;

using QuaveRen.Server.Diagnostics;

using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Security
{
	/// <summary>
	/// Handles agent authentication via dedicated auth tokens.
	/// Agent tokens have format: {EncryptedTicket}$agent
	/// Uses $agent suffix to distinguish from normal security provider tokens.
	/// </summary>
	public static class AgentAuthorization
	{
		/// <summary>
		/// A token is treated as an agent token only when it ends with this exact suffix.
		/// </summary>
		private const string AgentTokenSuffix = "$agent";
		private const string AgentUserName = "$agent";

		/// <summary>
		/// Creates an agent auth token with the specified roles.
		/// </summary>
		public static string CreateAgentToken(string[] roles)
		{
			var ticket = new AuthTicket
			{
				UserName = AgentUserName,
				Roles = roles
			};
			// Example: if Encode returns "abc", the token is "abc$agent".
			return AuthTicket.Encode(ticket) + AgentTokenSuffix;
		}

		/// <summary>
		/// Validates an agent auth token. Returns IUser if valid agent token, null otherwise.
		/// </summary>
		public static IUser ValidateAgentToken(string token)
		{
			// EndsWith without a StringComparison uses culture-sensitive comparison.
			if (token == null || !token.EndsWith(AgentTokenSuffix))
				return null;

			try
			{
				var encrypted = token.Substring(0, token.Length - AgentTokenSuffix.Length);
				var ticket = AuthTicket.Decode(encrypted);
				if (ticket != null && ticket.UserName == AgentUserName)
				{
					// A ticket that has no roles is given Administrator.
					var roles = ticket.Roles ?? new[] { "Administrator" };
					return TeslaDb.Common.Users.Create(AgentUserName, "", null, roles);
				}
			}
			catch (Exception ex)
			{
				// Decode failures are only logged; the caller falls through to normal token
				// handling.
				DiagContext.Global.TraceWarning("Failed to decrypt agent token", ex);
			}
			return null;
		}

		/// <summary>
		/// Checks if the provided token is an agent token.
		/// </summary>
		public static bool IsAgentToken(string token)
		{
			// Performs full decoding, so it costs as much as validation itself.
			return ValidateAgentToken(token) != null;
		}

		/// <summary>
		/// Ensures the $agent internal role exists.
		/// </summary>
		public static string EnsureAgentRole(IDocumentSession adminSession)
		{
			var agentRoleName = TeslaDb.Common.Role.UserRolePrefix + "$agent";

			// Check if role already exists
			var existing = adminSession.GetCollection<TeslaDb.Common.Role>()
				.Find(r => r.Name == agentRoleName).FirstOrDefault();

			// A match whose Value is null counts as missing, and the role is created again.
			if (existing != null && existing.Value != null)
				return agentRoleName;

			// Create internal agent role
			var agentRole = new TeslaDb.Common.Role(agentRoleName)
			{
				Type = RoleType.Internal
			};
			adminSession.GetCollection<TeslaDb.Common.Role>().Add(agentRole);
			// The role is committed right away, so later sessions can see it.
			adminSession.ApplyChanges();

			return agentRoleName;
		}
	}
}
