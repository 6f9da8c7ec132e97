/*
 * A collection editor source that lists users against one role, with a checkbox column for
 * membership. Items reads the current users for the role, and DescribeItem turns each
 * UserLinkContract into a name and an IsAttached flag. ExtractItem rebuilds contracts from the
 * edited fields, so that the IEditableCollectionProvider.Items setter can write them back through
 * UsersDataSource.UpdateRoleFor. Which checkboxes are locked is decided per instance from the role
 * name.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
namespace QuaveRen.Server.Management.Controls
{
    internal class RoleUsersProvider : IEditableCollectionProvider, ICollectionProvider, IEditableCollectionDescriptor, ICollectionDescriptor
    {
        private const string ColumnName = "User";
        private const string ColumnIsUserInRole = "Is User In Role";
        private readonly string _role;
        /// <summary>
        /// Chosen in the constructor from the role name. DescribeItem applies it to the membership
        /// field of each row.
        /// </summary>
        private readonly Func<UserLinkContract, bool> _isReadOnly;
        public IList<object> Items
        {
            get
            {
                return UsersDataSource.SelectUsersFor(this._role).Cast<object>().ToList<object>();
            }
        }
        IList<object> IEditableCollectionProvider.Items
        {
            set
            {
                // Reached only through the IEditableCollectionProvider interface. Every element
                // must be a UserLinkContract, or the cast fails while the sequence is enumerated.
                UsersDataSource.UpdateRoleFor(this._role, value.Cast<UserLinkContract>());
            }
        }
        public string Name
        {
            get
            {
                return "Users";
            }
        }
        public bool Reordable
        {
            get
            {
                return false;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }
        public bool SupportSelection
        {
            get
            {
                return false;
            }
        }
        public ICollectionDescriptor Descriptor
        {
            get
            {
                return this;
            }
        }
        public ICollectionUpdater Updater
        {
            get
            {
                throw new NotSupportedException("Collection editing is not supported.");
            }
        }
        public RoleUsersProvider(string role)
        {
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentNullException("role");
            }
            this._role = role;
            string a;
            // Role names compare case-sensitively. Everyone locks every row. Administrator locks
            // only the row of the signed-in user, rechecked on each DescribeItem call. Any other
            // name, such as administrator, locks none.
            if ((a = role) != null)
            {
                if (!(a == "Administrator"))
                {
                    if (a == "Everyone")
                    {
                        this._isReadOnly = ((UserLinkContract user) => true);
                        return;
                    }
                }
                else
                {
                    this._isReadOnly = delegate(UserLinkContract user)
                    {
                        MembershipUser user2 = Membership.GetUser();
                        // Membership.GetUser() with no arguments returns the signed-in user. With
                        // no such user, no row is locked.
                        return user2 != null && user2.UserName == user.Name;
                    };
                    return;
                }
            }
            this._isReadOnly = ((UserLinkContract user) => false);
        }
        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
        {
            return new List<ColumnDescription>
			{
				new ColumnDescription
				{
					// Only the membership column is editable; the user name is filterable text.
					IsEditable = false,
					ShowFilter = true,
					Name = "User",
					Label = SR.RoleUsers_NameLabel,
					Type = typeof(string)
				},
				new ColumnDescription
				{
					IsEditable = true,
					Name = "Is User In Role",
					Label = SR.RoleUsers_IsUserInRoleLabel,
					Type = typeof(bool)
				}
			};
        }
        public CollectionItemDescription DescribeItem(object item)
        {
            UserLinkContract userLinkContract = (UserLinkContract)item;
            return new CollectionItemDescription(new List<FieldDescription>
			{
				new FieldDescription
				{
					Name = "User",
					Value = userLinkContract.Name
				},
				new FieldDescription
				{
					Name = "Is User In Role",
					Value = userLinkContract.IsAttached,
					IsReadOnly = this._isReadOnly(userLinkContract)
				}
			});
        }
        public object ExtractItem(CollectionItemDescription description)
        {
            UserLinkContract userLinkContract = new UserLinkContract();
            // Fields are matched by the same names DescribeItem writes. Unknown names are ignored,
            // and missing ones leave the contract's defaults. A null or non-bool membership value
            // throws on the cast.
            foreach (FieldDescription current in description)
            {
                string name;
                if ((name = current.Name) != null)
                {
                    if (!(name == "User"))
                    {
                        if (name == "Is User In Role")
                        {
                            userLinkContract.IsAttached = (bool)current.Value;
                        }
                    }
                    else
                    {
                        userLinkContract.Name = (string)current.Value;
                    }
                }
            }
            return userLinkContract;
        }
    }
}
