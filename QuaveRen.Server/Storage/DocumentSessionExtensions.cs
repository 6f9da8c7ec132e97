/*
 * Extension methods on IDocumentSession look up reports, models and model drafts, keep the default
 * theme in a single ResourceSetting document, update role permissions and check read access. The
 * lookups go through Find, which scans a whole collection and filters in memory, so their cost
 * grows with the collection. CanRead turns an AccessDeniedException into false, and the Check
 * methods build on it to throw DocumentNotFoundException for a linked data set or style sheet the
 * session cannot read. GetCurrentUserRoleId reads roles as the local admin, so the user's own role
 * is found whatever that user's rights are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage
{
    public static class DocumentSessionExtensions
    {
        /// <summary>
        /// A null predicate returns the full scan. Otherwise Where filters lazily, so nothing is
        /// read until the caller enumerates, which the public methods here do with ToArray or
        /// FirstOrDefault.
        /// </summary>
        internal static IEnumerable<IDocumentEnvelope<T>> Find<T>(this IDocumentSession session, Func<IDocumentEnvelope<T>, bool> predicate = null)
        {
            var scan = session.GetCollection<T>().Scan();
            if (predicate == null) return scan;

            return scan.Where(predicate);
        }

        /// <summary>
        /// The id of the personal role ("user$" + name) of the session's user; throws when it has none.
        /// </summary>
        public static int GetCurrentUserRoleId(this IDocumentSession session)
        {
            var userRole = Role.UserRolePrefix + session.GetCurrentUser().Name;
            // First throws InvalidOperationException when no role matches. The name comparison
            // ignores case, so the prefix plus "Sales" matches a stored role whose name differs
            // only in case.
            return session.Impersonate(Users.LocalAdmin).GetCollection<Role>().AsEnumerable()
                .First(r => string.Equals(r.Name, userRole, StringComparison.OrdinalIgnoreCase)).Id;
        }

        public static IDocumentEnvelope<Documents.Report>[] GetReportsByModelId(this IDocumentSession session, string modelId)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // Model ids are compared here as case-insensitive text, not as parsed guids the way
            // FindModel compares them, so a braced or otherwise reformatted guid finds no reports.
            return session.Find<Documents.Report>(d => string.Equals(d.Value.ModelId, modelId, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public static IDocumentEnvelope<Documents.Model>[] GetModelsByName(this IDocumentSession session, string name)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return session.Find<Documents.Model>(d => string.Equals(d.Value.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public static IDocumentEnvelope<Documents.Model> FindModel(this IDocumentSession session, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Ids are compared as guids, so "3f2504e0-4f89-11d3-9a0c-0305e82c3301" matches a
            // stored "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}". A stored id that is not a guid
            // makes Guid.Parse in GuidEquals throw FormatException.
            return session.Find<Documents.Model>(m => GuidEquals(m.Value.Id, id)).FirstOrDefault();
        }

        public static IDocumentEnvelope<Documents.ModelDraft> FindModelDraft(this IDocumentSession session, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // The key has the form guid?user. KeyFor.ModelDraft throws FormatException when the
            // part before '?' is not a guid, and a key without '?' yields a null user name.
            var draftKey = Storage.KeyFor.ModelDraft(key);
            return FindModelDraft(session, draftKey.Id, draftKey.Name);
        }
                
        public static void UpdateDefaultTheme(this IDocumentSession session, DocumentId id)
        {
            var resourceCollection = session.GetCollection<Documents.ResourceSetting>();
            // The first ResourceSetting is treated as the single settings record. One is added on
            // first use, so later calls update it instead of adding another.
            var resourceSetting = resourceCollection.Scan().FirstOrDefault();
            if (resourceSetting == null)
            {
                resourceCollection.Add(new Documents.ResourceSetting { DefaultThemeId = id });
            }
            else
            {
                resourceSetting.Value.DefaultThemeId = id;
                session.Update(resourceSetting.Id, resourceSetting.Value);
            }
        }

        public static DocumentId GetDefaultTheme(this IDocumentSession session)
        {
            var resourceCollection = session.GetCollection<Documents.ResourceSetting>();
            var resourceSetting = resourceCollection.Scan().FirstOrDefault();
            if (resourceSetting == null)
            {
                // Returns null when no settings record exists yet.
                return null;
            }

            return resourceSetting.Value.DefaultThemeId;
        }

        public static IDocumentEnvelope<Documents.ModelDraft> FindModelDraft(this IDocumentSession session, string id, string userName)
        {
            // The id must match exactly, case included, while the user name comparison ignores
            // case.
            return session.Find<Documents.ModelDraft>(m => m.Value.Id == id && string.Equals(m.Value.User, userName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
        }

        public static bool CanRead<T>(this IDocumentSession session, DocumentId documentId)
        {
            try
            {
                // Other exceptions from Get propagate; only a denial or a null result counts as
                // unreadable.
                return session.Get<T>(documentId) != null;
            }
            catch (AccessDeniedException)
            {
                return false;
            }
        }

        public static void EnsurePermissions(this IDocumentSession session, string roleName, params Permission[] permissions)
        {
            var role = session.GetCollection<Role>().Find(r => string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (role == null)
                throw new InvalidOperationException($"No {roleName} role");

            // Any existing permission whose Object equals one of the new Objects, ignoring case,
            // is dropped and the new ones are appended. For example, existing objects reports and
            // models, with a new Reports, leave models plus the new Reports entry.
            var objNames = new HashSet<string>(permissions.Select(p => p.Object), StringComparer.OrdinalIgnoreCase);
            role.Value.Permissions = role.Value.Permissions.Where(p => !objNames.Contains(p.Object)).Concat(permissions).ToArray();
            session.Update(role.Id, role.Value);
        }

        public static void CheckDataSetsAccess(this IDocumentSession session, Documents.Report report)
        {
            if (report.DataSetIds == null) return;
            // A null list means the report names no data sets. Otherwise the loop stops and throws
            // at the first data set the session cannot read.
            foreach (var dataSetId in report.DataSetIds)
            {
                if (!session.CanRead<Documents.DataSet>(dataSetId))
                {
                    throw new DocumentNotFoundException("datasets", dataSetId);
                }
            }
        }

        public static void CheckStyleSheetAccess(this IDocumentSession session, Documents.Report report)
        {
            if (null == report.StyleSheetId) return;
            if (!session.CanRead<Documents.StyleSheet>(report.StyleSheetId))
            {
                throw new DocumentNotFoundException("stylesheet", report.StyleSheetId);
            }
        }

        private static bool GuidEquals(string a, string b)
        {
            if (string.IsNullOrEmpty(a))
                return string.IsNullOrEmpty(b);

            if (string.IsNullOrEmpty(b))
                return false;

            // a goes through Guid.Parse and must therefore be a valid guid, while b is only tried,
            // so a malformed b yields false instead of throwing.
            var aGuid = Guid.Parse(a);
            Guid bGuid;
            if (!Guid.TryParse(b, out bGuid))
                return false;

            return aGuid.Equals(bGuid);
        }
    }

}
