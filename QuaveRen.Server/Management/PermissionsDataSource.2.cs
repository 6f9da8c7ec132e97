/*
 * Reads and writes per-role permissions stored in documents' access control lists. Reads start in
 * GetPermissions, which keeps only ACL entries whose role is a user-type role. Select then drops
 * Administrator, adds an empty entry for every other provider role, and ORs each role's operations
 * into one value. SelectAll merges several documents' results per role. Update merges new entries
 * into the stored ACL through ChangePermissions, which writes the whole list back in one session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Provides access to the database permissions of documents.
    /// </summary>
    public static class PermissionsDataSource
    {
        /// <summary>
        /// Reads the permissions for all Documents whose IDs are <paramref name="ids"/>.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Permissions>> SelectAll<T>(string[] ids) where T : Document
        {
            var result = new Dictionary<string, Permissions>();
            foreach (var id in ids)
	        {
                var p = Select<T>(id);
                foreach (var item in p)
                {
                    // A role seen on an earlier document keeps its value only if every later
                    // document agrees; any difference sets it to the fixed value 255. For example,
                    // Read on one document and Write on another gives 255.
                    if (result.ContainsKey(item.Key))
                    {
                        if (result[item.Key] != item.Value)
                        {
                            result[item.Key] = (Permissions)255;
                        }
                    }
                    else
                    {
                        result.Add(item.Key, item.Value);
                    }
                }
	        }
            return result;
        }

        /// <summary>
        /// Reads the permissions for a Document whose ID is <paramref name="id"/>.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Permissions>> Select<T>(string id)
            where T : Document
        {
            // The concatenated empty entries make every non-Administrator role appear even when
            // the ACL lacks it. Each role's operations are then OR-ed, so Read and Write entries
            // for one role become Read|Write. Grouping compares role names exactly, with the
            // default comparer.
            return GetPermissions<T>(id)
                .Where(x => !String.Equals(x.Role, "Administrator", StringComparison.OrdinalIgnoreCase))
                .Concat(GetRoles()
                    .Select(x => new AccessControlEntry(x, Operations.None)))
                .GroupBy(x => x.Role, (role, permissions) => new KeyValuePair<string, Permissions>(
                    role, permissions.Aggregate(Operations.None, (res, perm) => res | perm.Operations).ToPermissions()));
        }

        /// <summary>
        /// Selects the items from <typeparamref name="T"/> collection with ACL containing <paramref name="roleName"/>.
        /// </summary>
        public static IEnumerable<T> SelectRelatedItems<T>(string roleName)
        {
            using (var session = OpenDocumentSession())
            {
                var rolesHashSet = GetRolesHashSet(session);
                // ToArray runs the scan before the session is disposed. Each document costs one
                // ACL read.
                return session.GetCollection<T>().Scan()
                    .Where(d =>
                    {
                        var acl = AclHelpers.RetrieveAcl(session, Conventions.GetCollectionName<T>(), ((IDocumentInfo)d).Id);
                        // An entry counts only if its role is a user-type role, matches roleName
                        // ignoring case, and grants some operation.
                        return acl.Any(a =>
                            rolesHashSet.Contains(a.Role)
                            && String.Equals(a.Role, roleName, StringComparison.OrdinalIgnoreCase)
                            && a.Operations != Operations.None);
                    })
                    .Select(d => d.Value)
                    .ToArray();
            }
        }

        /// <summary>
        /// Updates permissions for the object with the specified identifier <paramref name="id"/>.
        /// </summary>
        public static void Update<T>(string id, IEnumerable<KeyValuePair<string, Permissions>> descriptors)
            where T : Document
        {
            // Stored entries come first and supplied ones after, so Last makes a supplied role
            // override the stored one, ignoring case. Stored old Editors=Read plus supplied
            // editors=Write leaves one entry, editors=Write. Roles not supplied keep their stored
            // entries.
            ChangePermissions<T>(id, old =>
                old.Concat(descriptors.Select(x => new AccessControlEntry(x.Key, x.Value.ToOperations())))
                    .GroupBy(x => x.Role, (role, permissions) => permissions.Last(), StringComparer.OrdinalIgnoreCase)
                    .ToArray());
        }

        private static IDocumentSession OpenDocumentSession()
        {
            return ServiceFactory.Get<IDocumentSession>();
        }

        private static HashSet<string> GetRolesHashSet(IDocumentSession session)
        {
            // Only roles of type User are kept, and lookups ignore case.
            return new HashSet<string>(
                session.GetCollection<Role>().AsEnumerable().Where(r => r.Type == RoleType.User).Select(r => r.Name),
                StringComparer.InvariantCultureIgnoreCase);
        }

        private static IEnumerable<AccessControlEntry> GetPermissions<T>(string id)
        {
            using (var session = OpenDocumentSession())
            {
                var rolesHashSet = GetRolesHashSet(session);
                var document = GetDocument<T>(session, id);
                // The ACL is copied to an array so the filter below can still run after the
                // session closes.
                var acl = AclHelpers.RetrieveAcl(session, Conventions.GetCollectionName<T>(), ((IDocumentInfo)document).Id).ToArray();
                return acl.Where(e=>rolesHashSet.Contains(e.Role));
            }
        }

        private static void ChangePermissions<T>(string id, Func<AccessControlEntry[], AccessControlEntry[]> action)
        {
            using (var session = OpenDocumentSession())
            {
                var object2Change = GetDocument<T>(session, id);
                // A missing document stops the call before any ACL is read or written.
                if (object2Change == null)
                    throw new ArgumentException("The specified document id was not found");
                var collectionName = Conventions.GetCollectionName<T>();
                var oldAcl = AclHelpers.RetrieveAcl(session, collectionName, ((IDocumentInfo)object2Change).Id).ToArray();
                var newAcl = action(oldAcl);
                // The returned array replaces the whole ACL, so any entry the action leaves out is
                // removed.
                AclHelpers.ReplaceAcl(session, collectionName, ((IDocumentInfo)object2Change).Id, newAcl);
            }
        }

        private static IEnumerable<string> GetRoles()
        {
            // Administrator is excluded ignoring case, as in Select, so it never shows up in read
            // results.
            return Roles.GetAllRoles().Where(role => !String.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase));
        }

        private static IDocumentEnvelope<T> GetDocument<T>(this IDocumentSession session, string id)
        {
            // Model documents are found by scanning for a matching Id, and the as-cast yields null
            // if nothing matches. Other types are fetched directly by DocumentId.
            return typeof(T) == typeof(Model)
                ? (object)session.GetCollection<Model>().Find(x => x.Id == id).FirstOrDefault() as IDocumentEnvelope<T>
                : session.Get<T>((DocumentId)id);
        }
    }
}
