/*
 * Supplies, for each of the four databases, a connection string taken from the application
 * configuration and a list of upgrade patches keyed by version number. Script-only patches are
 * wrapped in the nested DatabaseFix, which runs one SQL text in its own transaction. The other
 * entries are dedicated fixers that rewrite stored data. The patch lists are iterators, so each
 * enumeration builds fresh fixer instances. DatabaseFixer sorts them by key and skips keys at or
 * below the stored version.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Data;

namespace QuaveRen.Server.Host.Upgrading
{
    internal static class DatabaseSettings
    {
        #region UI Strings and ConnectionStrings

        private const string StorageConnectionName = "SidewinderConnection";
        private const string ControllerConnectionName = "ControllerDataContext";
        private const string JournalConnectionName = "JournalDataContext";
        private const string ScheduleConnectionName = "ScheduleDataContext";

        public static string StorageDataSource
        {
            get { return ResolveDataSource(ConfigurationManager.ConnectionStrings[StorageConnectionName]); }
        }

        public static string ControllerDataSource
        {
            get { return ResolveDataSource(ConfigurationManager.ConnectionStrings[ControllerConnectionName]); }
        }

        public static string JournalDataSource
        {
            get { return ResolveDataSource(ConfigurationManager.ConnectionStrings[JournalConnectionName]); }
        }

        public static string ScheduleDataSource
        {
            get { return ResolveDataSource(ConfigurationManager.ConnectionStrings[ScheduleConnectionName]); }
        }

        /// <summary>
        /// Reduces a configured connection string to its data-source clause, keeping the key
        /// itself. For "Data Source=store.db;Version=3" the result is "Data Source=store.db", which
        /// DatabaseFixer then uses as the whole connection string. A missing configuration entry
        /// throws, while a string without a data-source clause yields an empty string.
        /// </summary>
        private static string ResolveDataSource(ConnectionStringSettings settings)
        {
            if (settings == null || settings.ConnectionString == null)
                throw new InvalidOperationException("The connection string not specified.");

            // The captured value stops at the first semicolon, double quote or caret, and at least
            // one other character must follow the equals sign. Letter case and spacing around the
            // key are ignored.
            var regex = new Regex(@".*?(?<datasource>data\s+source\s*=\s*[^;^""]+).*", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var match = regex.Match(settings.ConnectionString);
            if (!match.Success || match.Groups["datasource"] == null) return string.Empty;
            return match.Groups["datasource"].Value;
        }

        #endregion

        #region Storage Database

        /// <summary>
        /// Keys need not be contiguous. There is no entry for 3, so a database at version 2 goes
        /// straight to the key 4 script, and a database at 13 or above gets nothing.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, IDatabaseFix>> StorageUpgrades
        {
            get
            {
                yield return new KeyValuePair<int, IDatabaseFix>(1, new DatabaseFix(Scripts.Storage_20100819));
                yield return new KeyValuePair<int, IDatabaseFix>(2, new StyleFixer());
                yield return new KeyValuePair<int, IDatabaseFix>(4, new DatabaseFix(Scripts.Storage_20110929));
                yield return new KeyValuePair<int, IDatabaseFix>(5, new ModelBindingsFixer());
                yield return new KeyValuePair<int, IDatabaseFix>(6, new DatabaseFix(Scripts.Storage_20120601));
                yield return new KeyValuePair<int, IDatabaseFix>(7, new DatabaseFix(Scripts.Storage_20120727));
                yield return new KeyValuePair<int, IDatabaseFix>(8, new ActiveTunesBindingsFixer());
                yield return new KeyValuePair<int, IDatabaseFix>(9, new DatabaseFix(Scripts.Storage_20120921));
                yield return new KeyValuePair<int, IDatabaseFix>(10, new TemplatesCreation.PoliciesWithoutTemplatesFix(InternalDbType.Storage, 10, 8));
                yield return new KeyValuePair<int, IDatabaseFix>(11, new ActiveTunesLogicalColumnsFixer());
                yield return new KeyValuePair<int, IDatabaseFix>(12, new DatabaseFix(Scripts.Storage_20140214));
                yield return new KeyValuePair<int, IDatabaseFix>(13, new DatabaseFix(Scripts.Storage_20140508));
            }
        }

        private class DatabaseFix : IDatabaseFix
        {
            private readonly string _command;

            public DatabaseFix(string command)
            {
                if (command == null) throw new ArgumentNullException("command");
                _command = command;
            }

            /// <summary>
            /// Runs the whole script text in one ExecuteNonQuery under a transaction, so a failure
            /// part-way through rolls back all of this script while earlier patches stay committed.
            /// This class does not itself write the version row.
            /// </summary>
            public void Apply(IDbConnection connection)
            {
                if (connection == null) throw new ArgumentNullException("connection");

                var transaction = connection.BeginTransaction();
                try
                {
                    var command = connection.CreateCommand();
                    command.Transaction = transaction;

                    command.CommandText = _command;
                    command.ExecuteNonQuery();

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        #endregion

        #region Controller Database

        public static IEnumerable<KeyValuePair<int, IDatabaseFix>> ControllerUpgrades
        {
            get
            {
                yield return new KeyValuePair<int, IDatabaseFix>(2, new DatabaseFix(Scripts.Controller_20100826));
                yield return new KeyValuePair<int, IDatabaseFix>(3, new DatabaseFix(Scripts.Controller_20101026));
                yield return new KeyValuePair<int, IDatabaseFix>(4, new DatabaseFix(Scripts.Controller_20110505));
                yield return new KeyValuePair<int, IDatabaseFix>(5, new DatabaseFix(Scripts.Controller_20110518));
            }
        }

        #endregion

        #region Journal Database

        public static IEnumerable<KeyValuePair<int, IDatabaseFix>> JournalUpgrades
        {
            get
            {
                yield return new KeyValuePair<int, IDatabaseFix>(2, new DatabaseFix(Scripts.Journal_20110120));
                yield return new KeyValuePair<int, IDatabaseFix>(3, new DatabaseFix(Scripts.Journal_20110216));
            }
        }

        #endregion

        #region Schedule Database

        public static IEnumerable<KeyValuePair<int, IDatabaseFix>> ScheduleUpgrades
        {
            get
            {
                yield return new KeyValuePair<int, IDatabaseFix>(2, new DatabaseFix(Scripts.Schedule_20100830));
                yield return new KeyValuePair<int, IDatabaseFix>(3, new DatabaseFix(Scripts.Schedule_20110119));
                // The key is also passed to the fixer, which writes it as the new version in the
                // same transaction as its data rewrite, so on the next run the version filter
                // skips this entry.
                yield return new KeyValuePair<int, IDatabaseFix>(4, new JobEntryTemplatesFixer(4, new JobEntryTemplatesFixer.AssemblyBinder("QuaveRen.Server.Extensibility", "QuaveRen.Server.Core")));
                yield return new KeyValuePair<int, IDatabaseFix>(5, new JobEntryTemplatesFixer(5, new JobEntryTemplatesFixer.AssemblyBinder("QuaveRen.Server", "QuaveRen.Server.Core")));
                yield return new KeyValuePair<int, IDatabaseFix>(6, new DatabaseFix(Scripts.Schedule_20120730));
                yield return new KeyValuePair<int, IDatabaseFix>(7, new DatabaseFix(Scripts.Schedule_20120925));
                yield return new KeyValuePair<int, IDatabaseFix>(8, new TemplatesCreation.PoliciesWithoutTemplatesFix(InternalDbType.Schedule, 10, 8));
                // Maps an old full type name to its replacement. The key 9 fixer uses this map to
                // rewrite serialized job templates that still refer to the old type.
                var types = new Dictionary<string, string>
                {
                    { "QuaveRen.Server.Implementation.ReportType", "QuaveRen.Server.Implementation.ReportEngineType" }
                };
                yield return new KeyValuePair<int, IDatabaseFix>(9, new JobEntryTemplatesFixer(9, new JobEntryTemplatesFixer.TypeBinder(types)));
            }
        }

        #endregion
    }
}
