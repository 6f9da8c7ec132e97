using System;
using System.Collections.Generic;

namespace TeslaDb.Engine
{
    /// <summary>
    /// The pending writes of a session (shared by its impersonated views): an ordered list of
    /// operations plus the state they leave, which reads see over the committed state.
    /// </summary>
    internal sealed class UnitOfWork
    {
        public List<Action<Store>> Writes = new List<Action<Store>>();
        public List<Action<DocumentEngine>> Applies = new List<Action<DocumentEngine>>();

        /// <summary>Documents written by this unit of work; null marks a deleted one.</summary>
        public Dictionary<string, DocRecord> Changed = new Dictionary<string, DocRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Content written by this unit of work, by id and version.</summary>
        public Dictionary<string, byte[]> Contents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The committed record of each document when this unit of work first wrote it.</summary>
        public Dictionary<string, DocRecord> Bases = new Dictionary<string, DocRecord>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Meta = new Dictionary<string, string>();

        public bool IsEmpty => Writes.Count == 0;

        public static string ContentKey(string id, int version) => id + "|" + version;

        public Savepoint Mark() => new Savepoint
        {
            Count = Writes.Count,
            Changed = new Dictionary<string, DocRecord>(Changed, StringComparer.OrdinalIgnoreCase),
            Contents = new Dictionary<string, byte[]>(Contents, StringComparer.OrdinalIgnoreCase),
            Bases = new Dictionary<string, DocRecord>(Bases, StringComparer.OrdinalIgnoreCase),
            Meta = new Dictionary<string, string>(Meta)
        };

        /// <summary>Drops everything written since the savepoint.</summary>
        public void Restore(Savepoint savepoint)
        {
            Writes.RemoveRange(savepoint.Count, Writes.Count - savepoint.Count);
            Applies.RemoveRange(savepoint.Count, Applies.Count - savepoint.Count);
            Changed = savepoint.Changed;
            Contents = savepoint.Contents;
            Bases = savepoint.Bases;
            Meta = savepoint.Meta;
        }

        public void Clear() => Restore(new UnitOfWork().Mark());

        public sealed class Savepoint
        {
            public int Count;
            public Dictionary<string, DocRecord> Changed;
            public Dictionary<string, byte[]> Contents;
            public Dictionary<string, DocRecord> Bases;
            public Dictionary<string, string> Meta;
        }
    }
}
