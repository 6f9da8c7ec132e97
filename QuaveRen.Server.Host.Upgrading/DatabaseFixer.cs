/*
 * Reads each SQLite database's stored schema version and applies, in ascending key order, every
 * registered patch whose key is above that version. The overload without a connection string takes
 * the sources and patch lists from DatabaseSettings and processes the storage, controller, journal
 * and schedule databases in that order. A failure is logged, reported through the optional handler
 * and rethrown, so no later database is processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using QuaveRen.Server.Core;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Host.Upgrading
{
    internal static class DatabaseFixer
    {
        #region Methods

        public static void Apply(string connectionString, IEnumerable<KeyValuePair<int, IDatabaseFix>> patches, Action<string> errorHandler)
        {
            try
            {
                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    var version = GetDbVersion(connection);
                    // Sorting by key makes the yield order irrelevant, and the version is read
                    // only once. For example, with version 7 stored, the storage list applies keys
                    // 8 through 13 in sequence.
                    foreach (var patch in patches.OrderBy(x => x.Key).Where(x => x.Key > version).Select(x => x.Value))
                    {
                        patch.Apply(connection);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagContext.Storage.TraceError("A database patching failed. Error message: {0}", ex.Message);
                DiagContext.Storage.TraceInformation("Stack trace: {0}", Environment.NewLine + ex.StackTrace);
                if (errorHandler != null)
                {
                    errorHandler(string.Format(SR.DatabaseFixerError, ex.Message));
                }
                // Rethrowing stops the caller, but patches that committed before the failure stay
                // applied.
                throw;
            }
        }

        public static void Apply(Action<string> errorHandler)
        {
            Apply(DatabaseSettings.StorageDataSource, DatabaseSettings.StorageUpgrades, errorHandler);
            Apply(DatabaseSettings.ControllerDataSource, DatabaseSettings.ControllerUpgrades, errorHandler);
            Apply(DatabaseSettings.JournalDataSource, DatabaseSettings.JournalUpgrades, errorHandler);
            Apply(DatabaseSettings.ScheduleDataSource, DatabaseSettings.ScheduleUpgrades, errorHandler);
        }

        internal static int GetDbVersion(IDbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (connection.State != ConnectionState.Open) throw new ArgumentException("connection should be opened.");

            var command = connection.CreateCommand();
            command.CommandText = Scripts.GetDbVersion;
            // When the query returns no row, ExecuteScalar gives null, which Convert turns into 0,
            // so every patch then qualifies.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        #endregion
    }
}
