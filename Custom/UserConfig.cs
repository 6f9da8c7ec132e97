/*
 * Installer custom actions that let setup list, validate, create and remove the Windows accounts
 * and group used by the installed service. Each action splits a semicolon-separated
 * CustomActionData string whose items are either literal values or names of session properties to
 * look up, and writes results back into session properties. Examples are the Valid/Invalid flag
 * set by VerifyUser and the group SID that CreateUserGroup stores for CreateUser and
 * RemoveUserGroup to read. The nested UserManagement class does the account work through
 * System.DirectoryServices.AccountManagement, using the local machine unless the computer is a
 * domain controller, and deletes accounts through the WinNT provider.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Windows.Forms;
using GrapeCity.License.WixAction;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Custom
{
    /// <summary>
    /// Custom action for users configuration (create them).
    /// </summary>
    public static class UserConfig
    {
        /// <summary>
        /// Sentinel that VerifyCredentials returns when the account already exists; VerifyUser
        /// compares against it to tell that case apart from an error message.
        /// </summary>
        private const string ExistingUser = "ExistingUser";
        private const string InstallerTitle = "QuaveRen 9 Server Installer";

        [CustomAction]
        public static ActionResult PopulateUsers(Session session)
        {
            // For this action the CustomActionData is simply the name of the ComboBox property to
            // fill.
            string customActionData = session["CustomActionData"];
            session.Log("The {0} target is needed to be populated by users.", customActionData);
            try
            {
                // Rows for that property are deleted first, so running the action again does not
                // duplicate entries.
                using (var deleteParameters = new Record(1))
                {
                    deleteParameters[1] = customActionData;
                    session.Database.Execute("DELETE FROM ComboBox WHERE Property = ?", deleteParameters);
                }

                var sql = string.Format("SELECT * FROM ComboBox");
                using (var view = session.Database.OpenView(sql))
                {
                    var users = UserManagement.GetUsers();
                    // order starts at 1 and is pre-incremented, so the first user gets Order 2,
                    // the second 3, and so on.
                    int order = 1;
                    foreach (var user in users)
                    {
                        // Fields follow ComboBox column order: property, order, value, text; Value
                        // is the SAM account name and Text is the display name.
                        using (var record = new Record(new[] { @"PropertyValue", @"Order", @"Value", @"Text" }))
                        {
                            record[1] = customActionData;
                            record[2] = ++order;
                            record[3] = user.SamAccountName;
                            record[4] = user.Name;
                            // InsertTemporary keeps the rows only for this installer session; they
                            // are not persisted in the package database.
                            view.InsertTemporary(record);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Argument {1} is the newline, so the exception text starts on its own line in the
                // log.
                session.Log("PopulateUsers action was failed. Details:{1} {0}", exception, Environment.NewLine);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult VerifyUser(Session session)
        {
            session.Log("VerifyUser started...");
            try
            {
                // Item layout: display name; name of the property that receives Valid or Invalid;
                // then names of the properties holding task, user name, password and confirm
                // password; optionally service user name and service password. Too few items throw
                // and are caught below as Failure.
                string[] parts = session["CustomActionData"].Split(';');
                string displayName = parts[0];
                string condition = parts[1];
                string task = session[parts[2]];
                string userName = session[parts[3]];
                string password = session[parts[4]];
                string confirmPassword = session[parts[5]];

                bool empty_pass_allow = false;
                try
                {
                    // Blank passwords count as allowed only when limitblankpassworduse reads "0":
                    // a missing value defaults to "1" (not allowed), a missing Lsa key yields "0"
                    // (allowed), and a read error leaves the flag false.
                    var key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Lsa");
                    empty_pass_allow = (key != null ? key.GetValue("limitblankpassworduse", "1").ToString() : "0") == "0";
                }
                catch
                {
                }

                // Predefined accounts carry no password, so they skip this check; validation
                // problems return Success with the condition set to Invalid, so the dialog can
                // react instead of the install aborting.
                if (task != "Predefined" && string.IsNullOrEmpty(password) && !empty_pass_allow)
                {
                    TopmostMessageBox.Show(Resources.UserConfig_EmptyPassword);
                    session[condition] = "Invalid";
                    return ActionResult.Success;
                }

                // check match of password and service user ex: iis_user
                if (parts.Length > 6)
                {
                    session.Log("VerifyUser: parts more than 6");
                    string serviceUserName = session[parts[6]];
                    string servicePassword = session[parts[7]];
                    // When the service account is the same user, its password must match this one
                    // as well.
                    if (serviceUserName == userName && servicePassword != password)
                    {
                        TopmostMessageBox.Show(Resources.UserConfig_PasswordsAreDifferentForServices, InstallerTitle);
                        session[condition] = "Invalid";
                        return ActionResult.Success;
                    }
                }

                session.Log("VerifyUser: start processing");

                // An Invalid value already in the condition, e.g. from an earlier run, is kept and
                // the checks below are skipped.
                if (session[condition] == "Invalid")
                {
                    return ActionResult.Success;
                }

                switch (task)
                {
                    case "Predefined":
                        // Valid only when the name equals one of the three WiX well-known account
                        // properties; otherwise the condition keeps its previous value, and any
                        // other task string also leaves it unchanged.
                        if (object.Equals(userName, session["WIX_ACCOUNT_LOCALSERVICE"]) ||
                            object.Equals(userName, session["WIX_ACCOUNT_NETWORKSERVICE"]) ||
                            object.Equals(userName, session["WIX_ACCOUNT_LOCALSYSTEM"]))
                        {
                            session[condition] = "Valid";
                        }

                        break;

                    case "Existing":
                        try
                        {
                            // A false result means a wrong password; an exception, by contrast, is
                            // reported to the user as a disabled account or expired password.
                            if (!UserManagement.Context.ValidateCredentials(userName, password))
                            {
                                TopmostMessageBox.Show(
                                    string.Format(Resources.UserConfig_InvalidPassword, displayName),
                                    InstallerTitle);
                                session[condition] = "Invalid";
                            }
                            else
                            {
                                session[condition] = "Valid";
                            }
                        }
                        catch (Exception exception)
                        {
                            TopmostMessageBox.Show(
                                string.Format(Resources.UserConfig_UserIsDisabledOrPasswordIsExpired, userName),
                                InstallerTitle);
                            session[condition] = "Invalid";
                            session.Log("VerifyCredentials in VerifyUser action encountered an error. Details:{1} {0}", exception, Environment.NewLine);
                        }

                        break;

                    case "New":
                        if (string.IsNullOrEmpty(password))
                        {
                            TopmostMessageBox.Show(string.Format(Resources.UserConfig_BlankPassword, displayName), InstallerTitle);
                            session[condition] = "Invalid";
                        }
                        else if (password != confirmPassword)
                        {
                            TopmostMessageBox.Show(string.Format(Resources.UserConfig_PasswordsDontMatch, displayName), InstallerTitle);
                            session[condition] = "Invalid";
                        }
                        else
                        {
                            // Returns ExistingUser, an error message or an empty string; only the
                            // empty string lets the new account count as valid.
                            var validateCredentials = UserManagement.VerifyCredentials(userName, password);
                            if (validateCredentials == ExistingUser)
                            {
                                TopmostMessageBox.Show(Resources.UserConfig_UserAlreayExists, InstallerTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                session[condition] = "Invalid";
                            }
                            else if (!string.IsNullOrEmpty(validateCredentials))
                            {
                                TopmostMessageBox.Show(Resources.UserConfig_IncorrectCredentials + Environment.NewLine + validateCredentials, InstallerTitle);
                                session[condition] = "Invalid";
                            }
                            else
                            {
                                session[condition] = "Valid";
                            }
                        }

                        break;
                }
            }
            catch (Exception exception)
            {
                session.Log("VerifyUser action encountered an error. Details:{1} {0}", exception, Environment.NewLine);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CreateUserGroup(Session session)
        {
            // Items: name of the property holding the group name, a literal description, and the
            // name of the property that receives the group's SID.
            string[] parts = session["CustomActionData"].Split(';');
            string name = session[parts[0]];
            string description = parts[1];
            string targetProperty = parts[2];

            try
            {
                // An existing group's SID is returned unchanged, so running the action again does
                // not fail.
                session[targetProperty] = UserManagement.CreateGroup(name, description, session.Log);
            }
            catch (Exception exception)
            {
                session.Log("CreateUserGroups action was failed. Details:{1} {0}", exception, Environment.NewLine);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveUserGroup(Session session)
        {
            string[] parts = session["CustomActionData"].Split(';');
            // The item names the property holding the SID stored by CreateUserGroup; an empty SID
            // means there is nothing to remove.
            string groupSid = session[parts[0]];
            try
            {
                if (!string.IsNullOrEmpty(groupSid))
                {
                    UserManagement.RemoveGroup(groupSid, session.Log);
                }
            }
            catch (Exception exception)
            {
                session.Log("RemoveUserGroup action was failed. Details:{1} {0}", exception, Environment.NewLine);
                // Unlike the create actions, a failure here returns NotExecuted rather than
                // Failure.
                return ActionResult.NotExecuted;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CreateUser(Session session)
        {
            // Items name the properties holding the user name, the password and the group SID,
            // such as the one CreateUserGroup fills.
            string[] parts = session["CustomActionData"].Split(';');
            string userName = session[parts[0]];
            string password = session[parts[1]];
            string groupSid = session[parts[2]];
            try
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    UserManagement.CreateUser(userName, password, groupSid, session.Log);
                }
            }
            catch (Exception exception)
            {
                session.Log("CreateUser action was failed. Details:{1} {0}", exception, Environment.NewLine);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveUser(Session session)
        {
            string[] parts = session["CustomActionData"].Split(';');
            string userName = session[parts[0]];
            try
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    UserManagement.RemoveUser(userName, session.Log);
                }
            }
            catch (Exception exception)
            {
                session.Log("RemoveUser action was failed. Details:{1} {0}", exception, Environment.NewLine);
                return ActionResult.NotExecuted;
            }

            return ActionResult.Success;
        }

        private static class UserManagement
        {
            /// <summary>
            /// A new PrincipalContext is built on each access: the local machine store normally,
            /// the current domain on a domain controller, which has no local account store.
            /// </summary>
            internal static PrincipalContext Context
            {
                get
                {
                    if (!DomainHelper.IsDomainController()){
                        return new PrincipalContext(ContextType.Machine, Environment.MachineName);
                    }
                    return new PrincipalContext(ContextType.Domain);
                }
            }

            /// <summary>
            /// WinNT provider entry for this computer; accounts and groups are deleted by removing
            /// their entries from its children.
            /// </summary>
            private static DirectoryEntry LocalMachine
            {
                get
                {
                    return new DirectoryEntry("WinNT://" + Environment.MachineName);
                }
            }

            public static IEnumerable<Principal> GetUsers()
            {
                // An empty UserPrincipal works as a query-by-example that matches every user in
                // the context.
                var userPrincipal = new UserPrincipal(Context);
                var principalSearcher = new PrincipalSearcher(userPrincipal);
                return principalSearcher.FindAll();
            }

            public static string CreateGroup(string name, string description, Log log)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }

                if (log == null)
                {
                    throw new ArgumentNullException("Log");
                }

                // If a group with this name is found, its SID is returned and nothing is changed,
                // including the description.
                using (GroupPrincipal principal = GroupPrincipal.FindByIdentity(Context, name))
                {
                    if (principal != null)
                    {
                        log("The '{0}' group already exists.", name);
                        return principal.Sid.ToString();
                    }
                }
                using (var group = new GroupPrincipal(Context))
                {
                    log("The '{0}' group is needed to be created.", name);
                    group.Name = name;
                    group.Save();
                    // The description is set on the underlying directory entry after the save and
                    // committed separately.
                    var entry = group.GetUnderlyingObject() as DirectoryEntry;
                    if (entry != null)
                    {
                        entry.InvokeSet("Description", description);
                        entry.CommitChanges();
                    }
                    log("The '{0}' group was created.", name);

                    return group.Sid.ToString();
                }
            }

            public static void RemoveGroup(string sid, Log log)
            {
                if (string.IsNullOrEmpty(sid))
                {
                    throw new ArgumentNullException("sid");
                }

                if (log == null)
                {
                    throw new ArgumentNullException("Log");
                }

                // A group that is not found is treated as already removed, so the call returns
                // quietly.
                using (GroupPrincipal principal = GroupPrincipal.FindByIdentity(Context, IdentityType.Sid, sid))
                {
                    if (principal == null)
                    {
                        return;
                    }
                    string name = principal.Name;

                    var entry = principal.GetUnderlyingObject() as DirectoryEntry;
                    if (entry != null)
                    {
                        using (var machine = LocalMachine)
                        {
                            machine.Children.Remove(entry);
                        }
                    }

                    log("The '{0}' group was deleted.", name);
                }
            }

            public static void CreateUser(string userName, string password, string groupSid, Log log)
            {
                // An existing user is only added to the group when not already a member; its
                // password is left as it was.
                using (UserPrincipal user = UserPrincipal.FindByIdentity(Context, IdentityType.SamAccountName, userName))
                {
                    if (user != null)
                    {
                        using (GroupPrincipal group = GroupPrincipal.FindByIdentity(Context, IdentityType.Sid, groupSid))
                        {
                            if (!group.Members.Contains(user))
                            {
                                group.Members.Add(user);
                                group.Save();
                            }
                        }

                        return;
                    }
                }

                // The last constructor argument enables the account; it is saved before being
                // added to the group.
                using (UserPrincipal newUser = new UserPrincipal(Context, userName, password, true))
                {
                    newUser.Save();

                    using (GroupPrincipal group = GroupPrincipal.FindByIdentity(Context, IdentityType.Sid, groupSid))
                    {
                        group.Members.Add(newUser);
                        group.Save();
                    }
                }

                // Logged only on the new-user path; the existing-user branch returns earlier
                // without logging.
                log("User '{0}' was created in group '{1}'", userName, groupSid);
            }

            public static void RemoveUser(string userName, Log log)
            {
                using (UserPrincipal principal = UserPrincipal.FindByIdentity(Context, IdentityType.SamAccountName, userName))
                {
                    if (principal == null)
                    {
                        return;
                    }
                    string name = principal.Name;

                    var entry = principal.GetUnderlyingObject() as DirectoryEntry;
                    if (entry != null)
                    {
                        using (var machine = LocalMachine)
                        {
                            machine.Children.Remove(entry);
                        }
                    }

                    log("The '{0}' user was deleted.", name);
                }
            }

            /// <summary>
            /// Tests a proposed new account by really creating it and then deleting it, so name or
            /// password-policy problems come back as messages. Other exception types propagate to
            /// VerifyUser's outer catch and end as Failure.
            /// </summary>
            public static string VerifyCredentials(string userName, string password)
            {
                string result;
                try
                {
                    using (UserPrincipal principal = UserPrincipal.FindByIdentity(Context, IdentityType.SamAccountName, userName))
                    {
                        if (principal != null)
                        {
                            return ExistingUser;
                        }
                    }

                    using (UserPrincipal principal = new UserPrincipal(Context, userName, password, true))
                    {
                        principal.Save();

                        var entry = principal.GetUnderlyingObject() as DirectoryEntry;
                        if (entry != null)
                        {
                            using (var machine = LocalMachine)
                            {
                                machine.Children.Remove(entry);
                            }
                        }
                    }

                    result = string.Empty;
                }
                catch (PrincipalOperationException exception)
                {
                    result = exception.Message;
                }
                catch (PasswordException exception)
                {
                    result = exception.Message;
                }

                return result;
            }

            /// <summary>
            /// Signature matches session.Log, so the actions can pass it as a method group.
            /// </summary>
            public delegate void Log(string message, params object[] args);
        }
    }
}
