/*
 * Query and update helpers over a document session. They look up reports, models, drafts and the
 * single resource-settings document, test read access, and rewrite a role's permissions. Lookups
 * go through Find, which scans the whole collection and filters each envelope in memory, so their
 * cost grows with the size of the collection. Access checks count an AccessDeniedException as
 * unreadable and report unreadable linked documents as DocumentNotFoundException. The small key
 * structs at the end pair a required id with an optional version or name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuaveRen.Server.Documents;

using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage
{
    public static class DocumentSessionExtensions
    {
        #region Queries

        internal static IEnumerable<IDocumentEnvelope<TDocument>> Find<TDocument>(
            this IDocumentSession session,
            Func<IDocumentEnvelope<TDocument>, bool> predicate = null)
        {
            // Scan reads every document of the type, and the predicate, if given, is applied to
            // each envelope. Callers materialise the result with ToArray or FirstOrDefault.
            var result = session.GetCollection<TDocument>().Scan();
            return predicate == null ? result : result.Where(predicate);
        }

        /// <summary>
        /// Finds reports (all versions) by ModelId.
        /// </summary>
        /// <param name="session">The document session instance.</param>
        /// <param name="modelId">The model id.</param>
        /// <returns>A list of found reports.</returns>
        public static IDocumentEnvelope<Report>[] GetReportsByModelId(this IDocumentSession session, string modelId)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The match ignores case, and a null modelId matches reports whose ModelId is also
            // null.
            return session.Find<Report>(d => String.Equals(d.Value.ModelId, modelId, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Finds models by name.
        /// </summary>
        /// <param name="session">The document session instance.</param>
        /// <param name="name">The model name.</param>
        /// <returns>A list of found models.</returns>
        public static IDocumentEnvelope<Model>[] GetModelsByName(this IDocumentSession session, string name)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Uses the same matching as GetReportsByModelId, applied to Name; every model that
            // matches is returned.
            return session.Find<Model>(d => String.Equals(d.Value.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public static IDocumentEnvelope<Model> FindModel(this IDocumentSession session, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // The comparison understands GUIDs, so braced, hyphenated or differently cased forms
            // of the same GUID match. Only the first match is returned.
            return session.Find<Model>(m => GuidEquals(m.Value.Id, id)).FirstOrDefault();
        }

        public static IDocumentEnvelope<ModelDraft> FindModelDraft(this IDocumentSession session, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // KeyFor.ModelDraft splits the composite key, and its Name part is matched against the
            // draft's user.
            var compositeKey = KeyFor.ModelDraft(key);
            return session.FindModelDraft(compositeKey.Id, compositeKey.Name);
        }

        /// <summary>
        /// The method writes the default theme Id.
        /// </summary>
        public static void UpdateDefaultTheme(this IDocumentSession session, DocumentId id)
        {
            IDocumentCollection<ResourceSetting> collection = session.GetCollection<ResourceSetting>();
            // Only the first scanned settings document is read or changed.
            IDocumentEnvelope<ResourceSetting> document = collection.Scan().FirstOrDefault();

            // If there is no settings document yet, one is added holding only the theme id.
            // Otherwise the existing document keeps its other values and only DefaultThemeId
            // changes.
            if (document == null)
            {
                collection.Add(new ResourceSetting { DefaultThemeId = id });
            }
            else
            {
                document.Value.DefaultThemeId = id;
                session.Update(document.Id, document.Value);
            }
        }

        public static DocumentId GetDefaultTheme(this IDocumentSession session)
        {
            IDocumentEnvelope<ResourceSetting> document = session.GetCollection<ResourceSetting>().Scan().FirstOrDefault();

            // Null when no settings document exists; otherwise the stored id, which may itself be
            // null.
            return document == null ? null : document.Value.DefaultThemeId;
        }

        public static IDocumentEnvelope<ModelDraft> FindModelDraft(this IDocumentSession session, string id, string userName)
        {
            // The id match is exact and case-sensitive, while the user-name match ignores case.
            return session.Find<ModelDraft>(m => m.Value.Id == id && string.Equals(m.Value.User, userName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
        }

        public static bool CanRead<T>(this IDocumentSession session, DocumentId documentId)
        {
            try
            {
                // Access is probed by loading the document. A null result or an
                // AccessDeniedException both count as unreadable, and any other exception
                // propagates.
                return session.Get<T>(documentId) != null;
            }
            catch (AccessDeniedException)
            {
                return false;
            }
        }

        public static void EnsurePermissions(this IDocumentSession session, string roleName, params Permission[] permissions)
        {
            var roles = session.GetCollection<Role>();
            var serverRole = roles.Find(r => string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (serverRole == null)
            {
                throw new InvalidOperationException(string.Format("No {0} role", roleName));
            }

            // Object names are compared without case. Existing permissions on any object named in
            // the arguments are dropped, the rest keep their order, and the given permissions are
            // appended. Example: a role with permissions on "reports" and "models", called with
            // one for "Reports", ends with the "models" entry followed by the new "Reports" entry.
            var objNames = new HashSet<string>(permissions.Select(p => p.Object), StringComparer.OrdinalIgnoreCase);
            serverRole.Value.Permissions = serverRole.Value.Permissions.Where(p => !objNames.Contains(p.Object)).Concat(permissions).ToArray();

            session.Update(serverRole.Id, serverRole.Value);
        }

        public static void CheckDataSetsAccess(this IDocumentSession session, Report report)
        {
            if (report.DataSetIds == null)
            {
                return;
            }

            // Stops at the first data set the session cannot read. An unreadable data set is
            // reported as not found rather than as access denied.
            foreach (DocumentId documentId in report.DataSetIds)
            {
                if (!session.CanRead<DataSet>(documentId))
                {
                    throw new DocumentNotFoundException("datasets", documentId);
                }
            }
        }

        public static void CheckStyleSheetAccess(this IDocumentSession session, Report report)
        {
            if (report.StyleSheetId == (DocumentId)null)
            {
                return;
            }

            // As with data sets, a style sheet that cannot be read is reported as not found.
            if (!session.CanRead<StyleSheet>(report.StyleSheetId))
            {
                throw new DocumentNotFoundException("stylesheet", report.StyleSheetId);
            }
        }

        private static bool GuidEquals(string a, string b)
        {
            // Two null or empty ids count as equal; one empty id and one set id do not.
            if (string.IsNullOrEmpty(a))
            {
                return string.IsNullOrEmpty(b);
            }

            if (string.IsNullOrEmpty(b))
            {
                return false;
            }

            // The first id must parse as a GUID, or Guid.Parse throws FormatException, while a
            // second id that does not parse just yields false. FindModel passes the stored id
            // first.
            var gA = Guid.Parse(a);
            Guid gB;
            if (!Guid.TryParse(b, out gB))
            {
                return false;
            }

            return gA.Equals(gB);
        }

        #endregion
    }

    /// <summary>
    /// Identifies a model by a non-empty id and an optional version. default(ModelKey) bypasses the
    /// constructor and leaves Id null.
    /// </summary>
    public struct ModelKey
    {
        public readonly string Id;
        public readonly int? Version;

        public ModelKey(string id, int? version)
        {
            if (string.IsNullOrEmpty(id))
            {
                // An empty string is rejected too, with ArgumentNullException rather than
                // ArgumentException.
                throw new ArgumentNullException("id");
            }

            Id = id;
            Version = version;
        }
    }

    /// <summary>
    /// Follows the same id rule as ModelKey; Name may be null.
    /// </summary>
    public struct ModelDraftKey
    {
        public readonly string Id;
        public readonly string Name;

        public ModelDraftKey(string id, string name)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// Has the same shape and id rule as ModelKey, for reports.
    /// </summary>
    public struct ReportKey
    {
        public readonly string Id;
        public readonly int? Version;

        public ReportKey(string id, int? version)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            Id = id;
            Version = version;
        }
    }

    /// <summary>
    /// PrimaryId must be non-empty, while Name may be null.
    /// </summary>
    public struct TempKey
    {
        public readonly string PrimaryId;
        public readonly string Name;

        public TempKey(string primaryId, string name)
        {
            if (string.IsNullOrEmpty(primaryId))
            {
                throw new ArgumentNullException("primaryId");
            }

            PrimaryId = primaryId;
            Name = name;
        }
    }
}
