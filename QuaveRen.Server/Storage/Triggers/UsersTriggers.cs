/*
 * Validates user documents before insert and update, and clears up a user's tag data before the
 * user is deleted, through handlers registered on the document engine's triggers. Inserts and
 * updates share the same field and uniqueness checks, and updates also stop the current user from
 * removing their own Administrator role or approval. Deletion refuses self-deletion, removes the
 * document tag records owned by the user's personal role, then removes the user's non-system tags
 * except those listed as children of another of their tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Storage.Resources;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage.Triggers
{
    internal static class UsersTriggers
    {
        /// <summary>
        /// Rejects names that start with a dot or contain any of the listed path and punctuation
        /// characters.
        /// </summary>
        private static readonly Regex NameRegex = new Regex("^(\\.)|[<>\\\\?:\\*|/,\"]");
        private static readonly Regex EmailRegex = new Regex("^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{1,4}|[0-9]{1,3})(\\]?)$");

        /// <summary>
        /// Updates run ValidateUser through OnBeforeUpdate, so inserts and updates are checked by
        /// the same rules.
        /// </summary>
        public static void Use(DocumentEngineTriggers triggers)
        {
            triggers.BeforeUpdate<User>(TriggerHandlers.Instance.OnBeforeUpdate);
            triggers.BeforeInsert<User>(ValidateUser);
            triggers.BeforeDelete<User>(TriggerHandlers.Instance.OnBeforeDelete);
        }

        /// <summary>
        /// Checks run in a fixed order (name, password, email format, then uniqueness), so the
        /// first failing rule decides the error code thrown.
        /// </summary>
        private static void ValidateUser(TriggerArgs e)
        {
            string name = e.New.Value.Value<string>("Name");
            if (string.IsNullOrEmpty(name))
            {
                throw new ArsException("InvalidUserName", SR.UserNameIsNullOrEmpty);
            }
            if (NameRegex.IsMatch(name))
            {
                throw new ArsException("InvalidUserName", SR.DocumentNameContainsSpecialChars);
            }
            if (string.IsNullOrEmpty(e.New.Value.Value<string>("Password")))
            {
                throw new ArsException("BadRequest", SR.PasswordIsNullOrEmpty);
            }
            string email = e.New.Value.Value<string>("Email");
            if (string.IsNullOrEmpty(email))
            {
                throw new ArsException("BadRequest", SR.EmailIsNullOrEmpty);
            }
            if (!EmailRegex.IsMatch(email))
            {
                throw new ArsException("InvalidEmail", SR.InvalidEmail);
            }
            // On insert Old is null, so the lookup always runs. On update it runs only when the
            // name really changed, so a case-only rename such as "bob" to "Bob" does not collide
            // with the user's own stored record.
            if (e.Old == null || !string.Equals(e.Old.Value.Value<string>("Name"), name, StringComparison.OrdinalIgnoreCase))
            {
                if (ArsDocumentCollections.Users(e.Session).Find(u => string.Equals(u.Name, name, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    throw new ArsException("DuplicateUserName", SR.UserNameNotUnique);
                }
            }
            if (e.Old == null || !string.Equals(e.Old.Value.Value<string>("Email"), email, StringComparison.OrdinalIgnoreCase))
            {
                if (ArsDocumentCollections.Users(e.Session).Find(u => string.Equals(u.Email, email, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    throw new ArsException("EmailNotUnique", SR.EmailNotUnique);
                }
            }
        }

        /// <summary>
        /// Holds the deleted user's state so the filters below can be passed as method groups to
        /// the LINQ calls.
        /// </summary>
        private sealed class UserDeleteContext
        {
            public int UserRoleId;
            public string Name;
            public HashSet<DocumentId> ChildTags;

            internal bool IsCreatedByUser(IDocumentEnvelope<Tag> document)
            {
                return string.Equals(document.CreatedBy, Name, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsNotChildTag(IDocumentEnvelope<Tag> tag)
            {
                // ChildTags must be assigned before this runs, or Contains is called on null.
                return !ChildTags.Contains(tag.Id);
            }
        }

        private sealed class TriggerHandlers
        {
            public static readonly TriggerHandlers Instance = new TriggerHandlers();

            internal void OnBeforeUpdate(TriggerArgs e)
            {
                ValidateUser(e);
                string oldName = e.Old.Value.Value<string>("Name");
                // The self-protection checks apply only when the edited user, matched by the
                // stored name, is the signed-in user.
                if (string.Equals(e.Session.GetCurrentUser().Name, oldName, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing Roles field gives null and skips the check. A present list without
                    // Administrator is refused.
                    string[] roles = CommonExtensions.GetValueIgnoreCase<string[]>(e.New.Value, "Roles", null);
                    if (roles != null && !roles.Contains("Administrator", StringComparer.OrdinalIgnoreCase))
                    {
                        throw new ArsException("SelfDepriveAdminRights", SR.DenySelfDepriveAdminRights);
                    }
                    // Only an explicit false is refused. A missing field leaves the approval
                    // unchanged.
                    bool? isApproved = CommonExtensions.GetValueIgnoreCase<bool?>(e.New.Value, "IsApproved", null);
                    if (isApproved.HasValue && !isApproved.Value)
                    {
                        throw new ArsException("DisableSelf", SR.DenyDisableSelf);
                    }
                }
            }

            internal void OnBeforeDelete(TriggerArgs e)
            {
                UserDeleteContext context = new UserDeleteContext();
                context.Name = e.Old.Value.Value<string>("Name");
                if (string.Equals(e.Session.GetCurrentUser().Name, context.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArsException("DeleteSelf", SR.UserDeleteSelfDenied);
                }
                // The deleted user's personal role ("user$" + name) owns its document tag records;
                // a user who never signed in has none, and no record has the role id 0.
                IDocumentEnvelope<Role> userRole = e.Session.Impersonate(Users.LocalAdmin).GetRoleByName(Role.UserRolePrefix + context.Name);
                context.UserRoleId = userRole != null ? userRole.Value.Id : 0;
                foreach (IDocumentEnvelope<DocumentTag> documentTag in ArsDocumentCollections.DocumentTags(e.Session).Find(dt => dt.UserRoleId == context.UserRoleId))
                {
                    e.Session.Delete<DocumentTag>(documentTag.Id);
                }
                // Only the user's non-system tags are considered. CreatedBy is compared to the
                // name ignoring case.
                IDocumentEnvelope<Tag>[] userTags = ArsDocumentCollections.Tags(e.Session).Find(t => !t.IsSystem).Where(context.IsCreatedByUser).ToArray();
                // Child ids come only from the user's own tags. For example, with tags A
                // (ChildTags [B]) and B, the set is {B}, so only A is deleted below.
                context.ChildTags = new HashSet<DocumentId>(userTags.Where(HasChildTags).SelectMany(GetChildTagIds));
                foreach (DocumentId tagId in userTags.Where(context.IsNotChildTag).Select(GetTagId))
                {
                    e.Session.Delete<Tag>(tagId);
                }
            }

            internal bool HasChildTags(IDocumentEnvelope<Tag> tag)
            {
                // Filters out tags with no child list so SelectMany never enumerates null.
                return tag.Value.ChildTags != null;
            }

            internal IEnumerable<DocumentId> GetChildTagIds(IDocumentEnvelope<Tag> tag)
            {
                return tag.Value.ChildTags;
            }

            internal DocumentId GetTagId(IDocumentEnvelope<Tag> tag)
            {
                return tag.Id;
            }
        }
    }
}
