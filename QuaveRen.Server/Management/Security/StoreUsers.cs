using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Security;
using TeslaDb.Client;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Security
{
	/// <summary>
	/// The user and role documents of the store, for the site's membership and role providers.
	/// The providers answer before anybody has signed in (the login form, password recovery), so
	/// they act for the server itself with an internal token, as the controller's agents do.
	/// </summary>
	internal static class StoreUsers
	{
		public const string UsersCollection = "users";

		public static IDocumentEnvelope<JObject>[] All()
		{
			return Use(session => session.GetCollection(UsersCollection).Scan().ToArray());
		}

		public static IDocumentEnvelope<JObject> Find(string name)
		{
			return string.IsNullOrEmpty(name)
				? null
				: All().FirstOrDefault(x => string.Equals((string)x.Value["Name"], name, StringComparison.OrdinalIgnoreCase));
		}

		public static void Add(JObject user)
		{
			Use(session => session.GetCollection(UsersCollection).Add(user));
		}

		public static void Update(DocumentId id, JObject user)
		{
			Use(session => { session.GetCollection(UsersCollection).Update(id, user); return true; });
		}

		public static void Remove(DocumentId id)
		{
			Use(session => { session.GetCollection(UsersCollection).Remove(id); return true; });
		}

		public static IDocumentEnvelope<Role>[] Roles()
		{
			return Use(session => session.GetCollection<Role>().Scan().ToArray());
		}

		public static void AddRole(Role role)
		{
			Use(session => session.GetCollection<Role>().Add(role));
		}

		public static void RemoveRole(DocumentId id)
		{
			Use(session => { session.GetCollection<Role>().Remove(id); return true; });
		}

		private static T Use<T>(Func<DocumentSession, T> action)
		{
			using (var session = new DocumentSession(TeslaDb.Client.RestErrorHandler.ErrorCodeHandle, DocumentSession.ResolveEndpoint("storage"),
				AgentAuthorization.CreateAgentToken(new[] { Role.AdministratorRole })))
			{
				return action(session);
			}
		}
	}
}
