using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Web.Hosting;
using QuaveRen.Server.Security;
using QuaveRen.Server.Controller.Data;

namespace QuaveRen.Server.SQLiteSecurity
{
    /// <summary>
    /// Supplies a role provider based on a SQLite store.
    /// </summary>
    public sealed class SQLiteRoleProvider : System.Web.Security.RoleProvider, IExtensibleRoleProvider
    {
        /// <summary>
        /// The default name of the provider (if not overridden in the configuration file)
        /// </summary>
        internal const string DefaultName = "SQLiteRoleProvider";

        /// <summary>
        /// Name of the table containing the roles' data.
        /// </summary>
        private const string RolesTable = "Roles";

        /// <summary>
        /// Name of the table containing the role-user associations.
        /// </summary>
        private const string UsersInRolesTable = "UsersInRoles";

        /// <summary>
        /// Name of the table containing the role-resource-permission associations.
        /// </summary>
        private const string PermissionsTable = "Permissions";

        private const int MaxUserNameLength = 255;
        private const int MaxRoleNameLength = 255;

        private string _connectionString;
        private string _applicationName;

        /// <summary>
        /// Initializes the <see cref="SQLiteRoleProvider"/> class.
        /// </summary>
        static SQLiteRoleProvider()
        {
            SQLiteFunctions.Register();
        }

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        /// <param name="config">A collection of the name/value pairs representing the provider-specific attributes
        /// specified in the configuration for this provider</param>
        /// <exception cref="ArgumentNullException"><paramref name="config"/> is <see langword="null"/></exception>
        /// <exception cref="ProviderException">the connection string is empty in the configuration</exception>
        [DebuggerStepThrough]
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            if (string.IsNullOrEmpty(name))
                name = DefaultName;

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "Sample SQLite Role provider");
            }

            base.Initialize(name, config);

            if (config["applicationName"] == null || config["applicationName"].Trim() == "")
            {
                _applicationName = HostingEnvironment.ApplicationVirtualPath;
            }
            else
            {
                _applicationName = config["applicationName"];
            }

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"]];

            if ((connectionString == null) || String.IsNullOrEmpty(connectionString.ConnectionString.Trim()))
            {
                throw new ProviderException(Resources.ConnectionStringIsEmpty);
            }

            _connectionString = connectionString.ConnectionString;
        }

        /// <summary>
        /// Gets or sets the name of the application to store and retrieve role information for.
        /// </summary>
        public override string ApplicationName
        {
            [DebuggerStepThrough]
            get { return _applicationName; }
            [DebuggerStepThrough]
            set { _applicationName = value; }
        }

        /// <summary>
        /// Adds a new role to the data source for the configured applicationName.
        /// </summary>
        /// <param name="rolename">The name of the role to create.</param>
        /// <exception cref="ProviderException">
        /// The role specified in <paramref name="rolename"/> already exists.
        /// </exception>
        public override void CreateRole(string rolename)
        {
            ValidateRoleName(rolename);

            if (RoleExists(rolename))
                throw new ProviderException(Resources.RoleExists);

            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<WriterExclusiveLock>(
                "INSERT INTO `" + RolesTable + "` (Rolename, ApplicationName)  Values($Rolename, $ApplicationName)",
                connection))
            {
                command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                EventLogger.Debug(command.CommandText, DefaultName);
#endif
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "CreateRole");
                }
            }
        }

        /// <summary>
        /// Deletes a role from the data source.
        /// </summary>
        /// <param name="rolename">The name of the role to delete.</param>
        /// <param name="throwOnPopulatedRole">
        /// If <see langword="true"/>, throw an excpetion rather than delete the role if any users are already a member of the role.
        /// </param>
        public override bool DeleteRole(string rolename, bool throwOnPopulatedRole)
        {
            ValidateRoleName(rolename);
            
            if (!RoleExists(rolename))
            {
                throw new ProviderException(Resources.RoleDoesNotExist);
            }

            if (throwOnPopulatedRole && GetUsersInRole(rolename).Length > 0)
            {
                throw new ProviderException(Resources.PopulatedRoleCannotBeDeleted);
            }

            using (var connection = CreateConnection())
            {
                SQLiteTransaction transaction = null;
                try
                {
                    transaction = connection.BeginTransaction();
                    using (var removePermissions = new ExclusiveCommand<WriterExclusiveLock>(
                        "DELETE FROM `" + PermissionsTable + "` WHERE Rolename = $Rolename COLLATE ARSRN",
                        connection, transaction))
                    {
                        removePermissions.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                        removePermissions.ExecuteNonQuery();
                    }

                    using (var removeUsersFromRoles = new ExclusiveCommand<WriterExclusiveLock>(
                        "DELETE FROM `" + UsersInRolesTable + "` WHERE Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                        connection, transaction))
                    {
                        removeUsersFromRoles.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                        removeUsersFromRoles.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
                        removeUsersFromRoles.ExecuteNonQuery();
                    }

                    using (var deleteRole = new ExclusiveCommand<WriterExclusiveLock>(
                        "DELETE FROM `" + RolesTable + "` WHERE Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                        connection, transaction))
                    {
                        deleteRole.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                        deleteRole.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
                        deleteRole.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    if (transaction != null)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch{}
                    }
                    WriteToEventLogAndRethrow(e, "DeleteRole");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets a list of all the roles for the configured applicationName.
        /// </summary>
        /// <returns>A string array containing the names of all the roles stored in the data source for the configured applicationName.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override string[] GetAllRoles()
        {
            var rolenames = new List<string>();
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT Rolename FROM `" + RolesTable + "` WHERE ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            rolenames.Add(dataReader.GetString(0));
                        }
                    }
                    
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "GetAllRoles");
                }
            }
            return rolenames.ToArray();
        }

        /// <summary>
        /// Gets a list of the roles that a specified user is in for the configured applicationName.
        /// </summary>
        /// <param name="username">The user to return a list of roles for.</param>
        /// <returns>
        /// A string array containing the names of all the roles that the specified user is in for the configured applicationName.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override string[] GetRolesForUser(string username)
        {
            ValidateUserName(username);
            
            var rolenames = new List<string>();
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT Rolename FROM `" + UsersInRolesTable + "` WHERE Username = $Username COLLATE ARSUN AND ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$Username", DbType.String, MaxUserNameLength).Value = username;
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            rolenames.Add(dataReader.GetString(0));
                        }
                    }
                    
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "GetRolesForUser");
                }
            }
            return rolenames.ToArray();
        }

        /// <summary>
        /// Gets a list of users in the specified role for the configured applicationName.
        /// </summary>
        /// <param name="rolename">The name of the role to get the list of users for.</param>
        /// <returns>
        /// A string array containing the names of all the users who are members of the specified role for the configured applicationName.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override string[] GetUsersInRole(string rolename)
        {
            ValidateRoleName(rolename);

            if (!RoleExists(rolename))
                throw new ProviderException(Resources.RoleDoesNotExist);

            var usernames = new List<string>();
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT Username FROM `" + UsersInRolesTable + "` WHERE Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            usernames.Add(dataReader.GetString(0));
                        }
                    }
                                            
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "GetUsersInRole");
                }
            }
            return usernames.ToArray();
        }

        /// <summary>
        /// Gets a value indicating whether the specified user is in the specified role for the configured applicationName.
        /// </summary>
        /// <param name="username">The user name to search for.</param>
        /// <param name="rolename">The role to search in.</param>
        /// <returns>
        /// true if the specified user is in the specified role for the configured applicationName; otherwise, false.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override bool IsUserInRole(string username, string rolename)
        {
            ValidateRoleName(rolename);
            ValidateUserName(username);
            var userIsInRole = false;
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT COUNT(*) FROM `" + UsersInRolesTable + "` WHERE Username = $Username COLLATE ARSUN AND Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$Username", DbType.String, MaxUserNameLength).Value = username;
                    command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    var numRecs = Convert.ToInt64(command.ExecuteScalar());
                    if (numRecs > 0)
                        userIsInRole = true;
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "IsUserInRole");
                }
            }
            return userIsInRole;
        }

        /// <summary>
        /// Adds the specified user names to the specified roles for the configured applicationName. 
        /// </summary>
        /// <param name="usernames">A string array of user names to be added to the specified roles.</param>
        /// <param name="rolenames">A string array of the role names to add the specified user names to.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added (code analysis doesn't account for throw)")]
        public override void AddUsersToRoles(string[] usernames, string[] rolenames)
        {
            foreach (var rolename in rolenames)
            {
                ValidateRoleName(rolename);
                if (!RoleExists(rolename))
                    throw new ProviderException(Resources.RoleDoesNotExist);
            }
            foreach (var username in usernames)
            {
                ValidateUserName(username);
                foreach (var rolename in rolenames)
                {
                    if (IsUserInRole(username, rolename))
                    {
                        throw new ProviderException(Resources.UserIsAlreadyInRole);
                    }
                }
            }

            var connection = CreateConnection();
            var command = new ExclusiveCommand<WriterExclusiveLock>(
                "INSERT INTO `" + UsersInRolesTable + "` (Username, Rolename, ApplicationName)  Values($Username, $Rolename, $ApplicationName)",
                connection);
            var userParameter = command.Parameters.Add("$Username", DbType.String, MaxUserNameLength);
            var roleParameter = command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength);
            command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
            EventLogger.Debug(command.CommandText, DefaultName);
#endif
            SQLiteTransaction transaction = null;
            try
            {
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                foreach (var rolename in rolenames)
                {
                    foreach (var username in usernames){
                        userParameter.Value = username;
                        roleParameter.Value = rolename;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                if (transaction != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch{}
                }
                WriteToEventLogAndRethrow(e, "AddUsersToRoles");
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Removes the specified user names from the specified roles for the configured applicationName.
        /// </summary>
        /// <param name="usernames">A string array of user names to be removed from the specified roles.</param>
        /// <param name="rolenames">A string array of role names to remove the specified user names from.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added (code analysis doesn't account for throw)")]
        public override void RemoveUsersFromRoles(string[] usernames, string[] rolenames)
        {
            foreach (var rolename in rolenames)
            {
                ValidateRoleName(rolename);
                if (!RoleExists(rolename))
                    throw new ProviderException(Resources.RoleDoesNotExist);
            }
            foreach (var username in usernames)
            {
                ValidateUserName(username);
                foreach (var rolename in rolenames)
                {
                    if (!IsUserInRole(username, rolename))
                        throw new ProviderException(Resources.UserIsNotInRole);
                }
            }

            var connection = CreateConnection();
            var command = new ExclusiveCommand<WriterExclusiveLock>(
                "DELETE FROM `" + UsersInRolesTable + "` WHERE Username = $Username COLLATE ARSUN AND Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                connection);
            var userParameter = command.Parameters.Add("$Username", DbType.String, MaxUserNameLength);
            var roleParameter = command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength);
            command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
            EventLogger.Debug(command.CommandText, DefaultName);
#endif
            SQLiteTransaction transaction = null;
            try
            {
                transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                foreach (var rolename in rolenames)
                {
                    foreach (var username in usernames)
                    {
                        userParameter.Value = username;
                        roleParameter.Value = rolename;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                if (transaction != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch{}
                }
                WriteToEventLogAndRethrow(e, "RemoveUsersFromRoles");
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the specified role name already exists in the 
        /// role data source for the configured applicationName.
        /// </summary>
        /// <param name="rolename">The name of the role to search for in the data source.</param>
        /// <returns>
        /// true if the role name already exists in the data source for the configured applicationName; otherwise, false.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override bool RoleExists(string rolename)
        {
            ValidateRoleName(rolename);
            var exists = false;
            using (var connection = CreateConnection())
            using(var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT COUNT(*) FROM `" + RolesTable + "` WHERE Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = ApplicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    var numRecs = Convert.ToInt64(command.ExecuteScalar());
                    if (numRecs > 0)
                        exists = true;
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "RoleExists");
                }
            }
            return exists;
        }

        /// <summary>
        /// Gets a list of users in the specified role for the configured applicationName whose names match the input pattern. 
        /// </summary>
        /// <param name="rolename">The role to search in.</param>
        /// <param name="usernameToMatch">The user name pattern to search for.</param>
        /// <returns>
        /// A string array containing the names of all the users where the user name matches usernameToMatch and the user is a member of the specified role.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public override string[] FindUsersInRole(string rolename, string usernameToMatch)
        {
            ValidateRoleName(rolename);
            if (!RoleExists(rolename))
                throw new ProviderException(Resources.RoleDoesNotExist);

            var usernames = new List<string>();
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT Username FROM `" + UsersInRolesTable + "` WHERE Username LIKE $UsernameSearch AND Rolename = $Rolename COLLATE ARSRN AND ApplicationName = $ApplicationName",
                connection))
            {
                try
                {
                    command.Parameters.Add("$UsernameSearch", DbType.String, MaxUserNameLength).Value = usernameToMatch;
                    command.Parameters.Add("$RoleName", DbType.String, MaxRoleNameLength).Value = rolename;
                    command.Parameters.Add("$ApplicationName", DbType.String, MaxRoleNameLength).Value = _applicationName;
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            usernames.Add(dataReader.GetString(0));
                        }
                    }

                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "FindUsersInRole");
                }
            }
            return usernames.ToArray();
        }

        /// <summary>
        /// Determines whether the specified permissions for the specified role and resource are valid.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        /// <param name="permissions">The permissions.</param>
        /// <returns><see langword="true" /> if the permissions are valid; otherwise, <see langword="false" />.</returns>
        public bool ValidatePermission(string rolename, string resource, Permissions permissions)
        {
            var currentPermission = GetPermission(rolename, resource);
            return (currentPermission & permissions) == permissions;
        }

        /// <summary>
        /// Gets the permissions for the specified roles and resources.
        /// </summary>
        /// <param name="rolenames">The roles.</param>
        /// <param name="resources">The resources.</param>
        /// <returns>Enumerates pairs of resources and their permissions.</returns>
        public ICollection<KeyValuePair<string, Permissions>> GetPermissions(string[] rolenames, string[] resources)
        {
            return GetPermissions(rolenames, resources, null);
        }

        /// <summary>
        /// Gets the permissions for the specified roles and resources.
        /// </summary>
        /// <param name="rolenames">The roles.</param>
        /// <param name="resources">The resources.</param>
        /// <param name="defaultValues">The default permissions for resources.</param>
        /// <returns>Enumerates pairs of resources and their permissions.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public ICollection<KeyValuePair<string, Permissions>> GetPermissions(string[] rolenames, string[] resources, IDictionary<string, Permissions> defaultValues)
        {
            var result = (resources ?? new string[0]).ToDictionary(x => x, x => defaultValues != null && defaultValues.ContainsKey(x) ? defaultValues[x] : Permissions.None);
            if (rolenames == null || resources == null)
                return result;

            var rolenameParameters = rolenames.Select((x, i) => "$Rolename" + i).ToArray();
            var whereClause = String.Format("WHERE Rolename COLLATE ARSRN in ({0})", String.Join(",", rolenameParameters)); 

            var sql = "SELECT Resource, Permission FROM `" + PermissionsTable + "` " + whereClause;
            using (var connection = CreateConnection())
            using (var command = new ExclusiveCommand<ReaderExclusiveLock>(sql, connection))
            {
                try
                {
                    for (var i = 0; i < rolenames.Length; i++)
                        command.Parameters.Add(rolenameParameters[i], DbType.String, MaxRoleNameLength).Value = rolenames[i];
#if DEBUG
                    EventLogger.Debug(command.CommandText, DefaultName);
#endif
                    using (var dataReader = command.ExecuteReader())
                    {
                        var visited = new HashSet<string>();
                        while (dataReader.Read())
                        {
                            var resource = dataReader.GetString(0);
                            if (!result.ContainsKey(resource))
                                continue;
                            var permission = ConvertToPermissions(dataReader.GetByte(1));
                            if (!visited.Contains(resource))
                            {
                                result[resource] = permission;
                                visited.Add(resource);
                            }
                            else
                                result[resource] |= permission;
                        }
                    }
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "GetPermissions");
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the permission on the role and resource specified by <c>rolename</c> and <c>resource</c>.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        /// <returns>The stored permissions, or <see cref="Permissions.None"/> if none are stored.</returns>
        public Permissions GetPermission(string rolename, string resource)
        {
            return GetPermission(rolename, resource, Permissions.None);
        }
        
        /// <summary>
        /// Gets the permission on the role and resource specified by <c>rolename</c> and <c>resource</c>.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        /// <param name="defaultValue">The default value for the permissions.</param>
        /// <returns>The stored permissions, or <paramref name="defaultValue"/> if none are stored.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public Permissions GetPermission(string rolename, string resource, Permissions defaultValue)
        {
            var currentPermission = defaultValue;
            using (var connection = CreateConnection())
            using (var selectCommand = new ExclusiveCommand<ReaderExclusiveLock>(
                "SELECT Permission FROM `" + PermissionsTable + "`  WHERE Rolename = $Rolename COLLATE ARSRN AND Resource = $Resource",
                connection))
            {
                try
                {
                    selectCommand.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                    selectCommand.Parameters.Add("$Resource", DbType.String, MaxRoleNameLength).Value = resource;
#if DEBUG
                    EventLogger.Debug(selectCommand.CommandText, DefaultName);
#endif
                    using (var dataReader = selectCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (dataReader.HasRows)
                        {
                            dataReader.Read();
                            currentPermission = ConvertToPermissions(dataReader.GetByte(0));
                        }
                    }
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "GetPermission");
                }
            }
            return currentPermission;
        }

        /// <summary>
        /// Sets the specified permission for the specified role and resource.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        /// <param name="permissions">The permissions.</param>
        public void SetPermission(string rolename, string resource, Permissions permissions)
        {
            SetPermission(rolename, resource, permissions, Permissions.None);
        }

        /// <summary>
        /// Sets the specified permission for the specified role and resource.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="defaultValue">The default permissions; if <c>permissions</c> equals <c>defaultValue</c> then the entry is removed from the data source.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public void SetPermission(string rolename, string resource, Permissions permissions, Permissions defaultValue)
        {
            if (permissions == defaultValue)
            {
                ResetPermission(rolename, resource);
            }
            else
            {
                using (var connection = CreateConnection())
                {
                    try
                    {
                        bool isAddCommand;
                        using (var selectCommand = new ExclusiveCommand<ReaderExclusiveLock>(
                            "SELECT Count(*) FROM `" + PermissionsTable + "`  WHERE Rolename = $Rolename COLLATE ARSRN AND Resource = $Resource",
                            connection))
                        {
                            selectCommand.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                            selectCommand.Parameters.Add("$Resource", DbType.String, MaxRoleNameLength).Value = resource;
#if DEBUG
                            EventLogger.Debug(selectCommand.CommandText, DefaultName);
#endif
                            isAddCommand = Convert.ToInt32(selectCommand.ExecuteScalar()) == 0;
                        }

                        using (var updateInsertCmd = new ExclusiveCommand<WriterExclusiveLock>(
                            "SELECT Count(*) FROM `" + PermissionsTable + "`  WHERE Rolename = $Rolename COLLATE ARSRN AND Resource = $Resource",
                            connection))
                        {
                            if (isAddCommand)
                                updateInsertCmd.CommandText = "INSERT INTO `" + PermissionsTable + "`  (Rolename, Resource, Permission) Values ($Rolename, $Resource, $Permission)";
                            else
                                updateInsertCmd.CommandText = "UPDATE `" + PermissionsTable + "`  SET Permission = $Permission WHERE Rolename = $Rolename COLLATE ARSRN AND Resource = $Resource";

                            updateInsertCmd.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                            updateInsertCmd.Parameters.Add("$Resource", DbType.String, MaxRoleNameLength).Value = resource;
                            updateInsertCmd.Parameters.Add("$Permission", DbType.Byte).Value = permissions;
#if DEBUG
                            EventLogger.Debug(updateInsertCmd.CommandText, DefaultName);
#endif

                            updateInsertCmd.ExecuteNonQuery();
                        }
                    }
                    catch(System.Data.SQLite.SQLiteException e)
                    {
                        WriteToEventLogAndRethrow(e, "SetPermission");
                    }
                }
            }
        }
        
        /// <summary>
        /// Resets the permission on the role and resource specified by <c>rolename</c> and <c>resource</c>.
        /// </summary>
        /// <param name="rolename">The role.</param>
        /// <param name="resource">The resource.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        private void ResetPermission(string rolename, string resource)
        {
            using (var connection = CreateConnection())
            using(var removeCommand = new ExclusiveCommand<WriterExclusiveLock>(
                "DELETE FROM `" + PermissionsTable + "`  WHERE Rolename = $Rolename COLLATE ARSRN AND Resource = $Resource",
                connection))
            {
                removeCommand.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
                removeCommand.Parameters.Add("$Resource", DbType.String, MaxRoleNameLength).Value = resource;
#if DEBUG
                EventLogger.Debug(removeCommand.CommandText, DefaultName);
#endif
                try
                {
                    removeCommand.ExecuteNonQuery();
                }
                catch(System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "ResetPermission");
                }
            }
        }

        /// <summary>
        /// Clears all the permissions for a role.
        /// </summary>
        /// <param name="rolename">Name of the role.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public void ClearPermissionForRole(string rolename)
        {
            using (var connection = CreateConnection())
            using (var removeCommand = new ExclusiveCommand<WriterExclusiveLock>(
                "DELETE FROM `" + PermissionsTable + "`  WHERE Rolename = $Rolename COLLATE ARSRN",
                connection))
            {
                removeCommand.Parameters.Add("$Rolename", DbType.String, MaxRoleNameLength).Value = rolename;
#if DEBUG
                EventLogger.Debug(removeCommand.CommandText, DefaultName);
#endif
                try
                {
                removeCommand.ExecuteNonQuery();
                }
                catch(System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "ClearPermissionForRole");
                }
            }
        }

        /// <summary>
        /// Clears all the permissions for a resource.
        /// </summary>
        /// <param name="resource">The resource.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't close connection unless exception handling added, which would disallow return value (code analysis doesn't account for throw)")]
        public void ClearPermissionForResource(string resource)
        {
            using (var connection = CreateConnection())
            using (var removeCommand = new ExclusiveCommand<WriterExclusiveLock>(
                "DELETE FROM `" + PermissionsTable + "`  WHERE Resource = $Resource",
                connection))
            {
                removeCommand.Parameters.Add("$Resource", DbType.String, MaxRoleNameLength).Value = resource;
#if DEBUG
                EventLogger.Debug(removeCommand.CommandText, DefaultName);
#endif
                try
                {
                    removeCommand.ExecuteNonQuery();
                }
                catch(System.Data.SQLite.SQLiteException e)
                {
                    WriteToEventLogAndRethrow(e, "ClearPermissionForResource");
                }
            }
        }
        
        /// <summary>
        /// Writes an event log entry including the connection string (without passwords) and throws a
        /// provider exception. Used after a SQLiteException is caught.
        /// </summary>
        /// <param name="e">The <see cref="System.Data.SQLite.SQLiteException">SQLiteException</see> to throw as inner exception.</param>
        /// <param name="action">The action performed (get, set, delete) that resulted in the exception.</param>
        private void WriteToEventLogAndRethrow(System.Data.SQLite.SQLiteException e, string action)
        {
            var safeConnectionString = new SQLiteConnectionStringBuilder(_connectionString);
            safeConnectionString.Remove("Password");
            safeConnectionString.Remove("HexPassword");
            var message = String.Format(Resources.SQLite_ActionExceptionWithConnectionString, action, safeConnectionString.ConnectionString);
            EventLogger.Write(e, message, SQLiteRoleProvider.DefaultName);
            throw new ProviderException(String.Format(Resources.SQLiteInternalProviderError, e.Message), e);
        }

        /// <summary>
        /// Retrieves a database connection using the properties of the specified instance.
        /// </summary>
        /// <returns>A new <see cref="System.Data.SQLite.SQLiteConnection" /> with the properties set from the configuration.</returns>
        private SQLiteConnection CreateConnection()
        {
            var connection = new SQLiteConnection(_connectionString);
            try
            {
                connection.Open();
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                WriteToEventLogAndRethrow(e, "CreateConnection()");
            }
            return connection;
        }

        /// <summary>
        /// Checks a specified user name to ensure that it can be used while adding a new user.
        /// </summary>
        /// <param name="username">The user name to validate.</param>
        /// <exception cref="ArgumentNullException"><paramref name="username"/> is <see langword="null" /></exception>
        /// <exception cref="ArgumentException">
        /// The <paramref name="username"/> is an empty string or
        /// longer than <see cref="MaxUserNameLength"/>.
        /// - or -
        /// <paramref name="username"/> contains a comma.
        /// </exception>
        private static void ValidateUserName(string username)
        {
            if (username == null)
                throw new ArgumentNullException("username");
            if (username.Length <= 0 || username.Length > MaxUserNameLength)
                throw new ArgumentException(String.Format(Resources.UserNameOutOfRange, MaxUserNameLength, username.Length));
            if (username.IndexOf(',') >= 0)
                throw new ArgumentException(Resources.UserNameContainsComma);
        }

        /// <summary>
        /// Checks a specified role name to ensure that it can be used while adding a new role.
        /// </summary>
        /// <param name="rolename">The role name to validate.</param>
        /// <exception cref="ArgumentNullException"><paramref name="rolename"/> is <see langword="null" /></exception>
        /// <exception cref="ArgumentException">
        /// The <paramref name="rolename"/> is an empty string or
        /// longer than <see cref="MaxRoleNameLength"/>.
        /// - or -
        /// <paramref name="rolename"/> contains a comma.
        /// </exception>
        private static void ValidateRoleName(string rolename)
        {
            if (rolename == null)
                throw new ArgumentNullException("rolename");
            if (rolename.Length <= 0 || rolename.Length > MaxRoleNameLength)
                throw new ArgumentException(String.Format(Resources.RoleNameOutOfRange, MaxRoleNameLength, rolename.Length));
            if (rolename.IndexOf(',') >= 0)
                throw new ArgumentException(Resources.RoleNameContainsComma);
        }

        /// <summary>
        /// Converts a stored byte value to the permissions enumeration.
        /// </summary>
        /// <param name="value">The stored permission value.</param>
        /// <returns>The corresponding <see cref="Permissions"/> value.</returns>
        private static Permissions ConvertToPermissions(byte value)
        {
            return (Permissions)value;
        }
    }
}
