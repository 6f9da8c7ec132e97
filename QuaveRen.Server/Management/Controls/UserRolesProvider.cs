using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Management.Security;
using QuaveRen.Server.Management.Resources;
using System.Web.Security;
namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    ///     provider for show user's roles
    /// </summary>
    internal class UserRolesProvider : IEditableCollectionProvider, IEditableCollectionDescriptor
    {
        private readonly string _user;
        private readonly bool _updateReadOnlyFields;
        
        private const string RoleColumn = "Role";
        private const string IsUserInRoleColumn = "Is User In Role";

        /// <summary>
        ///     constructor
        /// </summary>
        /// <param name="user">user to who view the roles</param>
        public UserRolesProvider(string user)
        {
            // Both null and empty names are rejected here, but the exception type is
            // ArgumentNullException in either case.
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            // Membership.GetUser() with no argument returns the current logged-on user, or null
            // when nobody is signed in.
            MembershipUser currentUser = Membership.GetUser();

            _user = user;
            // True only when the grid shows the roles of the signed-in user; this later locks the
            // Administrator checkbox so users cannot remove their own admin role.
            _updateReadOnlyFields = (currentUser != null) && (currentUser.UserName == _user);
        }

        /// <summary>
        ///     get the list of items
        /// </summary>
        public IList<object> Items
        {
            get
            {
                // A fresh list is read from the data source on every get, so edits to a returned
                // list are not kept.
                return RolesDataSource.SelectRolesFor(_user).Cast<object>().ToList();
            }
        }

        /// <summary>
        ///     set the list of items
        /// </summary>
        IList<object> IEditableCollectionProvider.Items
        {
            set
            {
                // Every item must be a RoleLinkContract; Cast throws InvalidCastException
                // otherwise, before any update is sent.
                RolesDataSource.UpdateRoleFor(_user, value.Cast<RoleLinkContract>());
            }
        }

        /// <summary>
        ///     collection name
        /// </summary>
        public string Name
        {
            get
            {
                return "Roles";
            }
        }

        /// <summary>
        ///     whether the collection is reordable
        /// </summary>
        public bool Reordable
        {
            get 
            {
                return false;
            }
        }

        /// <summary>
        ///     whether the collection is readonly
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        ///     whether the collection supports selection
        /// </summary>
        public bool SupportSelection
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        ///     describer object for the provider
        /// </summary>
        public ICollectionDescriptor Descriptor
        {
            get { return this; }
        }

        /// <summary>
        ///     updater object for the provider
        /// </summary>
        public ICollectionUpdater Updater
        {
            // Callers must not ask for an updater; edits go back only through the explicit Items
            // setter.
            get { throw new NotSupportedException("Collection editing is not supported."); }
        }

        /// <summary>
        ///     describe the collection
        /// </summary>
        /// <param name="provider">The provider</param>
        /// <returns>list of column decriptions for the collection</returns>
        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
        {
            List<ColumnDescription> columns = new List<ColumnDescription>();

            {
                columns.Add(new ColumnDescription
                {
                    IsEditable = false,
                    ShowFilter = true,
                    Name = RoleColumn,
                    Label = SR.UserRoles_RoleLabel,
                    Type = typeof(string)
                });
                // Only the membership column is editable; role names are fixed.
                columns.Add(new ColumnDescription
                {
                    IsEditable = true,
                    Name = IsUserInRoleColumn,
                    Label = SR.UserRoles_IsUserInRoleLabel,
                    Type = typeof(bool)
                });
            }

            return columns;
        }

        /// <summary>
        ///     describes the collection item
        /// </summary>
        /// <param name="item">the item</param>
        /// <returns>description of the provided item</returns>
        public CollectionItemDescription DescribeItem(object item)
        {
            RoleLinkContract role = (RoleLinkContract)item;

            return new CollectionItemDescription(new List<FieldDescription> { 
                    new FieldDescription {
                        Name = RoleColumn,
                        Value = role.Name 
                    },
                    new FieldDescription {
                        Name = IsUserInRoleColumn,
                        Value = role.IsAttached,
                        IsReadOnly = string.Equals(role.Name, "Everyone", StringComparison.OrdinalIgnoreCase) || (_updateReadOnlyFields && string.Equals(role.Name, "Administrator", StringComparison.OrdinalIgnoreCase))
                    }
                }
            );
        }

        /// <summary>
        ///     extracts role link object
        /// </summary>
        /// <param name="description">column descriptions</param>
        /// <returns>updated role link object</returns>
        public object ExtractItem(CollectionItemDescription description)
        {
            RoleLinkContract user = new RoleLinkContract();
            // Matching is by column name; fields with other names are ignored, and a missing field
            // leaves its default (null name, false).
            foreach (var v in description)
                switch (v.Name)
                {
                    case RoleColumn:
                        user.Name = (string)v.Value;
                        break;
                    case IsUserInRoleColumn:
                        user.IsAttached = (bool)v.Value;
                        break;
                }
            return user;
        }
    }
}
