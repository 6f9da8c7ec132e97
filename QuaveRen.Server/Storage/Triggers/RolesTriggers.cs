/*
 * Registers triggers that keep roles and their root-tag links consistent. Deleting a role strips
 * its name from every user's Roles and removes the root-tag records that name it. Inserting or
 * updating a role rejects an empty, badly formed or duplicate name. Root-tag records are checked
 * on insert and update for an existing role other than Administrator and an existing system tag,
 * and an insert also fails when the role already has one. Role names are compared without regard
 * to case.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Storage.Resources;
using TeslaDb;
using TeslaDb.Common;
using TeslaDb.Documents;
using TeslaDb.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Storage.Triggers
{
	static class RolesTriggers
	{
		/// <summary>
		/// Matches a name that starts with a dot or contains any of &lt; &gt; \ ? : * | / , or a
		/// double quote, so ".ops" or "a/b" is rejected.
		/// </summary>
		static readonly Regex NameRegex = new Regex(@"^(\.)|[<>\\?:\*|/,""]");

		public static void Use(DocumentEngineTriggers triggers)
		{
			triggers.AfterDelete<Role>(e =>
			{
				var role = e.Old.Value.Value<string>("Name");
				var users = ArsDocumentCollections.Users(e.Session).Find(user => user.Roles.Contains(role, StringComparer.OrdinalIgnoreCase)).ToArray();
				foreach (var user in users)
				{
					// Drops every case variant of the deleted name and saves the user back through
					// the same session.
					user.Value.Roles = user.Value.Roles.Where(r => !string.Equals(r, role, StringComparison.InvariantCultureIgnoreCase)).ToArray();
					e.Session.Update(user.Id, user.Value);
				}
			});

			triggers.AfterDelete<Role>(e =>
			{
				var role = e.Old.Value.ToObject<Role>();
				var tags = e.Session.GetCollection<RoleRootTag>();
				tags.Find(r => string.Equals(r.Role, role.Name, StringComparison.OrdinalIgnoreCase)).ForEach(t => tags.Remove(t.Id));
			});

			triggers.BeforeUpdate<Role>(ValidateRole);
			triggers.BeforeInsert<Role>(ValidateRole);

			triggers.BeforeInsert<RoleRootTag>(e =>
			{
				var val = e.New.Value.ToObject<RoleRootTag>();
				ValidateRoleRootTag(e.Session, val);

				var rootTags = e.Session.GetCollection<RoleRootTag>();
				// Allows at most one root tag per role; only inserts check this, while updates run
				// just the shared validation.
				var same = rootTags.Any(r => string.Equals(r.Role, val.Role, StringComparison.OrdinalIgnoreCase));
				if (same)
				{
					throw new DuplicateDocumentException(SR.DublicateRoleRootTag);
				}
			});
			
			triggers.BeforeUpdate<RoleRootTag>(e =>
			{
				var val = e.New.Value.ToObject<RoleRootTag>();
				ValidateRoleRootTag(e.Session, val);
			});
		}

		private static void ValidateRole(TriggerArgs e)
		{
			var name = e.New.Value.GetValue("Name", StringComparison.OrdinalIgnoreCase).ToObject<string>();
			if (string.IsNullOrEmpty(name))
			{
				throw new ArsException("BadRequest", SR.RoleNameIsNullOrEmpty);
			}

			if (NameRegex.IsMatch(name))
			{
				throw new ArsException("InvalidName", SR.SpecCharsMessage);
			}

			// Null on insert, so the uniqueness check below always runs then; on update it runs
			// only when the name really changes, so renaming "ops" to "Ops" does not match the
			// role against itself.
			var oldName = e.Old.IfNotNull(obj => obj.Value.GetValue("Name", StringComparison.OrdinalIgnoreCase).ToObject<string>());

			if (oldName == null || !string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase))
			{
				var exists = ArsDocumentCollections.Roles(e.Session).Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).Any();
				if (exists)
				{
					throw new DuplicateDocumentException(SR.RoleNameNotUnique);
				}
			}
		}

		private static void ValidateRoleRootTag(IDocumentSession session, RoleRootTag value)
		{
			if (string.Equals(value.Role, "Administrator", StringComparison.OrdinalIgnoreCase))
			{
				throw new ArsException("SetAdminRootTag", SR.CannotSetAdminRootTag);
			}

			var roleExists = ArsDocumentCollections.Roles(session).Any(role => string.Equals(role.Name, value.Role, StringComparison.OrdinalIgnoreCase));
			if (!roleExists)
			{
				throw new DocumentNotFoundException(ArsDocumentCollections.Roles(session).Name, new DocumentId(value.Role));
			}

			var rootTag = ArsDocumentCollections.Tags(session).Get(value.RootTagId);
			// A missing tag and a tag that is not a system tag both raise the same not-found
			// error.
			if (rootTag == null || !rootTag.Value.IsSystem)
			{
				throw new DocumentNotFoundException(ArsDocumentCollections.Tags(session).Name, value.RootTagId);
			}
        }
	}
}
