/*
 * Gives one session a typed view of a named collection. Reads go through the session's Scan and
 * Read, and writes turn values into JObjects and pass them to the session's insert, update and
 * remove calls. Only Delete applies the changes at once. The other writes stay in the session
 * until it applies them. The inherited query reads its values from Scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace TeslaDb.Engine
{
    /// <summary>A collection as one session sees it; as a query, the values the user may read.</summary>
    internal class Collection<T> : DocumentQuery<T>, IDocumentCollection<T>
    {
        private readonly Session _session;

        public Collection(Session session, string name)
        {
            _session = session;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Counts by walking the whole scan each time it is read.
        /// </summary>
        public int Count => Scan().Count();

        /// <summary>
        /// Uses the session's scan with its second argument set to true, so it can differ from
        /// Count.
        /// </summary>
        public int TotalCount => _session.Scan<T>(Name, true).Count();

        protected override IEnumerable<T> ReadValues() => Scan().Select(e => e.Value);

        public IEnumerable<IDocumentEnvelope<T>> Scan() => _session.Scan<T>(Name);

        /// <summary>
        /// Produces an array, so the result is fixed even if the collection changes while it is
        /// being used.
        /// </summary>
        public IDocumentEnvelope<T>[] Find(Func<T, bool> predicate) => Scan().Where(e => predicate(e.Value)).ToArray();

        public IDocumentEnvelope<TDocument>[] Find<TDocument>(Func<TDocument, bool> predicate) =>
            new Collection<TDocument>(_session, Name).Find(predicate);

        public IDocumentEnvelope<T>[] Find(JObject selector) => FindByJson(selector).ToArray();

        public IEnumerable<IDocumentEnvelope<T>> FindAll() => Scan();

        /// <summary>
        /// Matches against the raw JSON of each document. Each hit is then read again by id as T,
        /// with no version, so T's serializer applies only to the documents that matched.
        /// </summary>
        public IEnumerable<IDocumentEnvelope<T>> FindByJson(JObject selector) =>
            _session.Scan<JObject>(Name).Where(e => Matches(e.Value, selector)).Select(e => _session.Read<T>(Name, (string)e.Id, null)).ToArray();

        /// <summary>
        /// A null id, or one whose IsNull is set, gives null without reaching the session.
        /// </summary>
        public IDocumentEnvelope<T> Get(DocumentId id, int? version = null) =>
            ReferenceEquals(id, null) || id.IsNull ? null : _session.Read<T>(Name, id.ToString(), version);

        public T this[DocumentId id]
        {
            get
            {
                var envelope = Get(id);
                // A missing document gives default(T), so the indexer cannot tell a missing
                // document from a stored default.
                return envelope == null ? default(T) : envelope.Value;
            }
        }

        public IDocumentEnvelope<T> TryRead(DocumentId id)
        {
            try
            {
                return Get(id);
            }
            catch (AccessDeniedException)
            {
                // Only a refused read becomes null here; any other exception still reaches the
                // caller.
                return null;
            }
        }

        public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id) => _session.GetRevisions<T>(Name, Session.Key(id));

        public Stream OpenContentRead(IDocumentEnvelope<T> envelope) => _session.ReadContent(Name, Session.Key(envelope.Id), envelope.Version);

        public DocumentId Add(T value, string comment = null) =>
            new DocumentId(_session.InsertDocument(Name, Json.ToJObject(value), null, comment));

        public DocumentId Add(T value, Action<Stream> content, string comment = null) =>
            new DocumentId(_session.InsertDocument(Name, Json.ToJObject(value), Write(content), comment));

        /// <summary>
        /// Without an existing envelope this inserts and returns the new id. Otherwise it updates
        /// that document and always makes a new revision.
        /// </summary>
        public string Put(T value, IDocumentEnvelope<T> existing, byte[] content, string comment)
        {
            if (existing == null)
                return _session.InsertDocument(Name, Json.ToJObject(value), content, comment);
            var id = Session.Key(existing.Id);
            _session.UpdateDocument(Name, id, Json.ToJObject(value), content, comment, true, null);
            return id;
        }

        public IDocumentEnvelope<T> Create(DocumentId id, T value)
        {
            // The id, when given, is passed on as the id the new document should get. The stored
            // document is then read back, so the caller sees the values the engine filled in.
            var newId = _session.InsertDocument(Name, Json.ToJObject(value), null, null, ReferenceEquals(id, null) || id.IsNull ? null : id.ToString());
            return _session.Read<T>(Name, newId, null);
        }

        public void Update(DocumentId id, T value) => _session.UpdateDocument(Name, Session.Key(id), Json.ToJObject(value), null, null, false, null);

        public void Update(DocumentId id, T value, string comment, bool newRevision) =>
            _session.UpdateDocument(Name, Session.Key(id), Json.ToJObject(value), null, comment, newRevision, null);

        public void Update(DocumentId id, T value, Action<Stream> content, string comment, bool newRevision = false) =>
            _session.UpdateDocument(Name, Session.Key(id), Json.ToJObject(value), Write(content), comment, newRevision, null);

        /// <summary>
        /// Passes no value, content or comment; only the status changes.
        /// </summary>
        public void ChangeStatus(DocumentId id, DocumentStatus status) =>
            _session.UpdateDocument(Name, Session.Key(id), null, null, null, false, status);

        public void Remove(DocumentId id) => _session.RemoveDocument(Name, Session.Key(id));

        public void Remove(IEnumerable<DocumentId> ids)
        {
            // The ids are copied first, so a lazy source built on this collection is not read
            // while removals are going on.
            foreach (var id in ids.ToArray())
                Remove(id);
        }

        public void Remove(Func<T, bool> predicate)
        {
            // Find returns an array, so the predicate has run on every document before any removal
            // starts.
            foreach (var envelope in Find(predicate))
                Remove(envelope.Id);
        }

        public void Delete(IDocumentEnvelope<T> envelope) => Delete(new[] { envelope });

        public void Delete(IEnumerable<IDocumentEnvelope<T>> envelopes)
        {
            // Unlike Remove, this applies the session's changes at once, and that includes any
            // other pending writes of the session.
            Remove(envelopes.Select(e => e.Id));
            _session.ApplyChanges();
        }

        public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id) => _session.RetrieveAcl(Name, id);

        public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> acl) => _session.ReplaceAcl(Name, id, acl);

        private static byte[] Write(Action<Stream> content)
        {
            // Without a callback there is no content, and the session gets null rather than an
            // empty array.
            if (content == null) return null;
            using (var stream = new MemoryStream())
            {
                content(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Every property of the selector is in the document with an equal value (names without case); a
        /// single value also matches an array holding it.</summary>
        private static bool Matches(JObject document, JObject selector)
        {
            foreach (var property in selector.Properties())
            {
                // Property names match without regard to case, so a selector key "name" finds
                // "Name".
                var value = document.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                if (value == null) return false;
                if (JToken.DeepEquals(value, property.Value)) continue;
                // A single value also matches an array holding it: the selector {"tags":"a"}
                // matches {"Tags":["a","b"]}, but {"tags":["a"]} needs an equal array. An empty
                // selector matches every document.
                if (value.Type == JTokenType.Array && property.Value.Type != JTokenType.Array &&
                    value.Children().Any(item => JToken.DeepEquals(item, property.Value)))
                    continue;
                return false;
            }
            return true;
        }
    }

    /// <summary>A collection reached by name, holding JSON objects.</summary>
    internal sealed class JsonCollection : Collection<JObject>, IDocumentCollection
    {
        public JsonCollection(Session session, string name) : base(session, name)
        {
        }
    }
}
