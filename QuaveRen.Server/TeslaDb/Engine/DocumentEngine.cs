/*
 * Keeps the committed database in memory: records by id in _documents and again by collection in
 * _collections, loaded from the Store when the engine is built. A session gathers its work in a
 * UnitOfWork. Changed and Meta hold what the session itself sees, Bases holds the records it
 * started from, and Writes and Applies are queued for commit. View, GetMeta and LoadContent lay
 * those pending changes over the committed state. Commit checks Bases, runs Writes in one store
 * transaction, then runs Applies and clears the role cache. The built-in roles are created at
 * start-up, and a user's personal role when a session first opens for that user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;

namespace TeslaDb.Engine
{
    /// <summary>
    /// The engine: the committed state of the database file, held in memory and written through
    /// on every commit, and the sessions' shared rules (triggers, handlers, roles).
    /// </summary>
    internal sealed class DocumentEngine : IDocumentEngine
    {
        internal const string RolesCollection = "roles";
        private const string DbVersionKey = "DbVersion";

        /// <summary>
        /// Guards the in-memory maps, _meta, the role cache, the disposed flag and every call into
        /// the store.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Makes the check and the insert of a personal role one step, so two sessions for the same
        /// new user cannot both insert it.
        /// </summary>
        private readonly object _roleLock = new object();
        private readonly Store _store;
        private readonly Dictionary<string, DocRecord> _documents = new Dictionary<string, DocRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, DocRecord>> _collections =
            new Dictionary<string, Dictionary<string, DocRecord>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _createdCollections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _meta;
        private readonly List<string> _registered;
        /// <summary>
        /// Concurrent, because NoteType can be called outside _lock; the first type given for a
        /// name is kept.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Type> _types =
            new System.Collections.Concurrent.ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The highest sequence number in use; records are ordered by it in View and ReadRoles.
        /// </summary>
        private long _seq;
        private int _roleId;
        private Role[] _roles;
        private bool _disposed;

        public DocumentEngine(string dbFile, bool createNew, int temporaryExpirationPeriod, IList<Type> documentTypes,
            DocumentEngineTriggers triggers, DocumentEngineImportHandlers importHandlers, ExportHandler exportHandler)
        {
            TemporaryExpirationPeriod = temporaryExpirationPeriod;
            Triggers = triggers;
            ImportHandlers = importHandlers;
            ExportHandler = exportHandler;
            _registered = documentTypes.Select(Conventions.GetCollectionName).ToList();
            // Noted before the registered types, so "roles" keeps the Role type even if a
            // registered type maps to the same name.
            NoteType(RolesCollection, typeof(Role));
            foreach (var type in documentTypes)
                NoteType(Conventions.GetCollectionName(type), type);

            _store = new Store(dbFile, createNew);
            foreach (var record in _store.LoadDocuments())
                Put(record);
            foreach (var name in _store.LoadCollections())
                _createdCollections.Add(name);
            _meta = _store.LoadMeta();
            // Continues from the highest stored sequence, so new records sort after every loaded
            // one.
            _seq = _documents.Count == 0 ? 0 : _documents.Values.Max(r => r.Seq);
            _roleId = ReadRoles().Select(r => r.Id).DefaultIfEmpty(0).Max();

            // Runs last, because it reads the loaded roles and commits through a session that
            // needs the store and the maps.
            EnsureBuiltInRoles();
        }

        internal DocumentEngineTriggers Triggers { get; }

        internal DocumentEngineImportHandlers ImportHandlers { get; }

        internal ExportHandler ExportHandler { get; }

        internal int TemporaryExpirationPeriod { get; }

        public IDocumentSession OpenSession(IUser user) => OpenSession<IDocumentSession>(user);

        public T OpenSession<T>(IUser user) where T : class, IDocumentSession
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (_disposed) throw new ObjectDisposedException(nameof(DocumentEngine));
            // Any requested session type that can be assigned to IRootSession counts as a root
            // session, and only a root user may open one.
            var root = typeof(IRootSession).IsAssignableFrom(typeof(T));
            if (root && !IsRootUser(user))
                throw new AccessDeniedException("A root session needs a root user.");
            // Done before the session exists, so the user's personal role is already committed
            // when the session starts.
            EnsurePersonalRole(user);
            return (T)(object)Session.Create(this, user, new UnitOfWork(), root, true);
        }

        /// <summary>
        /// Only the registered types' names; CollectionNames also lists created and non-empty
        /// collections.
        /// </summary>
        public IEnumerable<string> GetCollections() => _registered.ToArray();

        public IEnumerable<Role> GetUserRoles(IUser user)
        {
            var names = RoleNames(user);
            // The set was built with a case-insensitive comparer, so role names match without
            // regard to case.
            return GetRoles().Where(r => names.Contains(r.Name)).ToArray();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // A second Dispose does nothing. Afterwards Commit and OpenSession throw
                // ObjectDisposedException.
                if (_disposed) return;
                _disposed = true;
                _store.Dispose();
            }
        }

        /// <summary>Remembers the type of a collection (the first one given wins).</summary>
        internal void NoteType(string collectionName, Type type) => _types.TryAdd(collectionName, type);

        internal Type DocumentType(string collectionName)
        {
            Type type;
            return _types.TryGetValue(collectionName, out type) ? type : null;
        }

        internal long NextSeq() => Interlocked.Increment(ref _seq);

        internal int NextRoleId() => Interlocked.Increment(ref _roleId);

        internal void KeepRoleIdAbove(int id)
        {
            int current;
            // Raises the counter to at least id without a lock, trying again if another thread
            // changes it in between. With _roleId 5 and id 9 it becomes 9, so the next NextRoleId
            // gives 10; with id 3 nothing changes.
            while ((current = _roleId) < id && Interlocked.CompareExchange(ref _roleId, id, current) != current)
            {
            }
        }

        /// <summary>The role names of a user: its own, plus its personal role.</summary>
        internal HashSet<string> RoleNames(IUser user)
        {
            var names = new HashSet<string>(user.Roles ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // LocalAdmin gets Administrator added; every other user gets its personal role added,
            // so a user "ann" holding ["Editors"] gets {"Editors", "user$ann"}.
            if (ReferenceEquals(user, Users.LocalAdmin))
                names.Add(Role.AdministratorRole);
            else
                names.Add(Role.UserRolePrefix + user.Name);
            return names;
        }

        internal bool IsRootUser(IUser user) => ReferenceEquals(user, Users.LocalAdmin) || RoleNames(user).Any(n => new Role(n).IsRoot());

        /// <summary>The committed roles.</summary>
        internal Role[] GetRoles()
        {
            lock (_lock)
                return _roles ?? (_roles = ReadRoles());
        }

        /// <summary>The committed record with the id, or null.</summary>
        internal DocRecord Find(string id)
        {
            lock (_lock)
            {
                DocRecord record;
                return _documents.TryGetValue(id, out record) ? record : null;
            }
        }

        /// <summary>The records of a collection as the unit of work sees them, in the order they were added.</summary>
        internal List<DocRecord> View(string collection, UnitOfWork work)
        {
            Dictionary<string, DocRecord> result;
            lock (_lock)
            {
                Dictionary<string, DocRecord> committed;
                // Copied under the lock so the overlay below cannot change committed state; the
                // overlay itself runs without the lock.
                result = _collections.TryGetValue(collection, out committed)
                    ? new Dictionary<string, DocRecord>(committed, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, DocRecord>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (var change in work.Changed)
            {
                // A pending record of this collection replaces the committed one. A removal
                // (null), or a record now in another collection, takes the id out of this view.
                if (change.Value != null && string.Equals(change.Value.Collection, collection, StringComparison.OrdinalIgnoreCase))
                    result[change.Key] = change.Value;
                else
                    result.Remove(change.Key);
            }
            // Ordered by sequence, so records appear in the order they were first written.
            return result.Values.OrderBy(r => r.Seq).ToList();
        }

        /// <summary>The names of the collections that exist: registered, created or holding documents.</summary>
        internal List<string> CollectionNames(UnitOfWork work)
        {
            // "roles" always comes first; Distinct then keeps the first spelling of each name.
            // Collections added in a unit of work that has not committed are not listed.
            var names = new List<string> { RolesCollection };
            lock (_lock)
            {
                names.AddRange(_registered);
                names.AddRange(_createdCollections);
                names.AddRange(_collections.Where(c => c.Value.Count > 0).Select(c => c.Key));
            }
            names.AddRange(work.Changed.Values.Where(r => r != null).Select(r => r.Collection));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal string GetMeta(string key, UnitOfWork work)
        {
            string value;
            // A value set in this unit of work wins over the committed one.
            if (work.Meta.TryGetValue(key, out value)) return value;
            lock (_lock)
                return _meta.TryGetValue(key, out value) ? value : null;
        }

        internal int? DbVersion(UnitOfWork work)
        {
            var value = GetMeta(DbVersionKey, work);
            // A stored value that is not an integer makes int.Parse throw a FormatException.
            return value == null ? (int?)null : int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal void SetDbVersion(UnitOfWork work, int version) => SetMeta(work, DbVersionKey, version.ToString(System.Globalization.CultureInfo.InvariantCulture));

        internal void SetMeta(UnitOfWork work, string key, string value)
        {
            // Meta makes the value visible to this unit of work at once; the queued write and
            // apply take effect only on commit.
            work.Meta[key] = value;
            work.Writes.Add(store => store.WriteMeta(key, value));
            work.Applies.Add(engine => engine._meta[key] = value);
        }

        internal void AddCollection(UnitOfWork work, string name)
        {
            // Nothing is put in the unit of work itself, so the new collection is not visible
            // until commit.
            work.Writes.Add(store => store.AddCollection(name));
            work.Applies.Add(engine => engine._createdCollections.Add(name));
        }

        internal void RemoveCollection(UnitOfWork work, string name)
        {
            work.Writes.Add(store => store.RemoveCollection(name));
            work.Applies.Add(engine => engine._createdCollections.Remove(name));
        }

        /// <summary>Records a new or changed document in the unit of work.</summary>
        internal void Write(UnitOfWork work, DocRecord record, byte[] content)
        {
            // Bases is filled before Changed, so it records the committed record as it was when
            // this unit of work first touched the id.
            Touch(work, record.Id);
            work.Changed[record.Id] = record;
            if (content != null)
                work.Contents[UnitOfWork.ContentKey(record.Id, record.Version)] = content;
            work.Writes.Add(store => store.WriteDocument(record, content));
            work.Applies.Add(engine => engine.Put(record));
        }

        internal void Remove(UnitOfWork work, string id)
        {
            Touch(work, id);
            // A null entry marks a removal; View drops such ids.
            work.Changed[id] = null;
            work.Writes.Add(store => store.DeleteDocument(id));
            work.Applies.Add(engine => engine.Drop(id));
        }

        /// <summary>
        /// Writes the unit of work to the file in one transaction and makes it the committed
        /// state. A document another session committed since this one first wrote it fails the
        /// whole commit with ConcurrencyException.
        /// </summary>
        internal void Commit(UnitOfWork work)
        {
            // An empty unit of work returns without taking the lock or touching the store.
            if (work.IsEmpty) return;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(DocumentEngine));
                // Committed records are never changed once made, so reference equality shows that
                // nothing was committed since. A base of null fails as well if another session has
                // since created the document.
                foreach (var b in work.Bases)
                {
                    DocRecord current;
                    _documents.TryGetValue(b.Key, out current);
                    if (!ReferenceEquals(current, b.Value))
                        throw new ConcurrencyException(string.Format("Document '{0}' was changed by another session.", b.Key));
                }
                // If a write or the transaction commit throws, the Applies never run, so the
                // in-memory state stays as it was and the unit of work is not cleared.
                using (var transaction = _store.Begin())
                {
                    foreach (var write in work.Writes)
                        write(_store);
                    transaction.Commit();
                }
                foreach (var apply in work.Applies)
                    apply(this);
                // Role documents may have changed, so the next GetRoles reads them again.
                _roles = null;
            }
            work.Clear();
        }

        internal List<DocRecord> LoadRevisions(DocRecord current)
        {
            lock (_lock)
                return _store.LoadRevisions(current);
        }

        internal byte[] LoadContent(string id, int version, UnitOfWork work)
        {
            // Looks for pending content from the requested version down to 1. For version 3 with
            // pending content only for version 2, it returns the version 2 bytes. A version of 0
            // or less goes straight to the store.
            for (var v = version; v > 0; v--)
            {
                byte[] pending;
                if (work.Contents.TryGetValue(UnitOfWork.ContentKey(id, v), out pending))
                    return pending;
            }
            lock (_lock)
                return _store.LoadContent(id, version);
        }

        private void Touch(UnitOfWork work, string id)
        {
            // Only the first touch counts, so later writes in the same unit of work keep the
            // original base.
            if (!work.Bases.ContainsKey(id))
                work.Bases[id] = Find(id);
        }

        private void Put(DocRecord record)
        {
            // Drops the old record first, so a record moving to another collection leaves its old
            // collection's map.
            Drop(record.Id);
            _documents[record.Id] = record;
            Dictionary<string, DocRecord> collection;
            if (!_collections.TryGetValue(record.Collection, out collection))
                _collections[record.Collection] = collection = new Dictionary<string, DocRecord>(StringComparer.OrdinalIgnoreCase);
            collection[record.Id] = record;
        }

        private void Drop(string id)
        {
            DocRecord old;
            if (!_documents.TryGetValue(id, out old)) return;
            _documents.Remove(id);
            Dictionary<string, DocRecord> collection;
            if (_collections.TryGetValue(old.Collection, out collection))
                collection.Remove(id);
        }

        private Role[] ReadRoles()
        {
            Dictionary<string, DocRecord> roles;
            if (!_collections.TryGetValue(RolesCollection, out roles)) return new Role[0];
            // Ordered by sequence; the constructor calls this without the lock, everything else
            // calls it through GetRoles.
            return roles.Values.OrderBy(r => r.Seq).Select(r => Json.ToValue<Role>(r.Json)).ToArray();
        }

        /// <summary>A new database gets the Administrator (root), Everyone and Anonymous roles.</summary>
        private void EnsureBuiltInRoles()
        {
            var missing = new[] { Role.AdministratorRole, Role.EveryoneRole, Role.AnonymousRole }
                .Where(name => !GetRoles().Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (missing.Length == 0) return;
            // A root session as LocalAdmin with triggers off, so the document engine's own roles
            // pass every access check and trigger guard.
            using (var session = Session.Create(this, Users.LocalAdmin, new UnitOfWork(), true, true))
            {
                foreach (var name in missing)
                    session.InsertDocument(RolesCollection, Json.ToJObject(new Role(name) { Permissions = RootPermissions(name) }), null, null, runTriggers: false);
                session.ApplyChanges();
            }
        }

        /// <summary>The root role carries the "$root" permission by which callers (Storage.Rest.RestImpl.IsAllowedToAssignSystemTags) recognise it.</summary>
        private static Permission[] RootPermissions(string roleName) =>
            new Role(roleName).IsRoot() ? new[] { new Permission("$root", Operations.All) } : new Permission[0];

        /// <summary>A user who signs in gets a personal role "user$name", which owns what the user creates.</summary>
        private void EnsurePersonalRole(IUser user)
        {
            // LocalAdmin and anonymous users get no personal role.
            if (ReferenceEquals(user, Users.LocalAdmin) || user.IsAnonymous()) return;
            var name = Role.UserRolePrefix + user.Name;
            lock (_roleLock)
            {
                // The commit clears the role cache, so a role inserted by an earlier call is seen
                // here and not inserted twice.
                if (GetRoles().Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))) return;
                using (var session = Session.Create(this, Users.LocalAdmin, new UnitOfWork(), true, true))
                {
                    session.InsertDocument(RolesCollection, Json.ToJObject(new Role(name) { Type = RoleType.User }), null, null, runTriggers: false);
                    session.ApplyChanges();
                }
            }
        }
    }
}
