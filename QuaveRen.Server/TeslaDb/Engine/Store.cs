/*
 * Keeps documents in a SQLite file across five tables: the current record of each id, every
 * written version in revisions, content blobs by id and version, collection names, and key/value
 * settings. The constructor opens the file, or recreates it, and makes sure the tables exist. The
 * Load methods turn rows back into records or lists. The write methods each run their statements
 * directly on the one connection, so a caller wanting them atomic wraps them in the transaction
 * from Begin. All statements go through Command, which binds alternating name/value parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace TeslaDb.Engine
{
    /// <summary>
    /// The database file (SQLite): current documents, every version of each, content blobs by
    /// version, the collection names and a few settings. Used only under the engine's lock.
    /// </summary>
    internal sealed class Store : IDisposable
    {
        private readonly SQLiteConnection _connection;

        public Store(string path, bool createNew)
        {
            // With createNew any existing file is removed first, so the CREATE statements below
            // start from empty tables.
            if (createNew && File.Exists(path))
                File.Delete(path);
            // GetFullPath resolves a bare file name against the current directory; CreateDirectory
            // does nothing when the folder already exists.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // FailIfMissing false lets SQLite create the file; BusyTimeout makes a statement wait
            // up to 30 seconds on a locked file before it fails.
            var builder = new SQLiteConnectionStringBuilder { DataSource = path, FailIfMissing = false, BusyTimeout = 30000 };
            _connection = new SQLiteConnection(builder.ConnectionString);
            _connection.Open();
            // IF NOT EXISTS keeps data when an existing file is reopened. Ids and collection names
            // use COLLATE NOCASE, so "Doc1" and "doc1" are the same key. The (id, version) keys
            // make rewriting a version replace its row.
            Execute(@"
CREATE TABLE IF NOT EXISTS documents (id TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, seq INTEGER NOT NULL, collection TEXT NOT NULL COLLATE NOCASE,
  version INTEGER NOT NULL, json TEXT NOT NULL, acl TEXT, status INTEGER NOT NULL, created INTEGER NOT NULL, created_by TEXT,
  modified INTEGER NOT NULL, modified_by TEXT, comment TEXT);
CREATE TABLE IF NOT EXISTS revisions (id TEXT NOT NULL COLLATE NOCASE, version INTEGER NOT NULL, json TEXT NOT NULL, status INTEGER NOT NULL,
  modified INTEGER NOT NULL, modified_by TEXT, comment TEXT, PRIMARY KEY (id, version));
CREATE TABLE IF NOT EXISTS contents (id TEXT NOT NULL COLLATE NOCASE, version INTEGER NOT NULL, data BLOB NOT NULL, PRIMARY KEY (id, version));
CREATE TABLE IF NOT EXISTS collections (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS meta (key TEXT NOT NULL PRIMARY KEY, value TEXT);");
        }

        public List<DocRecord> LoadDocuments()
        {
            var result = new List<DocRecord>();
            // Rows come back in ascending seq order.
            using (var cmd = Command("SELECT id, seq, collection, version, json, acl, status, created, created_by, modified, modified_by, comment FROM documents ORDER BY seq"))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Nullable text columns become null. Dates are stored as ticks and rebuilt
                    // with Local kind, whatever kind they had when written.
                    result.Add(new DocRecord
                    {
                        Id = reader.GetString(0),
                        Seq = reader.GetInt64(1),
                        Collection = reader.GetString(2),
                        Version = reader.GetInt32(3),
                        Json = reader.GetString(4),
                        Acl = Json.ReadAcl(reader.IsDBNull(5) ? null : reader.GetString(5)),
                        Status = (Common.DocumentStatus)reader.GetInt32(6),
                        Created = new DateTime(reader.GetInt64(7), DateTimeKind.Local),
                        CreatedBy = reader.IsDBNull(8) ? null : reader.GetString(8),
                        Modified = new DateTime(reader.GetInt64(9), DateTimeKind.Local),
                        ModifiedBy = reader.IsDBNull(10) ? null : reader.GetString(10),
                        Comment = reader.IsDBNull(11) ? null : reader.GetString(11)
                    });
                }
            }
            return result;
        }

        public List<string> LoadCollections()
        {
            var result = new List<string>();
            using (var cmd = Command("SELECT name FROM collections"))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }

        public Dictionary<string, string> LoadMeta()
        {
            var result = new Dictionary<string, string>();
            using (var cmd = Command("SELECT key, value FROM meta"))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) result[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
            return result;
        }

        /// <summary>The stored versions of a document other than its current one, oldest first.</summary>
        public List<DocRecord> LoadRevisions(DocRecord current)
        {
            var result = new List<DocRecord>();
            // Reads every revisions row for the id, ascending by version.
            using (var cmd = Command("SELECT version, json, status, modified, modified_by, comment FROM revisions WHERE id = @id ORDER BY version", "@id", current.Id))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Starting from a copy of the current record carries its id, seq, collection,
                    // ACL and creation fields into each version; only the per-version columns are
                    // overwritten.
                    var record = current.Copy();
                    record.Version = reader.GetInt32(0);
                    record.Json = reader.GetString(1);
                    record.Status = (Common.DocumentStatus)reader.GetInt32(2);
                    record.Modified = new DateTime(reader.GetInt64(3), DateTimeKind.Local);
                    record.ModifiedBy = reader.IsDBNull(4) ? null : reader.GetString(4);
                    record.Comment = reader.IsDBNull(5) ? null : reader.GetString(5);
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>The content of the version: the last one stored at or before it; null when none.</summary>
        public byte[] LoadContent(string id, int version)
        {
            // Example: with blobs stored at versions 1 and 3, asking for version 2 returns version
            // 1's blob and version 5 returns version 3's. With no matching row, ExecuteScalar
            // gives null and the cast yields null.
            using (var cmd = Command("SELECT data FROM contents WHERE id = @id AND version <= @version ORDER BY version DESC LIMIT 1", "@id", id, "@version", version))
                return cmd.ExecuteScalar() as byte[];
        }

        /// <summary>
        /// SQLite transactions belong to the connection, so statements run through this store until
        /// commit or rollback fall inside it.
        /// </summary>
        public SQLiteTransaction Begin() => _connection.BeginTransaction();

        public void WriteDocument(DocRecord r, byte[] content)
        {
            // Replaces the current row for the id, including its seq and creation fields, with the
            // record's values.
            Run(@"INSERT OR REPLACE INTO documents (id, seq, collection, version, json, acl, status, created, created_by, modified, modified_by, comment)
VALUES (@id, @seq, @collection, @version, @json, @acl, @status, @created, @created_by, @modified, @modified_by, @comment)",
                "@id", r.Id, "@seq", r.Seq, "@collection", r.Collection, "@version", r.Version, "@json", r.Json, "@acl", Json.WriteAcl(r.Acl),
                "@status", (int)r.Status, "@created", r.Created.Ticks, "@created_by", r.CreatedBy, "@modified", r.Modified.Ticks,
                "@modified_by", r.ModifiedBy, "@comment", r.Comment);
            // Every written version is also added to the history, so revisions holds the current
            // version as well.
            Run(@"INSERT OR REPLACE INTO revisions (id, version, json, status, modified, modified_by, comment)
VALUES (@id, @version, @json, @status, @modified, @modified_by, @comment)",
                "@id", r.Id, "@version", r.Version, "@json", r.Json, "@status", (int)r.Status, "@modified", r.Modified.Ticks,
                "@modified_by", r.ModifiedBy, "@comment", r.Comment);
            // Without new content no row is written, and LoadContent for this version falls back
            // to the latest earlier blob.
            if (content != null)
                Run("INSERT OR REPLACE INTO contents (id, version, data) VALUES (@id, @version, @data)", "@id", r.Id, "@version", r.Version, "@data", content);
        }

        /// <summary>
        /// Removes the document's rows from all three per-document tables; its collection entry is
        /// left alone.
        /// </summary>
        public void DeleteDocument(string id)
        {
            Run("DELETE FROM documents WHERE id = @id", "@id", id);
            Run("DELETE FROM revisions WHERE id = @id", "@id", id);
            Run("DELETE FROM contents WHERE id = @id", "@id", id);
        }

        /// <summary>
        /// Adding a name that already exists, in any letter case, is a no-op.
        /// </summary>
        public void AddCollection(string name) => Run("INSERT OR IGNORE INTO collections (name) VALUES (@name)", "@name", name);

        public void RemoveCollection(string name) => Run("DELETE FROM collections WHERE name = @name", "@name", name);

        public void WriteMeta(string key, string value) => Run("INSERT OR REPLACE INTO meta (key, value) VALUES (@key, @value)", "@key", key, "@value", value);

        public void Dispose() => _connection.Dispose();

        private void Execute(string sql)
        {
            using (var cmd = Command(sql)) cmd.ExecuteNonQuery();
        }

        private void Run(string sql, params object[] parameters)
        {
            using (var cmd = Command(sql, parameters)) cmd.ExecuteNonQuery();
        }

        private SQLiteCommand Command(string sql, params object[] parameters)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            // Parameters alternate name, value. A null value is bound as DBNull so it stores NULL.
            // An odd count throws when reading the missing value.
            for (var i = 0; i < parameters.Length; i += 2)
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            return cmd;
        }
    }
}
