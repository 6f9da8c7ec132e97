using System;
using System.IO;
using System.Linq;
using TeslaDb.Common;

namespace TeslaDb.Engine
{
    /// <summary>The session of a root user: it may also manage collections, the schema version, import and export.</summary>
    internal sealed partial class RootSession : Session, IRootSession
    {
        public RootSession(DocumentEngine engine, IUser user, UnitOfWork work, bool ownsWork) : base(engine, user, work, ownsWork)
        {
        }

        public int? DbVersion() => Engine.DbVersion(Work);

        public void SetDbVersion(int version) => Engine.SetDbVersion(Work, version);

        public void CreateCollection(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            Engine.AddCollection(Work, name);
        }

        /// <summary>Drops the collection with its documents; no trigger runs.</summary>
        public void DeleteCollection(string name)
        {
            foreach (var record in Engine.View(name, Work))
                Engine.Remove(Work, record.Id);
            Engine.RemoveCollection(Work, name);
        }

        /// <summary>Moves every document of the collection to the new name; ids, versions and content stay.</summary>
        public void RenameCollection(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(newName)) throw new ArgumentNullException(nameof(newName));
            foreach (var record in Engine.View(oldName, Work))
            {
                var moved = record.Copy();
                moved.Collection = newName;
                Engine.Write(Work, moved, null);
            }
            Engine.RemoveCollection(Work, oldName);
            Engine.AddCollection(Work, newName);
        }

        /// <summary>The user with the key becomes the document's author and takes over the previous owner's entry in its list.</summary>
        public void ChangeOwner(string collectionName, DocumentId id, string userKey)
        {
            if (string.IsNullOrEmpty(userKey)) throw new ArgumentNullException(nameof(userKey));
            var record = Lookup(Key(id));
            if (record == null || !string.Equals(record.Collection, collectionName, StringComparison.OrdinalIgnoreCase))
                throw new DocumentNotFoundException(collectionName, id);
            var oldRole = Role.UserRolePrefix + record.CreatedBy;
            var oldEntry = record.Acl.FirstOrDefault(e => string.Equals(e.Role, oldRole, StringComparison.OrdinalIgnoreCase));
            var changed = record.Copy();
            changed.CreatedBy = userKey;
            changed.Acl = AccessControlEntry.Merge(record.Acl
                    .Where(e => !ReferenceEquals(e, oldEntry))
                    .Concat(new[] { new AccessControlEntry(Role.UserRolePrefix + userKey, oldEntry != null ? oldEntry.Operations : Operations.All) }))
                .ToArray();
            Engine.Write(Work, changed, null);
        }
    }
}
