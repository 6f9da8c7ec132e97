using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TeslaDb.Common
{
    /// <summary>
    /// The embedded document store: a set of named collections kept in one database file.
    /// </summary>
    public interface IDocumentEngine : IDisposable
    {
        /// <summary>Opens a unit of work for the user. Nothing is stored until ApplyChanges.</summary>
        IDocumentSession OpenSession(IUser user);

        /// <summary>Opens a session of the given kind; <see cref="IRootSession"/> needs a root user.</summary>
        T OpenSession<T>(IUser user) where T : class, IDocumentSession;

        /// <summary>The names of the collections of the registered document types.</summary>
        IEnumerable<string> GetCollections();

        /// <summary>The stored roles the user holds, the personal role included.</summary>
        IEnumerable<Role> GetUserRoles(IUser user);
    }

    /// <summary>
    /// A per-user unit of work. Reads see the session's own pending changes; ApplyChanges commits
    /// them to the database file, Dispose drops what was not applied.
    /// </summary>
    public interface IDocumentSession : IDisposable
    {
        IDocumentCollection<T> GetCollection<T>();

        /// <summary>A collection by name, with its documents as JSON objects.</summary>
        IDocumentCollection GetCollection(string name);

        /// <summary>The document, or null when there is none; AccessDeniedException without Read.</summary>
        IDocumentEnvelope<T> Get<T>(DocumentId id, int? version = null);

        /// <summary>Every document of the collection the user may read, filtered on the envelope.</summary>
        IEnumerable<IDocumentEnvelope<T>> Find<T>(Func<IDocumentEnvelope<T>, bool> predicate);

        DocumentId Insert<T>(T value);

        void Update<T>(DocumentId id, T value, string comment = null, bool newRevision = false);

        /// <summary>Removes the document with this id, whatever its collection.</summary>
        void Delete(DocumentId id);

        void ApplyChanges();

        Stream GetContent<T>(IDocumentEnvelope<T> envelope);

        Stream GetContent<T>(DocumentId id);

        IUser GetCurrentUser();

        /// <summary>A view of this unit of work acting as another user.</summary>
        IDocumentSession Impersonate(IUser user, bool keepOpen = false);

        IDocumentEnvelope<Role> GetRoleByName(string name);

        /// <summary>The document type of the collection: a registered type, or one its collection was opened with.</summary>
        Type GetDocumentType(string collectionName);

        T As<T>() where T : class, IDocumentSession;

        bool Can(string collectionName, DocumentId id, Operations operations);

        IEnumerable<AccessControlEntry> RetrieveAcl(string collectionName, DocumentId id);

        IEnumerable<AccessControlEntry> RetrieveAcl<T>(DocumentId id);

        void ReplaceAcl(string collectionName, DocumentId id, IEnumerable<AccessControlEntry> acl);

        void ReplaceAcl<T>(DocumentId id, IEnumerable<AccessControlEntry> acl);

        /// <summary>Lets the Everyone role read the document.</summary>
        void Share(string collectionName, DocumentId id);
    }

    /// <summary>
    /// A session of a root user that may also manage collections, the schema version, import and
    /// export.
    /// </summary>
    public interface IRootSession : IDocumentSession
    {
        int? DbVersion();

        void SetDbVersion(int version);

        void CreateCollection(string name);

        void DeleteCollection(string name);

        void RenameCollection(string oldName, string newName);

        IImportMapper Import(Stream stream, ImportOptions options);

        void Export(Stream stream, ExportOptions options);

        /// <summary>Makes the user with this key the owner of the document.</summary>
        void ChangeOwner(string collectionName, DocumentId id, string userKey);
    }

    /// <summary>
    /// A collection of documents. As a query it yields the values of the documents the user may
    /// read.
    /// </summary>
    public interface IDocumentCollection<T> : IQueryable<T>
    {
        string Name { get; }

        /// <summary>The number of documents the user may read.</summary>
        int Count { get; }

        /// <summary>The number of documents in the collection.</summary>
        int TotalCount { get; }

        IEnumerable<IDocumentEnvelope<T>> Scan();

        IDocumentEnvelope<T>[] Find(Func<T, bool> predicate);

        IDocumentEnvelope<TDocument>[] Find<TDocument>(Func<TDocument, bool> predicate);

        /// <summary>Documents whose JSON holds every property of the selector with an equal value.</summary>
        IDocumentEnvelope<T>[] Find(JObject selector);

        IEnumerable<IDocumentEnvelope<T>> FindAll();

        IEnumerable<IDocumentEnvelope<T>> FindByJson(JObject selector);

        IDocumentEnvelope<T> Get(DocumentId id, int? version = null);

        /// <summary>The value of the document, or null when there is none; AccessDeniedException without Read.</summary>
        T this[DocumentId id] { get; }

        /// <summary>The document, or null when it is missing or the user may not read it.</summary>
        IDocumentEnvelope<T> TryRead(DocumentId id);

        /// <summary>Every stored version of the document, oldest first.</summary>
        IEnumerable<IDocumentEnvelope<T>> GetRevisions(DocumentId id);

        Stream OpenContentRead(IDocumentEnvelope<T> envelope);

        DocumentId Add(T value, string comment = null);

        DocumentId Add(T value, Action<Stream> content, string comment = null);

        /// <summary>Adds the value, or stores it as a new version of the existing document; returns the id.</summary>
        string Put(T value, IDocumentEnvelope<T> existing, byte[] content, string comment);

        /// <summary>Adds the value under the given id.</summary>
        IDocumentEnvelope<T> Create(DocumentId id, T value);

        void Update(DocumentId id, T value);

        void Update(DocumentId id, T value, string comment, bool newRevision);

        void Update(DocumentId id, T value, Action<Stream> content, string comment, bool newRevision = false);

        void ChangeStatus(DocumentId id, DocumentStatus status);

        void Remove(DocumentId id);

        void Remove(IEnumerable<DocumentId> ids);

        void Remove(Func<T, bool> predicate);

        /// <summary>Removes the document and applies the session's changes.</summary>
        void Delete(IDocumentEnvelope<T> envelope);

        /// <summary>Removes the documents and applies the session's changes.</summary>
        void Delete(IEnumerable<IDocumentEnvelope<T>> envelopes);

        IEnumerable<AccessControlEntry> RetrieveAcl(DocumentId id);

        void ReplaceAcl(DocumentId id, IEnumerable<AccessControlEntry> acl);
    }

    /// <summary>A collection reached by name; its values are the stored JSON objects.</summary>
    public interface IDocumentCollection : IDocumentCollection<JObject>
    {
    }

    /// <summary>What the store keeps about a document besides its value.</summary>
    public interface IDocumentInfo
    {
        DocumentId Id { get; }

        int Version { get; }

        DateTime Created { get; }

        string CreatedBy { get; }

        DateTime Modified { get; }

        string ModifiedBy { get; }

        string Comment { get; }

        DocumentStatus Status { get; }

        /// <summary>The operations the session's user may perform on the document.</summary>
        Operations EffectiveOps { get; }
    }

    public interface IDocumentEnvelope : IDocumentInfo
    {
        string CollectionName { get; }
    }

    public interface IDocumentEnvelope<T> : IDocumentEnvelope
    {
        T Value { get; }

        /// <summary>The same object as Value.</summary>
        T Document { get; }
    }

    /// <summary>Translates the ids of an import file into the ids the documents got in the store.</summary>
    public interface IImportMapper
    {
        /// <summary>
        /// The store id for an imported id of the collection. A leading "$" marks an id read from
        /// document content and is dropped. An id the import did not hold is returned unchanged.
        /// </summary>
        DocumentId MapId(string oldId, string collectionName);
    }
}
