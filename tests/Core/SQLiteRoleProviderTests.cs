/*
 * Tests a role and permission provider backed by SQLite. Each test that needs a provider builds a
 * new database in a temporary folder from the server project's schema script. It then checks role
 * membership, per-resource permission flags and the refusal of bad input through the provider's
 * public methods. CreateProvider sets the DataDirectory app-domain value to that folder before
 * Initialize looks up the connection string named QuaveRenRoles. A separate test runs a reader and
 * a writer on two threads through ExclusiveCommand and checks that the write waits for the reader
 * instead of timing out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Security;
using QuaveRen.Server.SQLiteSecurity;
using Xunit;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// The web site's role and permission store, set up as web.config's roleManager does it.
    /// </summary>
    public class SQLiteRoleProviderTests
    {
        private static SQLiteRoleProvider CreateProvider()
        {
            var directory = CoreTestHelpers.TempDirectory();
            // The value is app-domain wide, so each call replaces the folder that earlier
            // providers in the same process were given.
            AppDomain.CurrentDomain.SetData("DataDirectory", directory + Path.DirectorySeparatorChar);
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(directory, "roles.db")))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The schema comes from the server project's own script in the repository tree, so
                // the test tables match what the server creates.
                command.CommandText = File.ReadAllText(Path.Combine(CoreTestHelpers.RepositoryRoot(), "QuaveRen.Server", "SQLiteSecurity", "Schema.sql"));
                // One ExecuteNonQuery runs every statement in the script.
                command.ExecuteNonQuery();
            }

            var provider = new SQLiteRoleProvider();
            // The keys take the form of a roleManager provider entry; the name argument is left
            // null.
            provider.Initialize(null, new NameValueCollection { { "connectionStringName", "QuaveRenRoles" }, { "applicationName", "/reports" } });
            return provider;
        }

        [Fact]
        public void RolesAndPermissionsAreStoredAndAnswered()
        {
            var provider = CreateProvider();
            provider.CreateRole("Sales");
            provider.CreateRole("Admins");
            provider.AddUsersToRoles(new[] { "anna", "bert" }, new[] { "Sales" });

            // Role names match regardless of case: "sales" finds the role created as "Sales", and
            // "ANNA" on the next line finds user "anna".
            Assert.True(provider.RoleExists("sales"));
            Assert.True(provider.IsUserInRole("ANNA", "Sales"));
            Assert.Equal(new[] { "Sales" }, provider.GetRolesForUser("bert"));
            // Sorted because the provider does not promise an order for users or roles.
            Assert.Equal(new[] { "anna", "bert" }, provider.GetUsersInRole("Sales").OrderBy(x => x));
            Assert.Equal(new[] { "Admins", "Sales" }, provider.GetAllRoles().OrderBy(x => x));

            provider.SetPermission("Sales", "Report:1", Permissions.Read);
            provider.SetPermission("Admins", "Report:1", Permissions.Modify);
            Assert.True(provider.ValidatePermission("sales", "Report:1", Permissions.Read));
            Assert.False(provider.ValidatePermission("Sales", "Report:1", Permissions.Modify));
            // Flags are combined with OR per resource across the given roles. Report:1 gets Read
            // from Sales and Modify from Admins. Report:2 has no entry in either role, yet it
            // still appears in the result with None.
            var combined = provider.GetPermissions(new[] { "Sales", "Admins" }, new[] { "Report:1", "Report:2" });
            Assert.Equal(Permissions.Read | Permissions.Modify, combined.Single(x => x.Key == "Report:1").Value);
            Assert.Equal(Permissions.None, combined.Single(x => x.Key == "Report:2").Value);
            // A resource name is matched as it stands, not as a pattern.
            Assert.Equal(Permissions.None, provider.GetPermission("Sales", "Report_1"));

            provider.RemoveUsersFromRoles(new[] { "anna" }, new[] { "Sales" });
            Assert.False(provider.IsUserInRole("anna", "Sales"));
            // Removes every permission entry of the role at once.
            provider.ClearPermissionForRole("Sales");
            Assert.Equal(Permissions.None, provider.GetPermission("Sales", "Report:1"));
        }

        [Fact]
        public void AWriteWaitsUntilAReaderHasReadItsRows()
        {
            // The provider's commands: a reader's rows are read on one connection while a write
            // runs on another, which SQLite gives up on after a second of a busy database.
            var source = "Data Source=" + Path.Combine(CoreTestHelpers.TempDirectory(), "items.db");
            using (var connection = new SQLiteConnection(source))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "CREATE TABLE Item (Name TEXT); INSERT INTO Item VALUES ('a'); INSERT INTO Item VALUES ('b');";
                command.ExecuteNonQuery();
            }

            var read = new List<string>();
            var writing = new ManualResetEventSlim();
            Exception writeError = null;
            var writer = new Thread(() =>
            {
                try
                {
                    using (var connection = new SQLiteConnection(source))
                    using (var insert = new ExclusiveCommand<WriterExclusiveLock>("INSERT INTO Item VALUES ('c')", connection) { CommandTimeout = 1 })
                    {
                        connection.Open();
                        // Signalled after Open but before the insert, so the reader starts its
                        // pause while the write is pending.
                        writing.Set();
                        insert.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    writeError = e;
                }
            });
            using (var connection = new SQLiteConnection(source))
            using (var select = new ExclusiveCommand<ReaderExclusiveLock>("SELECT Name FROM Item", connection))
            {
                connection.Open();
                using (var reader = select.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    read.Add(reader.GetString(0));
                    writer.Start();
                    writing.Wait();
                    // Two seconds is twice the writer's one-second CommandTimeout. If the insert
                    // reached SQLite while the reader still held its rows, it would give up busy
                    // and set writeError.
                    Thread.Sleep(2000);
                    while (reader.Read())
                    {
                        read.Add(reader.GetString(0));
                    }
                }
            }

            // The ten-second limit turns a writer that never finishes into a failure instead of a
            // hung test.
            Assert.True(writer.Join(10000));
            Assert.Null(writeError);
            // "c" is absent because the reader finishes its result set before the insert runs.
            Assert.Equal(new[] { "a", "b" }, read);
        }

        [Fact]
        public void WrongRolesAndUsersAreRefused()
        {
            var provider = CreateProvider();
            provider.CreateRole("Sales");
            provider.AddUsersToRoles(new[] { "anna" }, new[] { "Sales" });

            // Each refusal is a separate case: an unknown role, a user already in the role, a
            // comma in a role name, and deleting a role that still has members while
            // throwOnPopulatedRole is true.
            Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { "bert" }, new[] { "Nobody" }));
            Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { "anna" }, new[] { "Sales" }));
            Assert.Throws<ArgumentException>(() => provider.CreateRole("a,b"));
            Assert.Throws<ProviderException>(() => provider.DeleteRole("Sales", true));
            provider.SetPermission("Sales", "Report:1", Permissions.Read);
            // Setting a permission to its default removes the entry.
            provider.SetPermission("Sales", "Report:1", Permissions.None, Permissions.None);
            // The default Full comes back, not None, which shows that no entry remains rather than
            // a stored None.
            Assert.Equal(Permissions.Full, provider.GetPermission("Sales", "Report:1", Permissions.Full));
        }
    }
}
