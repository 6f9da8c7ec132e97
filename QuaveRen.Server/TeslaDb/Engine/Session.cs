/*
 * Carries out every document read and write a user makes through the engine. Reads look first in
 * the unit of work's pending changes, then in the engine. Each access works out the user's rights
 * from root status, role permissions on the collection and the document's ACL. Writes check those
 * rights, build a new record, run the collection's before triggers under a savepoint of the unit
 * of work, pass the record to the engine, then run the after triggers. Nothing reaches the
 * engine's committed state until ApplyChanges, and disposing a session that owns its unit of work
 * clears what is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;

namespace TeslaDb.Engine
{
    /// <summary>
    /// A user's unit of work over the engine. Every read sees the committed state with this unit
    /// of work's pending writes over it; every write checks the user's rights, runs the triggers
    /// of its collection and is kept pending until ApplyChanges.
    /// </summary>
    internal partial class Session : IDocumentSession
    {
        private readonly DocumentEngine _engine;
        private readonly IUser _user;
        private readonly UnitOfWork _work;
        /// <summary>
        /// Only an owning session clears the unit of work on dispose. Impersonated sessions share
        /// the same work without owning it.
        /// </summary>
        private readonly bool _ownsWork;
        private bool _disposed;

        protected Session(DocumentEngine engine, IUser user, UnitOfWork work, bool ownsWork)
        {
            _engine = engine;
            _user = user;
            _work = work;
            _ownsWork = ownsWork;
        }

        public static Session Create(DocumentEngine engine, IUser user, UnitOfWork work, bool root, bool ownsWork) =>
            root ? new RootSession(engine, user, work, ownsWork) : new Session(engine, user, work, ownsWork);

        internal DocumentEngine Engine => _engine;

        internal UnitOfWork Work => _work;

        private HashSet<string> _roleNames;
        /// <summary>
        /// Root status is computed on first use and kept for the session's lifetime.
        /// </summary>
        private bool? _isRoot;

        internal bool IsRoot => _isRoot ?? (_isRoot = _engine.IsRootUser(_user)).Value;

        /// <summary>The user's role names, the personal role included; read once per session.</summary>
        private HashSet<string> RoleNames => _roleNames ?? (_roleNames = _engine.RoleNames(_user));

        #region IDocumentSession

        public IDocumentCollection<T> GetCollection<T>()
        {
            // JSON documents need an explicit collection name, because typed collections take
            // their name from T.
            if (typeof(T) == typeof(JObject)) throw new ArgumentException("Use GetCollection(name) for JSON documents.");
            var name = Conventions.GetCollectionName<T>();
            // Registers T with the engine under the collection name before the collection is
            // handed out.
            _engine.NoteType(name, typeof(T));
            return new Collection<T>(this, name);
        }

        public IDocumentCollection GetCollection(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            return new JsonCollection(this, name);
        }

        public IDocumentEnvelope<T> Get<T>(DocumentId id, int? version = null) => GetCollection<T>().Get(id, version);

        public IEnumerable<IDocumentEnvelope<T>> Find<T>(Func<IDocumentEnvelope<T>, bool> predicate) =>
            GetCollection<T>().Scan().Where(predicate ?? (e => true)).ToArray();

        public DocumentId Insert<T>(T value) => GetCollection<T>().Add(value);

        /// <summary>
        /// The collection comes from T. If the id belongs to another collection, Require throws
        /// not-found.
        /// </summary>
        public void Update<T>(DocumentId id, T value, string comment = null, bool newRevision = false) =>
            UpdateDocument(Conventions.GetCollectionName<T>(), Key(id), Json.ToJObject(value), null, comment, newRevision, null);

        public void Delete(DocumentId id)
        {
            // Delete finds the id in any collection, but still needs the Remove right on that
            // document.
            var record = Lookup(Key(id));
            if (record == null) throw new DocumentNotFoundException(string.Format("Document '{0}' was not found.", id));
            RemoveDocument(record.Collection, record.Id);
        }

        public void ApplyChanges()
        {
            CheckOpen();
            // Commits all pending writes in the unit of work, including those made by impersonated
            // sessions that share it.
            _engine.Commit(_work);
        }

        public Stream GetContent<T>(IDocumentEnvelope<T> envelope)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            // Reads the content of the envelope's version, which may be an older revision.
            return ReadContent(envelope.CollectionName, Key(envelope.Id), envelope.Version);
        }

        public Stream GetContent<T>(DocumentId id)
        {
            var envelope = Get<T>(id);
            if (envelope == null) throw new DocumentNotFoundException(Conventions.GetCollectionName<T>(), id);
            return GetContent(envelope);
        }

        public IUser GetCurrentUser() => _user;

        public IDocumentSession Impersonate(IUser user, bool keepOpen = false)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            CheckOpen();
            // The new session shares this unit of work without owning it. Its writes are committed
            // by this session's ApplyChanges and survive its own Dispose.
            return Create(_engine, user, _work, _engine.IsRootUser(user), false);
        }

        /// <summary>
        /// Only roles the user may read are searched. Returns null when no name matches.
        /// </summary>
        public IDocumentEnvelope<Role> GetRoleByName(string name) =>
            GetCollection<Role>().Scan().FirstOrDefault(r => string.Equals(r.Value.Name, name, StringComparison.OrdinalIgnoreCase));

        public Type GetDocumentType(string collectionName)
        {
            var type = _engine.DocumentType(collectionName);
            if (type == null) throw new ArgumentException(string.Format("Collection '{0}' has no document type.", collectionName));
            return type;
        }

        /// <summary>
        /// Returns null when this session is not of type T, for example As&lt;IRootSession&gt;() on
        /// a non-root session.
        /// </summary>
        public T As<T>() where T : class, IDocumentSession => this as T;

        public bool Can(string collectionName, DocumentId id, Operations operations)
        {
            var record = Lookup(Key(id));
            // Returns false instead of throwing when the document is missing or belongs to another
            // collection.
            if (record == null || !SameCollection(record, collectionName)) return false;
            // Every requested bit is needed. For example, asking for Read|Write with only Read
            // effective gives false.
            return (EffectiveOps(record) & operations) == operations;
        }

        public IEnumerable<AccessControlEntry> RetrieveAcl(string collectionName, DocumentId id)
        {
            var record = Require(collectionName, Key(id), Operations.ReadPermissions);
            // Entries are copied, so callers cannot change the stored record's list.
            return record.Acl.Select(e => new AccessControlEntry(e.Role, e.Operations)).ToArray();
        }

        public IEnumerable<AccessControlEntry> RetrieveAcl<T>(DocumentId id) => RetrieveAcl(Conventions.GetCollectionName<T>(), id);

        public void ReplaceAcl(string collectionName, DocumentId id, IEnumerable<AccessControlEntry> acl) =>
            SetAcl(collectionName, Key(id), acl);

        public void ReplaceAcl<T>(DocumentId id, IEnumerable<AccessControlEntry> acl) => ReplaceAcl(Conventions.GetCollectionName<T>(), id, acl);

        public void Share(string collectionName, DocumentId id)
        {
            var record = Require(collectionName, Key(id), Operations.WritePermissions);
            // Adds read access for everyone and merges it with the existing entries, keeping all
            // other rights.
            var acl = AccessControlEntry.Merge(record.Acl.Concat(new[] { new AccessControlEntry(Role.EveryoneRole, Operations.Read) }));
            SetAcl(collectionName, record.Id, acl);
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            if (_ownsWork)
                _work.Clear();
        }

        #endregion

        #region Rights

        /// <summary>What the user may do with the document: everything for a root user, otherwise
        /// the collection rights of the user's roles plus the document's entries for them.</summary>
        internal Operations EffectiveOps(DocRecord record)
        {
            if (IsRoot) return Operations.All;
            var names = RoleNames;
            var ops = CollectionOps(record.Collection, names);
            // ACL entries only add rights to the collection rights. For example, a role with Read
            // on "Orders" plus an ACL entry giving the user's role Write yields Read|Write.
            foreach (var entry in record.Acl)
            {
                if (entry.Role != null && names.Contains(entry.Role))
                    ops |= entry.Operations;
            }
            return ops;
        }

        private Operations CollectionOps(string collectionName, HashSet<string> names)
        {
            var ops = Operations.None;
            foreach (var role in _engine.GetRoles())
            {
                // A role with a null name is compared as the empty string.
                if (!names.Contains(role.Name ?? string.Empty)) continue;
                foreach (var permission in role.Permissions ?? new Permission[0])
                {
                    if (string.Equals(permission.Object, collectionName, StringComparison.OrdinalIgnoreCase))
                        ops |= permission.Ops;
                }
            }
            return ops;
        }

        /// <summary>
        /// The local admin gets an empty ACL. Anyone else gets full rights through an entry for
        /// their personal role, so the creator keeps every right on the document.
        /// </summary>
        private AccessControlEntry[] DefaultAcl() =>
            ReferenceEquals(_user, Users.LocalAdmin)
                ? new AccessControlEntry[0]
                : new[] { new AccessControlEntry(Role.UserRolePrefix + _user.Name, Operations.All) };

        /// <summary>The document of the collection, when the user may perform the operations on it.</summary>
        private DocRecord Require(string collectionName, string id, Operations operations)
        {
            var record = Lookup(id);
            // A document that exists in another collection is reported as not found.
            if (record == null || !SameCollection(record, collectionName))
                throw new DocumentNotFoundException(collectionName, id);
            if ((EffectiveOps(record) & operations) != operations)
                throw new AccessDeniedException(new DocumentId(id));
            return record;
        }

        #endregion

        #region Reading

        internal DocRecord Lookup(string id)
        {
            CheckOpen();
            DocRecord record;
            // Pending changes win over committed state, so the session sees its own uncommitted
            // writes.
            if (_work.Changed.TryGetValue(id, out record)) return record;
            return _engine.Find(id);
        }

        /// <summary>The envelopes of the collection the user may read.</summary>
        internal IEnumerable<IDocumentEnvelope<T>> Scan<T>(string collectionName, bool all = false)
        {
            CheckOpen();
            foreach (var record in _engine.View(collectionName, _work))
            {
                var ops = EffectiveOps(record);
                // With all set, unreadable documents are returned too, carrying their real rights,
                // so the caller must check EffectiveOps itself.
                if (all || (ops & Operations.Read) != 0)
                    yield return new Envelope<T>(record, ops);
            }
        }

        internal IDocumentEnvelope<T> Read<T>(string collectionName, string id, int? version)
        {
            var record = Lookup(id);
            // A missing document gives null, while a document the user may not read throws.
            if (record == null || !SameCollection(record, collectionName)) return null;
            var ops = EffectiveOps(record);
            if ((ops & Operations.Read) == 0) throw new AccessDeniedException(new DocumentId(id));
            // A null or current version gives the current record. Any other version is looked up
            // among the revisions, and an unknown one gives null.
            if (version == null || version == record.Version) return new Envelope<T>(record, ops);
            var revision = Revisions(record).FirstOrDefault(r => r.Version == version);
            return revision == null ? null : new Envelope<T>(revision, ops);
        }

        internal IEnumerable<IDocumentEnvelope<T>> GetRevisions<T>(string collectionName, string id)
        {
            var record = Require(collectionName, id, Operations.Read);
            var ops = EffectiveOps(record);
            return Revisions(record).Select(r => (IDocumentEnvelope<T>)new Envelope<T>(r, ops)).ToArray();
        }

        private List<DocRecord> Revisions(DocRecord current)
        {
            // Only versions older than the current one are kept, and the current record is
            // appended last. For example, with versions 1, 2 and current 3, the list is 1, 2, 3.
            var result = _engine.LoadRevisions(current).Where(r => r.Version < current.Version).ToList();
            result.Add(current);
            return result;
        }

        internal Stream ReadContent(string collectionName, string id, int version)
        {
            Require(collectionName, id, Operations.Read);
            var data = _engine.LoadContent(id, version, _work);
            // A document without content yields an empty read-only stream.
            return new MemoryStream(data ?? new byte[0], false);
        }

        #endregion

        #region Writing

        /// <summary>
        /// Adds a document; returns its id. Metadata, when given, comes from an import. The engine's
        /// own roles are added without triggers.
        /// </summary>
        internal string InsertDocument(string collectionName, JObject json, byte[] content, string comment, string id = null,
            DocRecord metadata = null, AccessControlEntry[] acl = null, bool runTriggers = true)
        {
            CheckOpen();
            // Create depends only on collection permissions, because the new document has no ACL
            // yet.
            if (!IsRoot && (CollectionOps(collectionName, RoleNames) & Operations.Create) == 0)
                throw new AccessDeniedException(string.Format("Creating documents in '{0}' is denied.", collectionName));
            var newId = string.IsNullOrEmpty(id) ? ObjectId.NewId().ToString() : id;
            // An explicit id is checked against pending and committed documents of every
            // collection.
            if (Lookup(newId) != null)
                throw new DuplicateDocumentException(string.Format("Document '{0}' already exists.", newId));

            if (string.Equals(collectionName, DocumentEngine.RolesCollection, StringComparison.OrdinalIgnoreCase) &&
                json.Value<int?>("Id").GetValueOrDefault() <= 0)
                json["Id"] = _engine.NextRoleId();
            SetExpiration(json);

            var now = DateTime.Now;
            var record = new DocRecord
            {
                Id = newId,
                Seq = _engine.NextSeq(),
                Collection = collectionName,
                Version = 1,
                Acl = acl ?? DefaultAcl(),
                Status = DocumentStatus.Available,
                Created = now,
                CreatedBy = _user.Name,
                Modified = now,
                ModifiedBy = _user.Name,
                Comment = comment
            };
            if (metadata != null)
            {
                // Import metadata overrides the defaults, except that a version below 1 becomes 1,
                // for example 0 becomes 1. Id, Seq, collection and ACL stay as set above.
                record.Version = Math.Max(1, metadata.Version);
                record.Status = metadata.Status;
                record.Created = metadata.Created;
                record.CreatedBy = metadata.CreatedBy;
                record.Modified = metadata.Modified;
                record.ModifiedBy = metadata.ModifiedBy;
                record.Comment = metadata.Comment;
            }

            // The trigger envelope holds json itself, so before triggers can change the value
            // before it is serialized below.
            var args = new TriggerArgs { Session = this, New = new Envelope<JObject>(record, Operations.All, json), NewStatus = record.Status };
            if (runTriggers) RunBefore(collectionName, DocumentEngineTriggers.Kind.BeforeInsert, args);
            record.Json = Json.Write(json);
            _engine.Write(_work, record, content);
            // Without triggers the after triggers are skipped as well.
            if (!runTriggers) return newId;
            RunAfter(collectionName, DocumentEngineTriggers.Kind.AfterInsert, args);
            RunAfter(collectionName, DocumentEngineTriggers.Kind.AfterAnyUpdate, args);
            return newId;
        }

        /// <summary>Changes a document: its value when json is given, its content when content is given, its status when status is given.</summary>
        internal void UpdateDocument(string collectionName, string id, JObject json, byte[] content, string comment, bool newRevision,
            DocumentStatus? status)
        {
            // Needs the Write right. The copy leaves old untouched so triggers see the previous
            // state in Old.
            var old = Require(collectionName, id, Operations.Write);
            var record = old.Copy();
            // A null json keeps the stored value, so only the content, status or metadata change.
            var value = json ?? JObject.Parse(old.Json);
            // The version goes up only with newRevision; otherwise the record is overwritten at
            // the same version. A new revision always takes the given comment, even null, and
            // without one a non-null comment replaces the old.
            if (newRevision) record.Version = old.Version + 1;
            if (newRevision || comment != null) record.Comment = comment;
            if (status != null) record.Status = status.Value;
            record.Modified = DateTime.Now;
            record.ModifiedBy = _user.Name;

            var args = new TriggerArgs
            {
                Session = this,
                Old = new Envelope<JObject>(old, Operations.All),
                New = new Envelope<JObject>(record, Operations.All, value),
                NewStatus = record.Status
            };
            RunBefore(collectionName, DocumentEngineTriggers.Kind.BeforeUpdate, args);
            record.Json = Json.Write(value);
            _engine.Write(_work, record, content);
            // After an update only AfterAnyUpdate runs.
            RunAfter(collectionName, DocumentEngineTriggers.Kind.AfterAnyUpdate, args);
        }

        internal void RemoveDocument(string collectionName, string id)
        {
            var old = Require(collectionName, id, Operations.Remove);
            var args = new TriggerArgs { Session = this, Old = new Envelope<JObject>(old, Operations.All), NewStatus = old.Status };
            RunBefore(collectionName, DocumentEngineTriggers.Kind.BeforeDelete, args);
            // A before-delete trigger may already have removed the document. In that case nothing
            // more happens and no after triggers run.
            if (Lookup(id) == null) return;
            _engine.Remove(_work, id);
            RunAfter(collectionName, DocumentEngineTriggers.Kind.AfterDelete, args);
            RunAfter(collectionName, DocumentEngineTriggers.Kind.AfterAnyUpdate, args);
        }

        internal void SetAcl(string collectionName, string id, IEnumerable<AccessControlEntry> acl)
        {
            var old = Require(collectionName, id, Operations.WritePermissions);
            var args = new AclTriggerArgs
            {
                Session = this,
                New = new Envelope<JObject>(old, Operations.All),
                NewAcl = (acl ?? new AccessControlEntry[0]).Select(e => new AccessControlEntry(e.Role, e.Operations)).ToArray()
            };
            // If the before ACL trigger throws, whatever it wrote is rolled back and the ACL stays
            // unchanged.
            var savepoint = _work.Mark();
            try
            {
                _engine.Triggers.RunAcl(collectionName, true, args);
            }
            catch
            {
                _work.Restore(savepoint);
                throw;
            }
            // The record is read again because the trigger may have written it. The latest pending
            // version is copied, so its edits are kept.
            var record = (Lookup(id) ?? old).Copy();
            // The ACL comes from args, so a before trigger can change the list that is stored.
            record.Acl = args.NewAcl;
            _engine.Write(_work, record, null);
            _engine.Triggers.RunAcl(collectionName, false, args);
        }

        /// <summary>Runs the Before triggers; when one throws, the unit of work loses what they wrote and the write does not happen.</summary>
        private void RunBefore(string collectionName, DocumentEngineTriggers.Kind kind, TriggerArgs args)
        {
            // Without triggers of this kind no savepoint is taken.
            if (!_engine.Triggers.Has(collectionName, kind)) return;
            var savepoint = _work.Mark();
            try
            {
                _engine.Triggers.Run(collectionName, kind, args);
            }
            catch
            {
                _work.Restore(savepoint);
                throw;
            }
        }

        /// <summary>
        /// There is no savepoint here. If an after trigger fails, the write and anything earlier
        /// triggers wrote stay pending until the caller commits or clears the work.
        /// </summary>
        private void RunAfter(string collectionName, DocumentEngineTriggers.Kind kind, TriggerArgs args) =>
            _engine.Triggers.Run(collectionName, kind, args);

        /// <summary>A new document with an unset ExpirationDate expires after the engine's temporary period.</summary>
        private void SetExpiration(JObject json)
        {
            if (_engine.TemporaryExpirationPeriod <= 0) return;
            JToken token;
            // Only a document that already has an ExpirationDate property is changed. A missing
            // property is left missing.
            if (!json.TryGetValue("ExpirationDate", out token)) return;
            DateTime? date = null;
            // A string that cannot be parsed counts as unset. For example, with a period of 60000
            // and a null date, the date becomes one minute from now.
            try { date = token.ToObject<DateTime?>(); } catch (FormatException) { }
            if (date == null || date.Value == default(DateTime))
                json["ExpirationDate"] = DateTime.Now.AddMilliseconds(_engine.TemporaryExpirationPeriod);
        }

        #endregion

        internal static string Key(DocumentId id)
        {
            // A null DocumentId, or one whose IsNull is true, is rejected before any lookup.
            if (ReferenceEquals(id, null) || id.IsNull) throw new ArgumentException("A document id is required.");
            return id.ToString();
        }

        private static bool SameCollection(DocRecord record, string collectionName) =>
            string.Equals(record.Collection, collectionName, StringComparison.OrdinalIgnoreCase);

        private void CheckOpen()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(IDocumentSession));
        }
    }
}
