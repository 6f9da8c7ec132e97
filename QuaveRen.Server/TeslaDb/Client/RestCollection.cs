/*
 * Maps the document collection interface onto REST calls made through the session's client, and
 * caches no answer. Reads go through List or Get, which fetch JSON and wrap each object in a
 * RestEnvelope. The envelope copies the store data and converts "Value" to T. Writes go through
 * Insert and Update, which send the value as JSON. When content is given, WriteContent then sends
 * it as a separate octet-stream request. Urls start with the escaped collection name, and
 * DocumentSession.Url builds the per-document routes. RestJsonCollection is the same collection
 * with JObject values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace TeslaDb.Client
{
    /// <summary>A collection over REST; as a query, the values the user may read, fetched on each enumeration.</summary>
    internal class RestCollection<T> : DocumentQuery<T>, IDocumentCollection<T>
    {
        /// <summary>
        /// The session is kept rather than its client, so every call uses the client the session
        /// holds at that moment; ACL calls are passed straight to it.
        /// </summary>
        private readonly DocumentSession _session;

        public RestCollection(DocumentSession session, string name)
        {
            _session = session;
            Name = name;
        }

        public string Name { get; }

        private RestClient Client => _session.Client;

        /// <summary>
        /// Downloads the whole list and counts it, and TotalCount returns this same number. Both
        /// therefore count only the documents the server lists for this user.
        /// </summary>
        public int Count => Scan().Count();

        public int TotalCount => Count;

        /// <summary>
        /// Each enumeration of the query sends a fresh list request.
        /// </summary>
        protected override IEnumerable<T> ReadValues() => Scan().Select(e => e.Value);

        public IEnumerable<IDocumentEnvelope<T>> Scan() => List(null);

        /// <summary>
        /// Fetches every document and filters on the client, whereas the selector overload lets the
        /// server filter.
        /// </summary>
        public IDocumentEnvelope<T>[] Find(Func<T, bool> predicate) => Scan().Where(e => predicate(e.Value)).ToArray();

        /// <summary>
        /// A new collection over the same name reads the same documents as TDocument.
        /// </summary>
        public IDocumentEnvelope<TDocument>[] Find<TDocument>(Func<TDocument, bool> predicate) => new RestCollection<TDocument>(_session, Name).Find(predicate);

        public IDocumentEnvelope<T>[] Find(JObject selector) => List(selector).ToArray();

        public IEnumerable<IDocumentEnvelope<T>> FindAll() => Scan();

        public IEnumerable<IDocumentEnvelope<T>> FindByJson(JObject selector) => List(selector);

        public IDocumentEnvelope<T> Get(DocumentId id, int? version = null)
        {
            // A null reference or an empty id returns null without sending a request.
            if (ReferenceEquals(id, null) || id.IsNull) return null;
            // Id and version are escaped together as one segment. For example, Name "reports", id
            // "a b" and version 2 give "reports/a%20b.2".
            var url = Uri.EscapeDataString(Name) + "/" + Uri.EscapeDataString(id + (version.HasValue ? "." + version.Value : string.Empty));
            // A 404 comes back as null, and any other error status still goes to the error handler
            // and is rethrown.
            var data = Client.Send("GET", url, null, null, notFoundIsNull: true);
            return data == null ? null : Read(JObject.Parse(System.Text.Encoding.UTF8.GetString(data)));
        }

        public T this[DocumentId id]
        {
            get
            {
                var envelope = Get(id);
                return envelope == null ? default(T) : envelope.Value;
            }
        }

        public IDocumentEnvelope<T> TryRead(DocumentId id)
        {
            // Only AccessDeniedException is swallowed, because a missing document already gives
            // null from Get; any other exception passes through.
            try
            {
                return Get(id);
            }
            catch (AccessDeniedException)
            {
                return null;
            }
        }

        public IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id) =>
            Client.Json("GET", DocumentSession.Url(Name, id, "revisions"), null).Select(j => Read((JObject)j)).ToArray();

        /// <summary>
        /// Fetches the content of the envelope's own version, reading all of it into memory. A 404
        /// is thrown here, not turned into null.
        /// </summary>
        public Stream OpenContentRead(IDocumentEnvelope<T> envelope) =>
            new MemoryStream(Client.Send("GET", Uri.EscapeDataString(Name) + "/" + Uri.EscapeDataString(envelope.Id + "." + envelope.Version) + "/content", null, null));

        public DocumentId Add(T value, string comment = null) => Insert(value, comment, null);

        /// <summary>
        /// Makes two requests. If the content write fails, the document stays added without
        /// content.
        /// </summary>
        public DocumentId Add(T value, Action<Stream> content, string comment = null)
        {
            var id = Insert(value, comment, null);
            WriteContent(id, content, comment, false);
            return id;
        }

        public string Put(T value, IDocumentEnvelope<T> existing, byte[] content, string comment)
        {
            // Without an existing document the value is inserted; with one, it is stored as a new
            // revision of that id.
            var id = existing == null ? Insert(value, comment, null) : existing.Id;
            if (existing != null)
                Update(id, value, comment, true);
            // Content goes up after the value, with newRevision false.
            if (content != null)
                WriteContent(id, s => s.Write(content, 0, content.Length), comment, false);
            return (string)id;
        }

        /// <summary>
        /// Sends the id as a query parameter and then reads the document back, so this takes two
        /// requests and returns null if the read gets a 404.
        /// </summary>
        public IDocumentEnvelope<T> Create(DocumentId id, T value) => Get(Insert(value, null, id));

        public void Update(DocumentId id, T value) => Update(id, value, null, false);

        /// <summary>
        /// Comment and revision flag travel in the query string, and the answer is ignored.
        /// </summary>
        public void Update(DocumentId id, T value, string comment, bool newRevision) =>
            Client.Json("PUT", DocumentSession.Url(Name, id) + Query(comment, newRevision), JToken.FromObject(value));

        public void Update(DocumentId id, T value, Action<Stream> content, string comment, bool newRevision = false)
        {
            Update(id, value, comment, newRevision);
            WriteContent(id, content, comment, false);
        }

        /// <summary>
        /// Always throws; no status change is sent to the server.
        /// </summary>
        public void ChangeStatus(DocumentId id, DocumentStatus status) => throw new NotSupportedException("The status of a document is changed by the store's own process.");

        public void Remove(DocumentId id) => Client.Json("DELETE", DocumentSession.Url(Name, id), null);

        public void Remove(IEnumerable<DocumentId> ids)
        {
            // The ids are copied first, so a lazy sequence is read once before any delete. Each id
            // then costs one request, and a failure part way leaves the earlier ones removed.
            foreach (var id in ids.ToArray())
                Remove(id);
        }

        public void Remove(Func<T, bool> predicate) => Remove(Find(predicate).Select(e => e.Id));

        public void Delete(IDocumentEnvelope<T> envelope) => Remove(envelope.Id);

        public void Delete(IEnumerable<IDocumentEnvelope<T>> envelopes) => Remove(envelopes.Select(e => e.Id));

        public IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id) => _session.RetrieveAcl(Name, id);

        public void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> acl) => _session.ReplaceAcl(Name, id, acl);

        private DocumentId Insert(T value, string comment, DocumentId id)
        {
            var query = new List<string>();
            if (comment != null) query.Add("comment=" + Uri.EscapeDataString(comment));
            if (!ReferenceEquals(id, null) && !id.IsNull) query.Add("id=" + Uri.EscapeDataString(id.ToString()));
            // Query parts are joined with "&". For example, comment "x" and id "7" give
            // "reports?comment=x&id=7", and a null or empty id is left out. The answer is read
            // either as a bare string or from its "Id" property.
            var answer = Client.Json("POST", Uri.EscapeDataString(Name) + (query.Count > 0 ? "?" + string.Join("&", query) : string.Empty), JToken.FromObject(value));
            // The store's own routes (such as docs/tags) answer with the bare id.
            return new DocumentId(answer.Type == JTokenType.String ? (string)answer : answer.Value<string>("Id"));
        }

        private void WriteContent(DocumentId id, Action<Stream> content, string comment, bool newRevision)
        {
            // A null callback sends nothing.
            if (content == null) return;
            using (var buffer = new MemoryStream())
            {
                // The callback writes into a memory buffer, so the whole content is sent in one
                // request with a known length.
                content(buffer);
                Client.Send("PUT", DocumentSession.Url(Name, id, "content") + Query(comment, newRevision), buffer.ToArray(), "application/octet-stream");
            }
        }

        /// <summary>
        /// newRevision is always present. For example, (null, true) gives "?newRevision=true" and
        /// ("fix a", false) gives "?newRevision=false&amp;comment=fix%20a".
        /// </summary>
        private static string Query(string comment, bool newRevision) =>
            "?newRevision=" + (newRevision ? "true" : "false") + (comment == null ? string.Empty : "&comment=" + Uri.EscapeDataString(comment));

        private IEnumerable<IDocumentEnvelope<T>> List(JObject selector)
        {
            // The selector is sent as compact JSON in one escaped query value; a null selector
            // lists the whole collection.
            var url = Uri.EscapeDataString(Name) + (selector == null ? string.Empty : "?selector=" + Uri.EscapeDataString(selector.ToString(Newtonsoft.Json.Formatting.None)));
            // The answer is taken as an array of objects and copied to an array, so one request
            // serves every later enumeration.
            return Client.Json("GET", url, null).Select(j => Read((JObject)j)).ToArray();
        }

        private static IDocumentEnvelope<T> Read(JObject json) => new RestEnvelope<T>(json);
    }

    internal sealed class RestJsonCollection : RestCollection<JObject>, IDocumentCollection
    {
        public RestJsonCollection(DocumentSession session, string name) : base(session, name)
        {
        }
    }

    /// <summary>A document as the REST API sends it: its store data and, under "Value", its value.</summary>
    internal sealed class RestEnvelope<T> : IDocumentEnvelope<T>
    {
        public RestEnvelope(JObject json)
        {
            Id = new DocumentId(json.Value<string>("Id"));
            CollectionName = json.Value<string>("CollectionName");
            Version = json.Value<int>("Version");
            Created = json.Value<DateTime>("Created");
            CreatedBy = json.Value<string>("CreatedBy");
            Modified = json.Value<DateTime>("Modified");
            ModifiedBy = json.Value<string>("ModifiedBy");
            Comment = json.Value<string>("Comment");
            DocumentStatus status;
            // A missing or unknown status leaves the default value of DocumentStatus.
            Enum.TryParse(json.Value<string>("Status"), out status);
            Status = status;
            // The operations arrive as an integer and are cast directly.
            EffectiveOps = (Operations)json.Value<int>("EffectiveOps");
            var value = json["Value"];
            // A missing or JSON-null "Value" gives default(T); otherwise it is converted with the
            // default serializer settings.
            Value = value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        public DocumentId Id { get; }

        public string CollectionName { get; }

        public int Version { get; }

        public DateTime Created { get; }

        public string CreatedBy { get; }

        public DateTime Modified { get; }

        public string ModifiedBy { get; }

        public string Comment { get; }

        public DocumentStatus Status { get; }

        public Operations EffectiveOps { get; }

        public T Value { get; }

        public T Document => Value;
    }
}
