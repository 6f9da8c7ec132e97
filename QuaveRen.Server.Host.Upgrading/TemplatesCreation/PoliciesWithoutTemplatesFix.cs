/*
 * Creates a shared policy template in the storage database for each policy read from the schedule
 * database that is not flagged for removal. In the old schedule schema it also links each policy
 * to its new template and rewrites its schedule and distribution blobs in the current serializer
 * format. Apply opens whichever of the two SQLite databases it was not given and decides from the
 * stored and target versions whether to run. It wraps the work in one storage transaction, plus
 * one schedule transaction for the old schema. ApplyPatch reads and fills the policies, then
 * inserts, links or deletes each one and stamps the new version, and both transactions commit or
 * roll back together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation
{
    internal class PoliciesWithoutTemplatesFix: IDatabaseFix
    {
        /// <summary>
        /// dbType names the database that the caller's connection belongs to. The two versions are
        /// targets, used both to decide whether to run and to stamp the database on success.
        /// </summary>
        public PoliciesWithoutTemplatesFix(InternalDbType dbType, int storagePatchedVersion, int schedulePatchedVersion)
        {
            _dbType = dbType;
            _storagePatchedVersion = storagePatchedVersion;
            _schedulePatchedVersion = schedulePatchedVersion;
        }

        public void Apply(IDbConnection connection)
        {
            // The given connection serves its own database. The other database gets a new
            // connection from its configured data source, which is closed after a successful run.
            var scheduleConnection = _dbType == InternalDbType.Schedule ? connection : new SQLiteConnection(DatabaseSettings.ScheduleDataSource);
            var storageConnection = _dbType == InternalDbType.Storage ? connection : new SQLiteConnection(DatabaseSettings.StorageDataSource);
            if (scheduleConnection.State != ConnectionState.Open)
            {
                scheduleConnection.Open();
            }
            if (storageConnection.State != ConnectionState.Open)
            {
                storageConnection.Open();
            }
            var scheduleDbVersion = DatabaseFixer.GetDbVersion(scheduleConnection);
            var storageDbVersion = DatabaseFixer.GetDbVersion(storageConnection);
            var scheduleDbIsOld = true;
            // A storage run goes ahead only when the schedule database is already at its target
            // and storage is below its target. It then reads policies in the new schema and writes
            // only to storage. A schedule run goes ahead only while the schedule database is below
            // its target, and it treats that database as the old schema. For example, with a
            // schedule target of 5 and a storage target of 3, a storage run that sees schedule 5
            // and storage 2 proceeds, but it returns if schedule is 4.
            switch (_dbType)
            {
                case InternalDbType.Storage:
                    if (scheduleDbVersion >= _schedulePatchedVersion && storageDbVersion < _storagePatchedVersion)
                    {
                        scheduleDbIsOld = false;
                    }
                    else
                    {
                        return;
                    }
                    break;
                case InternalDbType.Schedule:
                    if (scheduleDbVersion >= _schedulePatchedVersion)
                    {
                        return;
                    }
                    break;
                case InternalDbType.Security:
                default:
                    throw new ArgumentException("This scenario of fixing DBs is not possible.");
            }
            // The transactions are kept in fields because the insert, update and delete helpers
            // attach them to their commands. The schedule transaction exists only for the old
            // schema.
            _storageTransaction = storageConnection.BeginTransaction();
            if (scheduleDbIsOld)
            {
                _scheduleTransaction = scheduleConnection.BeginTransaction();
            }
            try
            {
                ApplyPatch(scheduleConnection, storageConnection, scheduleDbIsOld);
                _storageTransaction.Commit();
                if (scheduleDbIsOld)
                {
                    _scheduleTransaction.Commit();
                }
            }
            catch
            {
                _storageTransaction.Rollback();
                if (scheduleDbIsOld)
                {
                    _scheduleTransaction.Rollback();
                }
                throw;
            }
            // Only the connection this method opened itself is closed. The caller's connection
            // stays open.
            if (_dbType == InternalDbType.Storage)
            {
                scheduleConnection.Close();
            }
            if (_dbType == InternalDbType.Schedule)
            {
                storageConnection.Close();
            }
        }

        /// <summary>
        /// All policies are read and filled before any write, the first template id is taken once
        /// from the storage sequence, and the version is stamped last inside the same transaction.
        /// </summary>
        private void ApplyPatch(IDbConnection scheduleConnection, IDbConnection storageConnection, bool scheduleDbIsOld)
        {
            if (scheduleConnection == null)
            {
                throw new ArgumentNullException("scheduleConnection");
            }
            if (storageConnection == null)
            {
                throw new ArgumentNullException("storageConnection");
            }
            var policies = GetPolicies(scheduleConnection, scheduleDbIsOld);
            FillPolicyInfos(scheduleConnection, policies, scheduleDbIsOld);
            var idForNextTemplate = GetNewRowIdForTemplate(storageConnection);
            // In the old schema, template ids come from the loop index, so a removed policy leaves
            // its id unused. For example, with a next id of 8, the third policy gets 10. In the
            // new schema, the id already stored on the policy is used.
            for (var i = 0; i < policies.Count; i++)
            {
                var policy = policies[i];
                if (policy.ShouldBeRemoved)
                {
                    DeletePolicy(scheduleConnection, policy);
                    continue;
                }
                if (scheduleDbIsOld)
                {
                    policy.SharedPolicyTemplateId = idForNextTemplate + i;
                }
                InsertTemplate(storageConnection, policy);
                if (scheduleDbIsOld)
                {
                    UpdatePolicy(scheduleConnection, policy);
                }
            }
            // Only the database this fix was run for has its version stamped.
            if (_dbType == InternalDbType.Storage)
            {
                UpdateDbVersion(storageConnection, _storagePatchedVersion, _storageTransaction);
            }
            if (scheduleDbIsOld && _dbType == InternalDbType.Schedule)
            {
                UpdateDbVersion(scheduleConnection, _schedulePatchedVersion, _scheduleTransaction);
            }
        }

        /// <summary>
        /// Builds a template from the policy's extracted settings and inserts it under the policy's
        /// SharedPolicyTemplateId. The name and description are formatted from the policy name.
        /// </summary>
        private void InsertTemplate(IDbConnection storageConnection, PolicyInfo policy)
        {
            var name = string.Format(SR.PoliciesWithoutTemplatesFix_TemplateForPolicyName, policy.Name);
            var description = string.Format(SR.PoliciesWithoutTemplatesFix_TemplateForPolicyDesc, policy.Name);
            var template = new SharedPolicyTemplateData()
            {
                CachePolicy = policy.CachePolicy,
                RenderingFormat = policy.RenderFormat,
                DistributionMethod = policy.Distribution,
                RecurrenceSet = policy.RecurrenceSet
            };
            //ARS 4.0 serialized StartDate with too much ticks
            //We have to fix it manually to avoid serialization exception
            if (template.RecurrenceSet != null)
            {
                var startDate = template.RecurrenceSet.StartDate;
                // Truncates to whole seconds. For example, 12:00:00.1234567 becomes 12:00:00. A
                // policy with no schedule is left without one.
                template.RecurrenceSet.StartDate = startDate.AddTicks(-(startDate.Ticks % TimeSpan.TicksPerSecond));
            }
            using (var stream = new MemoryStream())
            {
                SharedPolicyTemplateDataSerializer.Serialize(template, stream);
                // The stream is rewound after serialising because ReadToEnd copies from the
                // current position.
                stream.Seek(0, SeekOrigin.Begin);
                var ptCommand = storageConnection.CreateCommand();
                ptCommand.Transaction = _storageTransaction;
                // The insert is positional, so the values must follow the table's column order:
                // id, name, description, created date, creator, modified date, modifier and data.
                // The one $currentDate parameter fills both dates.
                ptCommand.CommandText = string.Format("INSERT INTO [SharedPolicyTemplate] VALUES ('{0}', $name, $description, $currentDate, '" + AuthorName + "', $currentDate, '" + AuthorName + "', $data)", policy.SharedPolicyTemplateId);
                AddParameter(ptCommand, "$name", DbType.String, name);
                AddParameter(ptCommand, "$description", DbType.String, description);
                AddParameter(ptCommand, "$currentDate", DbType.DateTime, DateTime.Now);
                AddParameter(ptCommand, "$data", DbType.Binary, ReadToEnd(stream));
                ptCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The old schema selects only Type 0 policies that have no template yet. The new schema
        /// selects all Type 0 policies together with their existing template id. Nullable id
        /// columns go through ParseIntSafe, but in the new schema the template id must parse as an
        /// integer or int.Parse throws.
        /// </summary>
        private static List<PolicyInfo> GetPolicies(IDbConnection scheduleConnection, bool scheduleDbIsOld)
        {
            var foundPolicies = new List<PolicyInfo>();
            var policyCommand = scheduleConnection.CreateCommand();
            var scheduleCommandText = scheduleDbIsOld
                                          ? "SELECT [{0}],[{1}],[{2}],[{3}],[{4}],[{5}] FROM [Policy] WHERE [{6}] is null AND [Type]=0"
                                          : "SELECT [{0}],[{1}],[{2}],[{3}],[{4}],[{5}],[{6}] FROM [Policy] WHERE [Type]=0";
            policyCommand.CommandText = string.Format(scheduleCommandText, PolicyColumnNames.Id, PolicyColumnNames.Name, PolicyColumnNames.Schedule,
                PolicyColumnNames.Distribution, PolicyColumnNames.CachePolicy, PolicyColumnNames.JobEntryTemplate, PolicyColumnNames.SharedPolicyTemplate);
            using (var policyReader = policyCommand.ExecuteReader())
            {
                while (policyReader.Read())
                {
                    foundPolicies.Add(new PolicyInfo
                    {
                        Id = (Guid)policyReader[PolicyColumnNames.Id],
                        Name = (string)policyReader[PolicyColumnNames.Name],
                        ScheduleId = ParseIntSafe(policyReader[PolicyColumnNames.Schedule]),
                        DistributionId = ParseIntSafe(policyReader[PolicyColumnNames.Distribution]),
                        CachePolicyId = ParseIntSafe(policyReader[PolicyColumnNames.CachePolicy]),
                        JobEntryTemplateId = ParseIntSafe(policyReader[PolicyColumnNames.JobEntryTemplate]),
                        SharedPolicyTemplateId = scheduleDbIsOld ? 0 : int.Parse(policyReader[PolicyColumnNames.SharedPolicyTemplate].ToString())
                    });
                }
            }
            return foundPolicies;
        }

        /// <summary>
        /// Policies flagged for removal are skipped, so the rows they refer to are never read.
        /// </summary>
        private static void FillPolicyInfos(IDbConnection scheduleConnection, IEnumerable<PolicyInfo> foundPolicies, bool scheduleDbIsOld)
        {
            foreach (var policy in foundPolicies.Where(policy => !policy.ShouldBeRemoved))
            {
                policy.CachePolicy = ExtractCachePolicy(scheduleConnection, policy.CachePolicyId);
                policy.Distribution = ExtractDistribution(scheduleConnection, policy.DistributionId, scheduleDbIsOld);
                policy.RecurrenceSet = ExtractSchedule(scheduleConnection, policy.ScheduleId, scheduleDbIsOld);
                policy.RenderFormat = ExtractRenderingFormat(scheduleConnection, policy.JobEntryTemplateId);
            }
        }

        /// <summary>
        /// Reads the cache policy's expiration appendage, stored as ticks. For example, 36000000000
        /// becomes a one-hour TimeSpan. A missing id, or a value that does not parse as a long,
        /// yields null.
        /// </summary>
        private static CachePolicy ExtractCachePolicy(IDbConnection scheduleConnection, int? cachePolicyId)
        {
            if (!cachePolicyId.HasValue)
            {
                return null;
            }
            var command = scheduleConnection.CreateCommand();
            command.CommandText = string.Format("SELECT [AbsoluteExpirationAppendage] FROM [CachePolicy] WHERE Id={0}", cachePolicyId.Value);
            using (var reader = command.ExecuteReader())
            {
                reader.Read();
                var absoluteExpirationAppendageTicks = ParseLongSafe(reader.GetValue(0));
                return absoluteExpirationAppendageTicks.HasValue
                           ? new CachePolicy { AbsoluteExpirationAppendage = TimeSpan.FromTicks(absoluteExpirationAppendageTicks.Value) }
                           : null;
            }
        }

        /// <summary>
        /// The old schema stores the RecurrenceSet as data-contract XML of the SchedulingFake type,
        /// which is then converted to the current type. The new schema is read with
        /// RecurrenceSetSerializer. A missing id, a missing row or an empty blob gives null.
        /// </summary>
        private static RecurrenceSet ExtractSchedule(IDbConnection scheduleConnection, int? policyScheduleId, bool scheduleDbIsOld)
        {
            if (!policyScheduleId.HasValue)
            {
                return null;
            }
            var stream = ReadImage(scheduleConnection, string.Format("SELECT [RecurrenceSet] FROM [Schedule] WHERE Id={0}", policyScheduleId.Value));
            if (stream == null || stream.Length == 0)
            {
                return null;
            }
            if (scheduleDbIsOld)
            {
                var oldSerializer = new DataContractSerializer(typeof (SchedulingFake.RecurrenceSet));
                return AuxiliaryConverter.ConvertRecurrenceSet((SchedulingFake.RecurrenceSet) oldSerializer.ReadObject(stream));
            }
            return RecurrenceSetSerializer.Deserialize(stream.ToArray());
        }

        /// <summary>
        /// In the old schema, Methods holds a data-contract array and only its first element is
        /// converted. In the new schema, Methods holds a single serialised method. A missing id, a
        /// missing row or an empty blob gives null.
        /// </summary>
        private static DistributionMethod ExtractDistribution(IDbConnection scheduleConnection, int? policyDistributionId, bool scheduleDbIsOld)
        {
            if (!policyDistributionId.HasValue)
            {
                return null;
            }
            var stream = ReadImage(scheduleConnection, string.Format("SELECT [Methods] FROM [Distribution] WHERE Id={0}", policyDistributionId.Value));
            if (stream == null || stream.Length == 0)
            {
                return null;
            }
            if (scheduleDbIsOld)
            {
                var oldSerializer = new DataContractSerializer(typeof (SchedulingFake.DistributionMethod[]));
                return AuxiliaryConverter.ConvertDistribution(((SchedulingFake.DistributionMethod[]) oldSerializer.ReadObject(stream))[0]);
            }
            return DistributionMethodSerializer.Deserialize(stream.ToArray());
        }

        /// <summary>
        /// Deserialises the job stored in the template, with BinaryBinder redirecting its types. If
        /// the first task is a RenderReportTask, its Extension is returned. Any other job gives an
        /// empty string, while a policy with no template gives null.
        /// </summary>
        private static string ExtractRenderingFormat(IDbConnection scheduleConnection, int? jobEntryTemplateId)
        {
            if (!jobEntryTemplateId.HasValue)
            {
                return null;
            }
            var stream = ReadImage(scheduleConnection, string.Format("SELECT [Data] FROM [JobEntryTemplate] WHERE Id={0}", jobEntryTemplateId.Value));
            var formatter = new BinaryFormatter { Binder = new BinaryBinder() };
            var foundObject = formatter.Deserialize(stream);
            var foundJob = foundObject as Job;
            if (foundJob != null && foundJob.Tasks.Any() && (foundJob.Tasks.First() is RenderReportTask))
            {
                return ((RenderReportTask) foundJob.Tasks.First()).Extension;
            }
            return string.Empty;
        }

        /// <summary>
        /// Links the policy to its new template, then rewrites its distribution (when present) and
        /// its schedule in the current format. Every write runs under the schedule transaction, and
        /// ApplyPatch calls this only for the old schema.
        /// </summary>
        private void UpdatePolicy(IDbConnection scheduleConnection, PolicyInfo policy)
        {
            var policyUpdateCommand = scheduleConnection.CreateCommand();
            policyUpdateCommand.Transaction = _scheduleTransaction;
            policyUpdateCommand.CommandText = string.Format("UPDATE [Policy] SET [{1}] = '{0}' WHERE [Id] = $PolicyGuid", policy.SharedPolicyTemplateId, PolicyColumnNames.SharedPolicyTemplate);
            AddParameter(policyUpdateCommand, "$PolicyGuid", DbType.Guid, policy.Id);
            policyUpdateCommand.ExecuteNonQuery();
            if (policy.Distribution != null)
            {
                UpdatePolicyDistribution(scheduleConnection, policy);
            }
            UpdatePolicySchedule(scheduleConnection, policy);
        }

        /// <summary>
        /// Removes a policy that ShouldBeRemoved flagged. No template is created for it.
        /// </summary>
        private void DeletePolicy(IDbConnection scheduleConnection, PolicyInfo policy)
        {
            var deleteCommand = scheduleConnection.CreateCommand();
            deleteCommand.Transaction = _scheduleTransaction;
            deleteCommand.CommandText = "DELETE FROM [Policy] WHERE [Id] = $PolicyGuid";
            AddParameter(deleteCommand, "$PolicyGuid", DbType.Guid, policy.Id);
            deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the schedule back under the policy's own schedule id in the new serializer
        /// format. Policies without a schedule are left as they are.
        /// </summary>
        private void UpdatePolicySchedule(IDbConnection scheduleConnection, PolicyInfo policy)
        {
            if (policy.RecurrenceSet == null)
            {
                return;
            }
            var serializedSchedule = RecurrenceSetSerializer.Serialize(policy.RecurrenceSet);
            var scheduleCommand = scheduleConnection.CreateCommand();
            scheduleCommand.Transaction = _scheduleTransaction;
            scheduleCommand.CommandText = string.Format("UPDATE [Schedule] SET [RecurrenceSet] = $data WHERE [Id] = '{0}'", policy.ScheduleId);
            AddParameter(scheduleCommand, "$data", DbType.Binary, serializedSchedule);
            scheduleCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the stored methods blob with the single distribution method serialised in the
        /// current format.
        /// </summary>
        private void UpdatePolicyDistribution(IDbConnection scheduleConnection, PolicyInfo policy)
        {
            var distributionCommand = scheduleConnection.CreateCommand();
            distributionCommand.Transaction = _scheduleTransaction;
            distributionCommand.CommandText = string.Format("UPDATE [Distribution] SET [Methods] = $data WHERE [Id] = '{0}'", policy.DistributionId);
            AddParameter(distributionCommand, "$data", DbType.Binary, DistributionMethodSerializer.Serialize(policy.Distribution));
            distributionCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Holds one row of the Policy table plus the objects extracted for it. The four nullable
        /// ids come from ParseIntSafe.
        /// </summary>
        private class PolicyInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public int? ScheduleId { get; set; }
            public int? CachePolicyId { get; set; }
            public int? DistributionId { get; set; }
            public int? JobEntryTemplateId { get; set; }
            public int SharedPolicyTemplateId { get; set; }
            public string RenderFormat { get; set; }
            public DistributionMethod Distribution { get; set; }
            public RecurrenceSet RecurrenceSet { get; set; }
            public CachePolicy CachePolicy { get; set; }

            /// <summary>
            /// A cache policy id or job entry template id of -1 marks the policy for deletion
            /// instead of template creation.
            /// </summary>
            public bool ShouldBeRemoved
            {
                get
                {
                    return CachePolicyId == -1 || JobEntryTemplateId == -1;
                }
            }
        }

        /// <summary>
        /// These column names are shared by the select and update statements, so the queries and
        /// the reader lookups stay in step.
        /// </summary>
        private static class PolicyColumnNames
        {
            internal const string Id = "Id";
            internal const string Name = "Name";
            internal const string Schedule = "ScheduleId";
            internal const string Distribution = "DistributionId";
            internal const string CachePolicy = "CachePolicyId";
            internal const string JobEntryTemplate = "JobEntryTemplateId";
            internal const string SharedPolicyTemplate = "SharedPolicyTemplateId";
        }

        /// <summary>
        /// Redirects the types named in a serialised job to types in the JobEntryTemplateFake
        /// namespace of the Host assembly, so jobs written under other assembly and namespace names
        /// can be read.
        /// </summary>
        private class BinaryBinder : SerializationBinder
        {
            private readonly Dictionary<string, string> _changeAssemblyNames = new Dictionary<string, string>
                                                                                   {
                                                                                       {"QuaveRen.Server.Core", "QuaveRen.Server.Host"},
                                                                                       {"QuaveRen.Server.Extensibility", "QuaveRen.Server.Host"}
                                                                                   };
            private readonly Dictionary<string, string> _changeTypeNames = new Dictionary<string, string>
                                                                               {
                                                                                   {
                                                                                       "QuaveRen.Server.Implementation",
                                                                                       "QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake"
                                                                                       },
                                                                                   {
                                                                                       "QuaveRen.Server.Execution",
                                                                                       "QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake"
                                                                                       }
                                                                               };

            /// <summary>
            /// Keeps only the simple assembly name and applies each replacement as a substring
            /// replace. For example, assembly QuaveRen.Server.Core becomes QuaveRen.Server.Host,
            /// and type QuaveRen.Server.Execution.X becomes
            /// QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake.X. The result
            /// is then resolved with Type.GetType.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var shortAssemblyName = new AssemblyName(assemblyName);
                assemblyName = _changeAssemblyNames.Aggregate(shortAssemblyName.Name, (current, changeAssemblyName) => current.Replace(changeAssemblyName.Key, changeAssemblyName.Value));
                typeName = _changeTypeNames.Aggregate(typeName, (current, changeTypeName) => current.Replace(changeTypeName.Key, changeTypeName.Value));
                var fullAssemblyName = String.Format("{0}, {1}", typeName, assemblyName);
                return Type.GetType(fullAssemblyName);
            }
        }

        private static void AddParameter(IDbCommand command, string name, DbType type, object paramValue)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = paramValue;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Reads the first column of the first row as a blob in BufferSize chunks through GetBytes,
        /// moving the offset on until nothing more is read. For example, a 250000-byte value
        /// arrives as 102400, 102400 and 45200 bytes. It returns null when there are no rows,
        /// throws if the column is not binary, and returns the stream rewound to the start.
        /// </summary>
        private static MemoryStream ReadImage(IDbConnection scheduleConnection, string commandText)
        {
            var bytes = new byte[BufferSize];
            var command = scheduleConnection.CreateCommand();
            command.CommandText = commandText;
            using (var reader = command.ExecuteReader())
            {
                var hasRows = reader.Read();
                if (!hasRows)
                {
                    return null;
                }

                if (reader.GetFieldType(0) != typeof(byte[]))
                {
                    throw new ArgumentException("Command commandText should return binary data.");
                }

                var result = new MemoryStream();
                long offset = 0;
                while (true)
                {
                    var bytesRead = (int)reader.GetBytes(0, offset, bytes, 0, BufferSize);
                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    result.Write(bytes, 0, bytesRead);
                    offset += bytesRead;
                }

                result.Seek(0, SeekOrigin.Begin);
                return result;
            }
        }

        /// <summary>
        /// The version is joined into the SQL as an integer, and the statement sets every row of
        /// DBVersion.
        /// </summary>
        private static void UpdateDbVersion(IDbConnection connection, int versionDb, IDbTransaction transaction)
        {
            var dbVersionUpdateCommand = connection.CreateCommand();
            dbVersionUpdateCommand.Transaction = transaction;
            dbVersionUpdateCommand.CommandText = "UPDATE [DBVersion] SET [Version] = " + versionDb;
            dbVersionUpdateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// The next id comes from SQLite's AUTOINCREMENT counter for SharedPolicyTemplate, so a
        /// stored seq of 12 gives 13. With no sequence row, as before any row has been inserted
        /// into the table, numbering starts at 1.
        /// </summary>
        private static int GetNewRowIdForTemplate(IDbConnection storageConnection)
        {
            var idForNextTemplate = 1;
            var command = storageConnection.CreateCommand();
            command.CommandText = string.Format("SELECT seq FROM SQLITE_SEQUENCE WHERE name = 'SharedPolicyTemplate'");
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    idForNextTemplate = reader.GetInt32(0) + 1;
                }
            }
            return idForNextTemplate;
        }

        /// <summary>
        /// Returns null for null, DBNull, empty or non-integer values, so a missing id never
        /// throws. A stored -1 passes through and sets ShouldBeRemoved.
        /// </summary>
        private static int? ParseIntSafe(object record)
        {
            if (record == null || record == DBNull.Value)
            {
                return null;
            }
            var str = record.ToString();
            if (String.IsNullOrEmpty(str))
            {
                return null;
            }
            int id;
            if (!Int32.TryParse(str, out id))
            {
                return null;
            }
            return id;
        }

        /// <summary>
        /// Follows the same rules as ParseIntSafe, but for 64-bit values such as tick counts.
        /// </summary>
        private static long? ParseLongSafe(object record)
        {
            if (record == null || record == DBNull.Value)
            {
                return null;
            }
            var str = record.ToString();
            if (String.IsNullOrEmpty(str))
            {
                return null;
            }
            long id;
            if (!Int64.TryParse(str, out id))
            {
                return null;
            }
            return id;
        }

        /// <summary>
        /// Copies from the stream's current position to its end in 64 KiB chunks and returns the
        /// bytes.
        /// </summary>
        protected static byte[] ReadToEnd(Stream stream)
        {
            using (var result = new MemoryStream())
            {
                var buffer = new byte[65536];
                var bytes = stream.Read(buffer, 0, 65536);
                while (bytes > 0)
                {
                    result.Write(buffer, 0, bytes);
                    bytes = stream.Read(buffer, 0, 65536);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// This name is written as both creator and modifier of each inserted template.
        /// </summary>
        private const string AuthorName = "GrapeCity Inc.";
        private const int BufferSize = 102400; //(k) = 100Kb 
        private readonly InternalDbType _dbType;
        /// <summary>
        /// Apply sets these before ApplyPatch runs. The schedule transaction stays unset unless the
        /// schedule schema is old.
        /// </summary>
        private IDbTransaction _storageTransaction;
        private IDbTransaction _scheduleTransaction;
        private readonly int _storagePatchedVersion;
        private readonly int _schedulePatchedVersion;
    }
}
