/*
 * Turns the membership provider's users into UserContract and UserLinkContract rows for the lists
 * and writes their edits back. SelectUsers builds the rows, then sorts, skips and limits them
 * before making an array. DeleteUser and UpdateUser take a row back and apply it through
 * Membership. SelectUsersFor marks each user as in or out of a role, and UpdateRoleFor changes
 * only the memberships that differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;

namespace QuaveRen.Server.Management
{
    /// <summary>
    /// The users of the membership provider, for the user list, the user view and the role's
    /// user dialog; the counterpart of RolesDataSource.
    /// </summary>
    public static class UsersDataSource
    {
        /// <summary>
        /// Sorting comes before paging, so a page is a slice of the sorted list: startRowIndex 20
        /// with maximumRows 10 gives sorted rows 21 to 30, and maximumRows 0 gives an empty array.
        /// </summary>
        public static ICollection<UserContract> SelectUsers(int maximumRows, int startRowIndex, string orderBy)
        {
            // Read once, before the rows are built, so every row compares against the same user;
            // when nobody is signed in this is null and every row is deletable.
            var current = Membership.GetUser();
            IEnumerable<UserContract> users = Membership.GetAllUsers()
                .Cast<MembershipUser>()
                .Select(x => new UserContract
                {
                    Name = x.UserName,
                    Email = x.Email,
                    Description = x.Comment,
                    Activity = x.IsApproved,
                    IsLockedOut = x.IsLockedOut,
                    // Nobody deletes the account they are signed in with.
                    IsDeletable = current == null || !string.Equals(current.UserName, x.UserName, StringComparison.OrdinalIgnoreCase)
                });

            if (!string.IsNullOrEmpty(orderBy))
            {
                users = users.SortBy(orderBy);
            }

            if (startRowIndex > 0)
            {
                users = users.Skip(startRowIndex);
            }

            // A negative maximumRows means no limit.
            if (maximumRows >= 0)
            {
                users = users.Take(maximumRows);
            }

            // The Select, sort, Skip and Take are lazy and run only here, once.
            return users.ToArray();
        }

        public static void DeleteUser(UserContract user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // The true argument asks the provider to delete the user's related data along with the
            // account.
            Membership.DeleteUser(user.Name, true);
        }

        public static void UpdateUser(UserContract user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            var membershipUser = Membership.GetUser(user.Name);
            if (membershipUser == null)
            {
                throw new InvalidOperationException(string.Format("The user '{0}' does not exist.", user.Name));
            }

            // Only a change from locked to unlocked does anything; a row that sets IsLockedOut on
            // an unlocked user leaves it unlocked.
            if (membershipUser.IsLockedOut && !user.IsLockedOut)
            {
                membershipUser.UnlockUser();
            }

            membershipUser.Email = user.Email;
            membershipUser.Comment = user.Description;
            membershipUser.IsApproved = user.Activity;
            // The email, comment and approval changes are saved only by this call.
            Membership.UpdateUser(membershipUser);
        }

        public static IEnumerable<UserLinkContract> SelectUsersFor(string role)
        {
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentException("The role should be specified.", "role");
            }

            // One role lookup for all users, with names matched case-insensitively.
            var members = new HashSet<string>(Roles.GetUsersInRole(role), StringComparer.OrdinalIgnoreCase);
            return Membership.GetAllUsers()
                .Cast<MembershipUser>()
                .Select(x => new UserLinkContract { Name = x.UserName, IsAttached = members.Contains(x.UserName) })
                .ToArray();
        }

        public static void UpdateRoleFor(string role, IEnumerable<UserLinkContract> userLinks)
        {
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentException("The role should be specified.", "role");
            }
            if (userLinks == null)
            {
                throw new ArgumentNullException("userLinks");
            }

            // Links for users not in userLinks are left as they are, and a link that already
            // matches the role makes no call.
            foreach (var link in userLinks)
            {
                var isInRole = Roles.IsUserInRole(link.Name, role);
                if (link.IsAttached && !isInRole)
                {
                    Roles.AddUserToRole(link.Name, role);
                }
                else if (!link.IsAttached && isInRole)
                {
                    Roles.RemoveUserFromRole(link.Name, role);
                }
            }
        }
    }
}
