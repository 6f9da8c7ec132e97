/*
 * Rewrites every binary-serialized blob in the JobEntryTemplate table so that it refers to types
 * that can be loaded now, then records a new schema version. Apply reads all ids and blobs into
 * memory and deserializes each blob through the supplied SerializationBinder. It then serializes
 * the object graph again, writes it back by id and sets DBVersion, all in one transaction that
 * rolls back on any error. The two nested binders do the redirection: one moves types from an old
 * assembly to a new one, and the other renames listed types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace QuaveRen.Server.Host.Upgrading
{
    internal sealed class JobEntryTemplatesFixer : IDatabaseFix
    {
        private const string ReadDataCommand = "SELECT Id, Data FROM [JobEntryTemplate]";
        private const string UpdateDataCommand = "UPDATE [JobEntryTemplate] SET [Data] = $data WHERE [Id] = $id";
        private const string UpdateVersionCommand = "UPDATE [DBVersion] SET [Version] = $version";
        private const int BufferSize = 1000000;

        private readonly int _dbVersion;
        private readonly SerializationBinder _binder;

        public JobEntryTemplatesFixer(int dbVersion, SerializationBinder binder)
        {
            if (binder == null) throw new ArgumentNullException("binder");
            _dbVersion = dbVersion;
            _binder = binder;
        }

        public void Apply(IDbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            var transaction = connection.BeginTransaction();
            try
            {
                var selectCommand = connection.CreateCommand();
                selectCommand.CommandText = ReadDataCommand;
                selectCommand.Transaction = transaction;
                // All rows are buffered, keyed by id, before any update runs. A repeated id makes
                // Add throw, and the whole transaction rolls back.
                var updateData = new Dictionary<int, byte[]>();
                var reader = selectCommand.ExecuteReader();
                var buffer = new byte[BufferSize];
                while (reader.Read())
                {
                    using (var stream = new MemoryStream())
                    {
                        long bufferPosition = 0;
                        int bytesRead;
                        // Reads column 1 in chunks of BufferSize at increasing offsets until zero
                        // bytes come back. A 2,500,000-byte blob is read as 1,000,000, 1,000,000
                        // and 500,000 bytes, then 0 ends the loop.
                        while ((bytesRead = (int)reader.GetBytes(1, bufferPosition, buffer, 0, BufferSize)) > 0)
                        {
                            stream.Write(buffer, 0, bytesRead);
                            bufferPosition += bytesRead;
                        }
                        updateData.Add(reader.GetInt32(0), stream.ToArray());
                    }
                }
                var updateDataCommand = connection.CreateCommand();
                updateDataCommand.CommandText = UpdateDataCommand;
                updateDataCommand.Transaction = transaction;
                var dataIdParameter = CreateParameter(updateDataCommand, "$id", DbType.Int32);
                var dataParameter = CreateParameter(updateDataCommand, "$data", DbType.Binary);
                foreach (var rowData in updateData)
                {
                    dataIdParameter.Value = rowData.Key;
                    dataParameter.Value = UpdateAssembly(rowData.Value);
                    updateDataCommand.ExecuteNonQuery();
                }
                var updateVersionCommand = connection.CreateCommand();
                updateVersionCommand.CommandText = UpdateVersionCommand;
                updateVersionCommand.Transaction = transaction;
                // The version is written in the same transaction as the data, so the blobs and the
                // version change together or not at all.
                var dataVersion = CreateParameter(updateVersionCommand, "$version", DbType.Int32);
                dataVersion.Value = _dbVersion;
                updateVersionCommand.ExecuteNonQuery();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        private static IDbDataParameter CreateParameter(IDbCommand command, string name, DbType type)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Only deserialization goes through the binder. It is cleared before serializing, so the
        /// new bytes record each object's actual runtime type and assembly. A null blob passes
        /// through as null.
        /// </summary>
        private byte[] UpdateAssembly(byte[] job)
        {
            if (job == null) return null;
            object deserializedJob;
            var formatter = new BinaryFormatter();
            formatter.Binder = _binder;
            using (var ms = new MemoryStream(job))
            {
                deserializedJob = formatter.Deserialize(ms);
            }
            formatter.Binder = null;
            using (var ms = new MemoryStream())
            {
                formatter.Serialize(ms, deserializedJob);
                return ms.ToArray();
            }
        }

        public sealed class AssemblyBinder : SerializationBinder
        {
            private readonly string _oldAssemblyName;
            private readonly string _newAssemblyName;

            public AssemblyBinder(string oldAssemblyName, string newAssemblyName)
            {
                if (string.IsNullOrEmpty(oldAssemblyName)) throw new ArgumentException("The old assembly name cannot be empty or null.", "oldAssemblyName");
                if (string.IsNullOrEmpty(newAssemblyName)) throw new ArgumentException("The new assembly name cannot be empty or null.", "newAssemblyName");
                _oldAssemblyName = oldAssemblyName;
                _newAssemblyName = newAssemblyName;
            }

            /// <summary>
            /// The assembly name from the stream is first stripped of version, culture and key, and
            /// the remaining simple name is tested with Contains against the old name. On a match,
            /// the type is looked up in the old assembly first and in the new one only if that
            /// fails. Otherwise the stream's own simple name is used. With old name
            /// "QuaveRen.Server", a stream name of "QuaveRen.Server.Core" also matches.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = null;
                var sharedAssemblyName = new AssemblyName(assemblyName);
                assemblyName = sharedAssemblyName.Name;
                if(assemblyName.Contains(_oldAssemblyName))
                {
                    type = Type.GetType(string.Format("{0}, {1}", typeName, _oldAssemblyName), false);
                    if(type == null)
                    {
                        assemblyName = _newAssemblyName;
                    }
                }
                // A type that cannot be found in the chosen assembly gives null rather than an
                // exception.
                return type ?? Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
            }
        }

        public sealed class TypeBinder : SerializationBinder
        {
            private readonly IDictionary<string, string> _types;

            public TypeBinder(IDictionary<string, string> types)
            {
                _types = types;
            }

            /// <summary>
            /// Renames a type only on an exact match of its full name in the dictionary, and keeps
            /// the stream's simple assembly name. For example, ReportType is looked up as
            /// ReportEngineType in the same assembly, while all other types bind unchanged.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var sharedAssemblyName = new AssemblyName(assemblyName);
                if (_types.ContainsKey(typeName))
                {
                    typeName = _types[typeName];
                }
                return Type.GetType(string.Format("{0}, {1}", typeName, sharedAssemblyName.Name));
            }
        }
    }
}
