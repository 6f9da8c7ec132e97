/*
 * Backs the ASP.NET role API with the store. The list of roles is the Role documents of Standard
 * type, and a user's membership is the name list in the Roles array of its user document. Names
 * are compared ignoring case throughout. Membership edits go through ChangeRoles, which clones the
 * user document, rewrites Roles and writes it back. Adding or removing a user's role names does
 * not check that a Role document of that name exists.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Security
{
	/// <summary>
	/// The site's roles are the standard role documents of the report server's store; a user's
	/// roles are the names in the Roles of its user document, as the built-in security provider
	/// reads them.
	/// </summary>
	public sealed class StorageRoleProvider : RoleProvider
	{
		/// <summary>
		/// Only ApplicationName reads this value; role lookups do not filter by it.
		/// </summary>
		private string _applicationName = "/";

		public override void Initialize(string name, NameValueCollection config)
		{
			base.Initialize(string.IsNullOrEmpty(name) ? "StorageRoleProvider" : name, config);
			if (config != null && !string.IsNullOrEmpty(config["applicationName"]))
				_applicationName = config["applicationName"];
		}

		public override string ApplicationName
		{
			get { return _applicationName; }
			set { _applicationName = value; }
		}

		public override string[] GetAllRoles()
		{
			// Roles of other types are left out here and in FindRole, so the site can neither see
			// nor delete them.
			return StoreUsers.Roles().Where(x => x.Value.Type == RoleType.Standard).Select(x => x.Value.Name).ToArray();
		}

		public override bool RoleExists(string roleName)
		{
			return FindRole(roleName) != null;
		}

		public override void CreateRole(string roleName)
		{
			// The duplicate check looks only at Standard roles, ignoring case.
			if (RoleExists(roleName))
				throw new ProviderException(string.Format("The role '{0}' already exists.", roleName));
			StoreUsers.AddRole(new Role(roleName) { Type = RoleType.Standard });
		}

		public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
		{
			var role = FindRole(roleName);
			if (role == null)
				return false;
			// With throwOnPopulatedRole, the exception comes before anything changes; otherwise
			// every member loses the name first, so no user document keeps a role that has been
			// deleted.
			var members = GetUsersInRole(roleName);
			if (throwOnPopulatedRole && members.Length > 0)
				throw new ProviderException(string.Format("The role '{0}' has users.", roleName));
			RemoveUsersFromRoles(members, new[] { roleName });
			StoreUsers.RemoveRole(role.Id);
			return true;
		}

		public override bool IsUserInRole(string username, string roleName)
		{
			var user = StoreUsers.Find(username);
			// The membership test ignores case, whatever case the Roles array uses.
			return user != null && RolesOf(user.Value).Contains(roleName, StringComparer.OrdinalIgnoreCase);
		}

		public override string[] GetRolesForUser(string username)
		{
			var user = StoreUsers.Find(username);
			// An unknown user gets an empty array; names are returned as stored in the document,
			// whether or not a role document exists.
			return user == null ? new string[0] : RolesOf(user.Value);
		}

		public override string[] GetUsersInRole(string roleName)
		{
			return StoreUsers.All()
				.Where(x => RolesOf(x.Value).Contains(roleName, StringComparer.OrdinalIgnoreCase))
				.Select(x => (string)x.Value["Name"])
				.ToArray();
		}

		public override string[] FindUsersInRole(string roleName, string usernameToMatch)
		{
			// A case-insensitive substring match: "ad" finds "Admin" and "Lead", and a null
			// pattern matches every member.
			return GetUsersInRole(roleName).Where(x => x.IndexOf(usernameToMatch ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
		}

		public override void AddUsersToRoles(string[] usernames, string[] roleNames)
		{
			// Union keeps the user's existing roles and adds each name once, ignoring case. An
			// unknown user throws partway through the loop, and users handled before it stay
			// updated.
			foreach (var name in usernames)
				ChangeRoles(name, roles => roles.Union(roleNames, StringComparer.OrdinalIgnoreCase).ToArray());
		}

		public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
		{
			foreach (var name in usernames)
				ChangeRoles(name, roles => roles.Where(x => !roleNames.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray());
		}

		private static IDocumentEnvelope<Role> FindRole(string roleName)
		{
			return StoreUsers.Roles().FirstOrDefault(x => x.Value.Type == RoleType.Standard && string.Equals(x.Value.Name, roleName, StringComparison.OrdinalIgnoreCase));
		}

		private static string[] RolesOf(JObject user)
		{
			var roles = user["Roles"] as JArray;
			// A missing or non-array Roles reads as no roles, and null entries are dropped.
			return roles == null ? new string[0] : roles.Select(x => (string)x).Where(x => x != null).ToArray();
		}

		private static void ChangeRoles(string username, Func<string[], string[]> change)
		{
			var user = StoreUsers.Find(username);
			if (user == null)
				throw new ProviderException(string.Format("The user '{0}' does not exist.", username));
			var value = (JObject)user.Value.DeepClone();
			// The new Roles array replaces the old one in a clone, and the whole document is then
			// written back.
			value["Roles"] = new JArray(change(RolesOf(value)).Cast<object>().ToArray());
			StoreUsers.Update(user.Id, value);
		}
	}
}
