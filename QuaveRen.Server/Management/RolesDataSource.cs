/*
 * Maps roles from the membership role provider and their role documents into contracts for
 * management screens, and writes contract changes back. Reading pairs each provider role name with
 * its document and derives capability flags from that document's permissions. Updating compares
 * those flags with the contract and rewrites only the changed permissions, saving once. Other
 * methods read and set a user's role memberships and gather the users, models and reports tied to
 * a role. Sessions are opened per call and disposed before returning, so query results are
 * materialized inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using PermissionOps = TeslaDb.Common.Operations;

namespace QuaveRen.Server.Management
{
    public static class RolesDataSource
    {
        /// <summary>
        /// Built-in role names that SelectRoles marks not deletable and InsertRole refuses to
        /// create; matching is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> UndeletableRoles = new HashSet<string>
	    {
	        "Administrator",
	        "Everyone",
	        "Anonymous"
	    };

        private static bool CanCreate(Role role, string obj)
        {
            // A permission on "$root" allows creating in any collection whatever its operations;
            // since && binds tighter than ||, the Create flag is checked only for permissions on
            // obj itself, so a permission on obj with only read access gives false.
            return role.Permissions.Any(p => p.Object.Equals("$root", StringComparison.Ordinal)
                || p.Object.Equals(obj, StringComparison.Ordinal) && p.Ops.HasFlag(PermissionOps.Create));
        }

        private static bool CanUploadReports(Role role)
        {
            return CanCreate(role, ArsCollections.Reports);
        }

        private static bool CanCreateSchedules(Role role)
        {
            return CanCreate(role, ArsCollections.ReportSchedules);
        }

        private static bool CanAssignSystemTags(Role role)
        {
            // Any operation flag on "assign_system_tags" counts, not just Create, so a permission
            // holding one bit of All yields true; "$root" yields true as in CanCreate.
            return role.Permissions.Any(p => p.Object.Equals("$root", StringComparison.Ordinal)
                || (p.Object.Equals("assign_system_tags", StringComparison.Ordinal)
                    && (p.Ops & PermissionOps.All) != 0));
        }

        public static ICollection<RoleContract> SelectRoles(int maximumRows, int startRowIndex, string orderBy)
        {
            using (var session = OpenDocumentSession())
            {
                // Provider roles without a matching role document are dropped, so they never
                // appear in the list or its pages.
                var roles =
                    from name in System.Web.Security.Roles.GetAllRoles()
                    let envelope = session.GetRoleByName(name)
                    where envelope != null
                    select new { name, envelope };

                // Built lazily; documents are read and flags evaluated only when ToArray runs
                // below, while the session is still open.
                IEnumerable<RoleContract> roleContracts = from role in roles
                                  select new RoleContract
                                  {
                                      Name = role.name,
                                      IsDeletable = !UndeletableRoles.Contains(role.name),
                                      IsEditable = !string.Equals("Administrator",
                                          role.name, StringComparison.Ordinal),
                                      AllowReportUpload = CanUploadReports(role.envelope.Value),
                                      AllowReportSchedule = CanCreateSchedules(role.envelope.Value),
                                      AllowAssignSystemTags = CanAssignSystemTags(role.envelope.Value),
                                      HasRelatedItems = HasRelatedResources(role.name),
                                  };

                // Sorting runs before paging, so a page holds the rows at its place in the sorted
                // list. For example, startRowIndex 10 and maximumRows 5 take the eleventh to
                // fifteenth roles in orderBy order.
                if (!string.IsNullOrEmpty(orderBy))
                {
                    roleContracts = roleContracts.SortBy(orderBy);
                }

                // Zero or a negative start index skips nothing.
                if (startRowIndex > 0)
                {
                    roleContracts = roleContracts.Skip(startRowIndex);
                }

                // A negative maximum keeps all remaining rows, while zero gives an empty page.
                if (maximumRows >= 0)
                {
                    roleContracts = roleContracts.Take(maximumRows);
                }

                return roleContracts.ToArray();
            }
        }

        public static void InsertRole(RoleContract role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            // Refuses names that already exist or exactly match a built-in role; a differently
            // cased "administrator" passes this check.
            if (!System.Web.Security.Roles.RoleExists(role.Name)
                && UndeletableRoles.All(x => x != role.Name))
            {
                System.Web.Security.Roles.CreateRole(role.Name);
                // UpdateRole reads the role document without a null check, so a document must be
                // found under the new name.
                UpdateRole(role);
            }
            else
            {
                throw new InvalidOperationException(string.Format(SR.RoleDataSource_AlreadyExists, role.Name));
            }
        }

        public static void DeleteRole(RoleContract role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            // Passing false deletes the role even while users are still in it.
            System.Web.Security.Roles.DeleteRole(role.Name, false);
        }

        public static void UpdateRole(RoleContract role)
        {
            if (role == null)
            {
                throw new ArgumentNullException("role");
            }

            using (var session = OpenDocumentSession())
            {
                var envelope = session.GetRoleByName(role.Name);

                var updated = false;
                // Each permission is rewritten only when the contract differs from what the
                // document currently grants.
                if (role.AllowReportUpload != CanUploadReports(envelope.Value))
                {
                    envelope.Value.GrantCreate(ArsCollections.Reports, role.AllowReportUpload);
                    // Temporary documents follow the upload flag, though only the reports
                    // permission is read back when comparing.
                    envelope.Value.GrantCreate(ArsCollections.TemporaryDocuments, role.AllowReportUpload);
                    updated = true;
                }

                if (role.AllowReportSchedule != CanCreateSchedules(envelope.Value))
                {
                    envelope.Value.GrantCreate(ArsCollections.ReportSchedules, role.AllowReportSchedule);
                    updated = true;
                }

                if (role.AllowAssignSystemTags != CanAssignSystemTags(envelope.Value))
                {
                    envelope.Value.GrantAll("assign_system_tags", role.AllowAssignSystemTags);
                    updated = true;
                }

                if (updated)
                {
                    // Saves once, and only when some permission changed; an unchanged contract
                    // causes no write.
                    session.GetCollection<Role>().Update(envelope.Id, envelope.Value, "", false);
                }
            }
        }

        public static IEnumerable<RoleLinkContract> SelectRolesFor(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("The user should be specified.", "userId");
            }

            var roles = System.Web.Security.Roles.GetAllRoles();

            // Lazy: membership is looked up when the caller enumerates, and again on each
            // enumeration. Anonymous is hidden, and Everyone always shows as attached.
            var linkedRoles = from x in roles
                              where !string.Equals(x, "Anonymous", StringComparison.OrdinalIgnoreCase)
                              select new RoleLinkContract
                              {
                                  Name = x,
                                  IsAttached = System.Web.Security.Roles.IsUserInRole(userId, x)
                                      || string.Equals(x, "Everyone", StringComparison.OrdinalIgnoreCase)
                              };

            return linkedRoles;
        }

        public static void UpdateRoleFor(string userId, IEnumerable<RoleLinkContract> roleLinks)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("The user should be specified.", "userId");
            }
            if (roleLinks == null)
            {
                throw new ArgumentNullException("roleLinks");
            }

            // Links apply one by one, so an exception leaves earlier ones applied. Attaching
            // creates a missing role first; detaching a user not in the role does nothing.
            foreach (var roleLink in roleLinks)
            {
                var roleName = roleLink.Name;

                if (roleLink.IsAttached)
                {
                    if (!System.Web.Security.Roles.RoleExists(roleName))
                    {
                        System.Web.Security.Roles.CreateRole(roleName);
                    }

                    if (!System.Web.Security.Roles.IsUserInRole(userId, roleName))
                    {
                        System.Web.Security.Roles.AddUserToRole(userId, roleName);
                    }
                }
                else 
                {
                    if (System.Web.Security.Roles.IsUserInRole(userId, roleName))
                    {
                        System.Web.Security.Roles.RemoveUserFromRole(userId, roleName);
                    }
                }
            }
        }

        internal static IEnumerable<RelatedItemContract> SelectItemsForRole(string role)
        {
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentNullException("role");
            }

            // Keeps only users attached to the role in UsersDataSource's view and tags them with
            // the type passed in, here "User".
            Func<string, IEnumerable<RelatedItemContract>> selectUsers =
                type => UsersDataSource
                    .SelectUsersFor(role)
                    .Where(x => x.IsAttached)
                    .Select(x => new RelatedItemContract { Name = x.Name, Type = type });

            // Lazy concatenation of users, then models, then reports; nothing is queried until the
            // result is enumerated.
            var result = selectUsers
                .Invoke("User")
                .Concat(PermissionsDataSource
                    .SelectRelatedItems<Model>(role)
                    .Select(x => new RelatedItemContract {Name = x.Name, Type = "Model"}))
                .Concat(PermissionsDataSource
                    .SelectRelatedItems<Report>(role)
                    .Select(x => new RelatedItemContract { Name = x.Name, Type = "Report" }));

            return result;
        }

        private static bool HasRelatedResources(string roleName)
        {
            // Everyone and Anonymous never count as having related items, skipping the lookups for
            // them.
            if (roleName == "Everyone" || roleName == "Anonymous")
            {
                return false;
            }

            // Models are not checked here, unlike SelectItemsForRole, so a role tied only to
            // models gives false.
            return System.Web.Security.Roles.GetUsersInRole(roleName).Length > 0
                || PermissionsDataSource.SelectRelatedItems<Report>(roleName).Any();
        }

        private static IDocumentSession OpenDocumentSession()
        {
            return ServiceFactory.Get<IDocumentSession>();
        }
    }
}
