/*
 * Reads and writes per-role access control lists for stored documents. Select turns a document's
 * ACL into one Permissions value per role, and SelectAll merges those results across several
 * documents. Update reads the current ACL, overlays new descriptors on it and replaces the whole
 * list. Each public method opens its own session through the service factory, and reads filter
 * entries to roles of standard type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Documents = QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using TeslaDb.Linq;
using System.Web.Security;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Provides permissions functionality.
    /// </summary>
    public static class PermissionsDataSource
    {
        /// <summary>
        /// Selects the specified documents' Permissions.
        /// </summary>
        /// <param name="ids">The id of the documents.</param>
        public static IEnumerable<KeyValuePair<string, Permissions>> SelectAll<T>
            (string[] ids) where T : Document
        {
            var result = new Dictionary<string, Permissions>();
            foreach (var id in ids)
            {
                foreach (var pair in Select<T>(id))
                {
                    // A role seen before keeps its value only if every document agrees; if doc A
                    // gives Editors Read and doc B gives Editors Write, Editors becomes Custom.
                    if (result.ContainsKey(pair.Key))
                    {
                        if (result[pair.Key] != pair.Value)
                        {
                            result[pair.Key] = Permissions.Custom;
                        }
                    }
                    else
                    {
                        result.Add(pair.Key,pair.Value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Selects the specified document's Permissions.
        /// </summary>
        /// <param name="id">The id of the document.</param>
        public static IEnumerable<KeyValuePair<string, Permissions>> Select<T>
            (string id) where T : Document
        {
            // Administrator entries are dropped, and each non-Administrator role from the role
            // provider is appended with Operations.None, so roles without any stored entry still
            // appear. The grouping ORs all operations per role, so separate Read and Write entries
            // for one role combine. The grouping is case-sensitive.
            return GetPermissions<T>(id)
                     .Where(x => !string.Equals(x.Role, "Administrator", StringComparison.OrdinalIgnoreCase))
                     .Concat(GetRoles().Select(x => new AccessControlEntry(x, Operations.None)))
                     .GroupBy(x => x.Role)
                     .Select(x => new KeyValuePair<string, Permissions>(x.Key, x.Aggregate(Operations.None, (res, perm) => res | perm.Operations).ToPermissions()));
        }

        /// <summary>
        /// Select's all resource items related to the specified Role.
        /// </summary>
        /// <typeparam name="T">The resource type.</typeparam>
        /// <param name="roleName">Name of the role.</param>
        /// <returns>The resource items that are related to the specified role. </returns>
        public static IEnumerable<T> SelectRelatedItems<T>(string roleName)
        {
            using (var session = OpenDocumentSession())
            {
                var roles = GetRolesHashSet(session);

                // ToArray runs the scan while the session is still open. An item counts only if it
                // has a standard-role entry matching roleName (ignoring case) with operations
                // other than None.
                return
                    session.GetCollection<T>()
                    .Scan()
                    .Where(d => TeslaDb.Common.AclHelpers.RetrieveAcl(session, Conventions.GetCollectionName<T>(), d.Id).Any(a => roles.Contains(a.Role) && string.Equals(a.Role, roleName, StringComparison.OrdinalIgnoreCase) && a.Operations != TeslaDb.Common.Operations.None))
                    .Select(d => d.Value)
                    .ToArray();
            }
        }

        /// <summary>
        /// Commits Permissions' changes to the specified document.
        /// </summary>
        /// <param name="id">The id of the document.</param>
        /// <param name="descriptors">The descriptors with permissions to commit.</param>
        public static void Update<T>(string id, IEnumerable<KeyValuePair<string, Permissions>> descriptors) where T : Document
        {
            // The new descriptors come after the old entries, so Last keeps a role's new value
            // when both name it, matching role names without regard to case. Old roles that the
            // descriptors leave out keep their entries.
            ChangePermissions<T>(
                id,
                old => old
                        .Concat(descriptors.Select(x => new AccessControlEntry(x.Key, x.Value.ToOperations())))
                        .GroupBy(x => x.Role, x => x, (role, permissions) => permissions.Last(), StringComparer.OrdinalIgnoreCase)
                        .ToArray());
        }


        private static IDocumentSession OpenDocumentSession()
        {
            return ServiceFactory.Get<IDocumentSession>();
        }

        private static HashSet<string> GetRolesHashSet(IDocumentSession session)
        {
            // Only standard-type roles go into the set. It compares names without regard to case,
            // so ACL role names match however they are cased.
            return new HashSet<string>(
                session.GetCollection<TeslaDb.Common.Role>()
                 .AsEnumerable()
                 .Where(r => r.Type == RoleType.Standard)
                 .Select(r => r.Name),
                StringComparer.InvariantCultureIgnoreCase);
        }

        private static IEnumerable<AccessControlEntry> GetPermissions<T>(string id)
        {
            using (var session = OpenDocumentSession())
            {
                var roles = GetRolesHashSet(session);
                var document = GetDocument<T>(session, id);
                // The ACL is copied to an array before the session is disposed. The role filter is
                // deferred, but it runs over that array and the captured set, not the session.
                return session.RetrieveAcl(Conventions.GetCollectionName<T>(), document.Id)
                    .ToArray()
                    .Where(e => roles.Contains(e.Role));
            }
        }


        private static void ChangePermissions<T>(string id, Func<AccessControlEntry[], AccessControlEntry[]> action)
        {
            using (var openSession = OpenDocumentSession())
            {
                var document = GetDocument<T>(openSession, id);

                // An unknown id ends the change before any ACL is read or written.
                if (document == null)
                {
                    throw new ArgumentException("The specified document id was not found");
                }

                var collectionName = Conventions.GetCollectionName<T>();
                var old = openSession.RetrieveAcl(collectionName, document.Id).ToArray();
                var result = action(old);
                // The full list returned by the action replaces the stored ACL, so any entry it
                // omits is removed.
                openSession.ReplaceAcl(collectionName, document.Id, result);
            }
        }

        private static IEnumerable<string> GetRoles()
        {
            // Roles come from the ASP.NET role provider, with Administrator excluded whatever its
            // case.
            return System.Web.Security.Roles.GetAllRoles().Where(role => !string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase));
        }

        private static IDocumentEnvelope<T> GetDocument<T>(this IDocumentSession session, string id)
        {
            // Models are found by matching Id in their collection, and the result is cast to the
            // requested envelope type. All other types are loaded directly by id.
            if (typeof(T) == typeof(Documents.Model))
            {
                return session.GetCollection<Documents.Model>()
                              .Find(x => x.Id == id)
                              .FirstOrDefault() as IDocumentEnvelope<T>;
            }

            return session.Get<T>(id);
        }
    }
}
