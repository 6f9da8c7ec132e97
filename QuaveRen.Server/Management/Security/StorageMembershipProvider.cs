/*
 * Backs the ASP.NET membership API with user documents held as JObjects and reached through
 * StoreUsers. Reads scan or find documents by name. Every edit goes through Change, which clones
 * the document, applies the edit and writes the whole document back. Passwords are checked by
 * asking ISecurityProvider for a token, and new or reset passwords are stored only as
 * DefaultSecurityProvider.HashPassword output. Approval and lockout come from optional flags with
 * defaults, and extensible user data lives as base64 strings in one JSON object.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Security;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Security
{
	/// <summary>
	/// The site's users are the User documents of the report server's store, the accounts of the
	/// built-in security provider: passwords are checked by the controller's security provider,
	/// and the documents are read and written over the store's REST API (connection string
	/// "storage"). The keyed user data of password recovery is kept in the user document.
	/// </summary>
	public sealed class StorageMembershipProvider : MembershipProvider, IExtensibleMembershipProvider
	{
		/// <summary>
		/// Name of the JSON object in a user document that maps each data key to a base64 string.
		/// </summary>
		private const string UserDataProperty = "UserData";
		/// <summary>
		/// Length of the password ResetPassword generates; it asks for at least zero
		/// non-alphanumeric characters.
		/// </summary>
		private const int GeneratedPasswordLength = 12;

		/// <summary>
		/// Only ApplicationName reads this value; no lookup in this class filters by it.
		/// </summary>
		private string _applicationName = "/";

		public override void Initialize(string name, NameValueCollection config)
		{
			// A provider without a configured name registers as "StorageMembershipProvider"; a
			// null config keeps the "/" application name.
			base.Initialize(string.IsNullOrEmpty(name) ? "StorageMembershipProvider" : name, config);
			if (config != null && !string.IsNullOrEmpty(config["applicationName"]))
				_applicationName = config["applicationName"];
		}

		public override string ApplicationName
		{
			get { return _applicationName; }
			set { _applicationName = value; }
		}

		/// <summary>
		/// Retrieval is off because only hashes are stored; GetPassword throws for the same reason.
		/// </summary>
		public override bool EnablePasswordRetrieval { get { return false; } }

		/// <summary>
		/// Reset is allowed without a question, and ResetPassword ignores the answer it is given.
		/// </summary>
		public override bool EnablePasswordReset { get { return true; } }

		public override bool RequiresQuestionAndAnswer { get { return false; } }

		/// <summary>
		/// These lockout settings are reported from SecuritySettings; this class reads the
		/// IsLockedOut flag in ValidateUser and clears it in UnlockUser.
		/// </summary>
		public override int MaxInvalidPasswordAttempts { get { return SecuritySettings.Instance.MaxInvalidPasswordAttempts; } }

		public override int PasswordAttemptWindow { get { return SecuritySettings.Instance.PasswordAttemptWindow; } }

		/// <summary>
		/// CreateUser enforces this with a case-insensitive DuplicateEmail check.
		/// </summary>
		public override bool RequiresUniqueEmail { get { return true; } }

		public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }

		/// <summary>
		/// A length of 1 matches CreateUser, which rejects only a null or empty password.
		/// </summary>
		public override int MinRequiredPasswordLength { get { return 1; } }

		public override int MinRequiredNonAlphanumericCharacters { get { return 0; } }

		public override string PasswordStrengthRegularExpression { get { return string.Empty; } }

		public override bool ValidateUser(string username, string password)
		{
			// The document's flags are checked first, so an unknown, unapproved or locked-out user
			// fails without the password ever reaching the security provider.
			var user = StoreUsers.Find(username);
			if (user == null || !IsApproved(user.Value) || IsLockedOut(user.Value))
				return false;

			var security = ServiceFactory.Get<ISecurityProvider>();
			// A non-empty token means the password is right; the token is only a check, so it is
			// disposed at once.
			var token = security.CreateToken(username, password, string.Empty);
			if (string.IsNullOrEmpty(token))
				return false;
			security.DisposeToken(token);
			return true;
		}

		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
		{
			// Checks run in a fixed order: empty name, empty password, empty email, duplicate
			// name, duplicate email; the first failure sets the status and returns null, and the
			// question, answer and providerUserKey are ignored.
			if (string.IsNullOrEmpty(username))
			{
				status = MembershipCreateStatus.InvalidUserName;
				return null;
			}
			if (string.IsNullOrEmpty(password))
			{
				status = MembershipCreateStatus.InvalidPassword;
				return null;
			}
			if (string.IsNullOrEmpty(email))
			{
				status = MembershipCreateStatus.InvalidEmail;
				return null;
			}
			// One scan of all users serves both duplicate checks, each comparing while ignoring
			// case.
			var users = StoreUsers.All();
			if (users.Any(x => string.Equals(UserName(x.Value), username, StringComparison.OrdinalIgnoreCase)))
			{
				status = MembershipCreateStatus.DuplicateUserName;
				return null;
			}
			if (users.Any(x => string.Equals(Email(x.Value), email, StringComparison.OrdinalIgnoreCase)))
			{
				status = MembershipCreateStatus.DuplicateEmail;
				return null;
			}

			// A new user starts with no roles; StorageRoleProvider reads and writes this Roles
			// array.
			var document = new JObject
			{
				["Name"] = username,
				["Email"] = email,
				["Password"] = DefaultSecurityProvider.HashPassword(password),
				["Roles"] = new JArray(),
				["IsApproved"] = isApproved
			};
			StoreUsers.Add(document);
			status = MembershipCreateStatus.Success;
			// The user is read back so the returned MembershipUser carries the store's id and
			// timestamps.
			return GetUser(username, false);
		}

		/// <summary>
		/// Only the user document is removed; deleteAllRelatedData is not consulted.
		/// </summary>
		public override bool DeleteUser(string username, bool deleteAllRelatedData)
		{
			var user = StoreUsers.Find(username);
			if (user == null)
				return false;
			StoreUsers.Remove(user.Id);
			return true;
		}

		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			var user = StoreUsers.Find(username);
			return user == null ? null : ToMembershipUser(user);
		}

		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
		{
			// The provider key is the document id compared as a string, the same value
			// ToMembershipUser hands out as ProviderUserKey.
			var user = StoreUsers.All().FirstOrDefault(x => (string)x.Id == Convert.ToString(providerUserKey));
			return user == null ? null : ToMembershipUser(user);
		}

		public override string GetUserNameByEmail(string email)
		{
			var user = StoreUsers.All().FirstOrDefault(x => string.Equals(Email(x.Value), email, StringComparison.OrdinalIgnoreCase));
			return user == null ? null : UserName(user.Value);
		}

		public override void UpdateUser(MembershipUser user)
		{
			// Only Email, Comment (stored as Description) and IsApproved are written; Change
			// throws ProviderException if the user no longer exists.
			Change(user.UserName, x =>
			{
				x["Email"] = user.Email;
				x["Description"] = user.Comment;
				x["IsApproved"] = user.IsApproved;
			});
		}

		public override bool ChangePassword(string username, string oldPassword, string newPassword)
		{
			// The old password is checked through ValidateUser, so an unapproved or locked-out
			// user cannot change it either.
			if (string.IsNullOrEmpty(newPassword) || !ValidateUser(username, oldPassword))
				return false;
			Change(username, x => x["Password"] = DefaultSecurityProvider.HashPassword(newPassword));
			return true;
		}

		public override string ResetPassword(string username, string answer)
		{
			// The plain password is returned to the caller once; only its hash goes into the
			// document.
			var password = Membership.GeneratePassword(GeneratedPasswordLength, 0);
			Change(username, x => x["Password"] = DefaultSecurityProvider.HashPassword(password));
			return password;
		}

		public override bool UnlockUser(string userName)
		{
			// Existence is checked first so an unknown name returns false instead of reaching
			// Change's exception.
			var user = StoreUsers.Find(userName);
			if (user == null)
				return false;
			Change(userName, x => x["IsLockedOut"] = false);
			return true;
		}

		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
		{
			// Every user is loaded and paged in memory, ordered by name.
			return Page(StoreUsers.All(), pageIndex, pageSize, out totalRecords);
		}

		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			return Page(StoreUsers.All().Where(x => Matches(UserName(x.Value), usernameToMatch)), pageIndex, pageSize, out totalRecords);
		}

		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			return Page(StoreUsers.All().Where(x => Matches(Email(x.Value), emailToMatch)), pageIndex, pageSize, out totalRecords);
		}

		public override int GetNumberOfUsersOnline()
		{
			// No online tracking is kept, so the count is always zero.
			return 0;
		}

		public override string GetPassword(string username, string answer)
		{
			throw new NotSupportedException("Passwords are kept hashed.");
		}

		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			throw new NotSupportedException("The users have no password question.");
		}

		#region IExtensibleMembershipProvider

		public byte[] GetUserData(string username, string key)
		{
			byte[] data;
			// Null means either an unknown user or a key the user has no data for.
			return FindUserDataByName(username).TryGetValue(key, out data) ? data : null;
		}

		public IDictionary<string, byte[]> FindUserDataByName(string username)
		{
			var user = StoreUsers.Find(username);
			// An unknown user gets an empty dictionary, not null.
			return user == null ? new Dictionary<string, byte[]>() : UserData(user.Value);
		}

		public IDictionary<string, byte[]> FindUserDataByKey(string key)
		{
			// Results are keyed by user name, ignoring case; the data key itself is matched
			// exactly, since UserData builds its dictionary with the default comparer.
			var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			foreach (var user in StoreUsers.All())
			{
				byte[] data;
				if (UserData(user.Value).TryGetValue(key, out data))
					result[UserName(user.Value)] = data;
			}
			return result;
		}

		/// <summary>
		/// Null data removes the key.
		/// </summary>
		public void UpdateUserData(string username, string key, byte[] data)
		{
			Change(username, x =>
			{
				// The existing UserData object is edited, or a new one is made; removing an absent
				// key does nothing. For example, the bytes 1, 2, 3 are stored as "AQID".
				var userData = x[UserDataProperty] as JObject ?? new JObject();
				if (data == null)
					userData.Remove(key);
				else
					userData[key] = Convert.ToBase64String(data);
				// The object is assigned back so a newly created one becomes part of the document.
				x[UserDataProperty] = userData;
			});
		}

		#endregion

		private static Dictionary<string, byte[]> UserData(JObject user)
		{
			var userData = user[UserDataProperty] as JObject;
			// Entries that are not strings are skipped; a string that is not valid base64 makes
			// Convert.FromBase64String throw FormatException.
			return userData == null
				? new Dictionary<string, byte[]>()
				: userData.Properties().Where(p => p.Value.Type == JTokenType.String).ToDictionary(p => p.Name, p => Convert.FromBase64String((string)p.Value));
		}

		private static void Change(string username, Action<JObject> change)
		{
			var user = StoreUsers.Find(username);
			if (user == null)
				throw new System.Configuration.Provider.ProviderException(string.Format("The user '{0}' does not exist.", username));
			// The scanned document is cloned so the envelope is not changed in place; the edited
			// copy then replaces the stored document whole.
			var value = (JObject)user.Value.DeepClone();
			change(value);
			StoreUsers.Update(user.Id, value);
		}

		private MembershipUserCollection Page(IEnumerable<IDocumentEnvelope<JObject>> users, int pageIndex, int pageSize, out int totalRecords)
		{
			// The full count is taken before paging. A negative pageIndex counts as 0 and a
			// negative pageSize returns every user; for example, pageIndex 2 with pageSize 10
			// skips 20 users and takes 10, while pageSize 0 returns none.
			var all = users.OrderBy(x => UserName(x.Value), StringComparer.OrdinalIgnoreCase).ToArray();
			totalRecords = all.Length;
			var result = new MembershipUserCollection();
			foreach (var user in all.Skip(Math.Max(pageIndex, 0) * Math.Max(pageSize, 0)).Take(pageSize < 0 ? int.MaxValue : pageSize))
				result.Add(ToMembershipUser(user));
			return result;
		}

		private MembershipUser ToMembershipUser(IDocumentEnvelope<JObject> user)
		{
			var value = user.Value;
			// No password question is stored. Created is the creation date, Modified stands for
			// last login, activity and password change, and the lockout date is DateTime.MinValue.
			return new MembershipUser(Name, UserName(value), (string)user.Id, Email(value), null, (string)value["Description"],
				IsApproved(value), IsLockedOut(value), user.Created, user.Modified, user.Modified, user.Modified, DateTime.MinValue);
		}

		/// <summary>
		/// SQL-like patterns: '%' stands for any text; the comparison ignores case.
		/// </summary>
		private static bool Matches(string value, string pattern)
		{
			if (value == null || pattern == null)
				return false;
			// Regex.Escape leaves '%' alone, so it can be replaced with ".*"; for example, "ad%"
			// matches "Admin". The pattern is anchored at both ends, and '_' matches only itself.
			var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*") + "$";
			return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		private static string UserName(JObject user) => (string)user["Name"];

		private static string Email(JObject user) => (string)user["Email"];

		/// <summary>
		/// A missing or null IsApproved counts as approved.
		/// </summary>
		private static bool IsApproved(JObject user) => user["IsApproved"] == null || user["IsApproved"].Type == JTokenType.Null || (bool)user["IsApproved"];

		/// <summary>
		/// Only a boolean true counts as locked; a missing flag, or one of any other type, does
		/// not.
		/// </summary>
		private static bool IsLockedOut(JObject user) => user["IsLockedOut"] != null && user["IsLockedOut"].Type == JTokenType.Boolean && (bool)user["IsLockedOut"];
	}
}
