/*
 * Guards document-tag records: an update may not move a tag to another user role or document, and
 * an insert must be for the caller's own role unless the session is a root session or the role id
 * is -1. Both paths check that every referenced tag exists. After an insert, the tag's ACL is
 * rebuilt from the view rights on its document's report ACL.
 */
using TeslaDb.Common;
using TeslaDb.Documents;
using System.Linq;
using QuaveRen.Server.Errors;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage.Resources;

namespace QuaveRen.Server.Storage.Triggers
{
    static class DocumentTagTriggers
    {
        public static void Use(DocumentEngineTriggers triggers)
        {
            triggers.BeforeUpdate<DocumentTag>(e =>
            {
                // Old and new values are deserialized so the checks compare typed properties
                // rather than raw JSON.
                var oldTag = e.Old.Value.ToObject<DocumentTag>();
                var newTag = e.New.Value.ToObject<DocumentTag>();
                if (oldTag.UserRoleId != newTag.UserRoleId)
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagUser);
                }
                if (oldTag.DocumentId != newTag.DocumentId)
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagDocument);
                }

                VerifyTags(e.Session, newTag.Tags);
            });

            triggers.BeforeInsert<DocumentTag>(e =>
            {
                var newTag = e.New.Value.ToObject<DocumentTag>();
                // Root sessions and a UserRoleId of -1 bypass the ownership check; any other
                // insert must match the caller's current role.
                if (!(e.Session is IRootSession) &&
                    newTag.UserRoleId != -1 &&
                    newTag.UserRoleId != e.Session.GetCurrentUserRoleId())
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagUser);
                }

                VerifyTags(e.Session, newTag.Tags);
            });

            triggers.AfterInsert<DocumentTag>(CreateDocumentTagsAcl);
        }

        /// <summary>
        /// Throws DocumentNotFoundException on the first missing tag id; an empty array passes,
        /// while a null array makes the foreach throw.
        /// </summary>
        static void VerifyTags(IDocumentSession session, DocumentId[] tags)
        {
            foreach (var tagId in tags)
            {
                if (ArsDocumentCollections.Tags(session).Get(tagId) == null)
                {
                    throw new DocumentNotFoundException("tags", tagId);
                }
            }
        }

        static void CreateDocumentTagsAcl(TriggerArgs e)
        {
            var documentTag = e.New.Value.ToObject<DocumentTag>();
            // The ACL is read and replaced as Users.LocalAdmin rather than as the caller.
            using (var localSession = e.Session.Impersonate(Users.LocalAdmin))
            {
                // Masking keeps only the View bit: a role with View and Edit gets an entry with
                // View only, and a role without View gets an entry with no operations.
                var viewAcl = ArsDocumentCollections.Reports(localSession).RetrieveAcl(documentTag.DocumentId)
                    .Select(acl => new AccessControlEntry(acl.Role, acl.Operations & Operations.View))
                    .ToArray();
                // The tag's whole ACL is replaced, so entries set earlier on the tag are dropped.
                ArsDocumentCollections.DocumentTags(localSession).ReplaceAcl(e.New.Id, viewAcl);
            }
        }
    }
}
