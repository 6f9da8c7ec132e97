using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Client
{
    /// <summary>
    /// A document session over the store's REST API ("docs/..." below the endpoint), acting for
    /// the user of a token. Every change is applied by the server when it is made, so ApplyChanges
    /// has nothing left to do; what only the store's own process can do (impersonation, document
    /// types, removal without a collection) is not offered.
    /// </summary>
    public class DocumentSession : IDocumentSession
    {
        /// <summary>The store address when neither the connection string nor appSettings "StoreEndpoint" names one.</summary>
        public const string DefaultEndpoint = "http://localhost:42011/api/";

        public DocumentSession(Action<JObject> errorHandler, string endpoint, string user)
        {
            Endpoint = endpoint ?? DefaultEndpoint;
            Client = new RestClient(errorHandler, Endpoint.TrimEnd('/') + "/docs/", user);
        }

        /// <summary>The base address of the store's REST API.</summary>
        public string Endpoint { get; }

        /// <summary>The REST calls of this session (urls below "docs/").</summary>
        public RestClient Client { get; }

        /// <summary>Opens a session for the token at the given address, else at the connection string of that name, else at appSettings "StoreEndpoint".</summary>
        public static IDocumentSession Open(Action<JObject> errorHandler, string authToken, string endpointName, string endpoint)
        {
            return new DocumentSession(errorHandler, endpoint ?? ResolveEndpoint(endpointName), authToken);
        }

        public static string ResolveEndpoint(string endpointName)
        {
            var named = endpointName == null ? null : ConfigurationManager.ConnectionStrings[endpointName];
            return named?.ConnectionString ?? ConfigurationManager.AppSettings["StoreEndpoint"] ?? DefaultEndpoint;
        }

        public IDocumentCollection<T> GetCollection<T>() => new RestCollection<T>(this, Conventions.GetCollectionName<T>());

        public IDocumentCollection GetCollection(string name) => new RestJsonCollection(this, name);

        public IDocumentEnvelope<T> Get<T>(DocumentId id, int? version = null) => GetCollection<T>().Get(id, version);

        public IEnumerable<IDocumentEnvelope<T>> Find<T>(Func<IDocumentEnvelope<T>, bool> predicate) => GetCollection<T>().Scan().Where(predicate).ToArray();

        public DocumentId Insert<T>(T value) => GetCollection<T>().Add(value);

        public void Update<T>(DocumentId id, T value, string comment = null, bool newRevision = false) =>
            GetCollection<T>().Update(id, value, comment, newRevision);

        public void Delete(DocumentId id) => throw new NotSupportedException("A document is removed over REST through its collection.");

        public void ApplyChanges()
        {
        }

        public Stream GetContent<T>(IDocumentEnvelope<T> envelope) => GetCollection<T>().OpenContentRead(envelope);

        public Stream GetContent<T>(DocumentId id)
        {
            var envelope = Get<T>(id);
            if (envelope == null) throw new DocumentNotFoundException(Conventions.GetCollectionName<T>(), id);
            return GetContent(envelope);
        }

        public IUser GetCurrentUser()
        {
            var json = (JObject)Client.Json("GET", "users/current/info", null);
            return Users.Create(json.Value<string>("Name"), json.Value<string>("Email"), json.Value<string>("Key"),
                json["Roles"]?.ToObject<string[]>());
        }

        public IDocumentSession Impersonate(IUser user, bool keepOpen = false) => throw new NotSupportedException("Only the store's own process may impersonate.");

        public IDocumentEnvelope<Role> GetRoleByName(string name) =>
            GetCollection<Role>().Find(new JObject { ["Name"] = name }).FirstOrDefault();

        public Type GetDocumentType(string collectionName) => throw new NotSupportedException("Document types are known to the store's own process only.");

        public T As<T>() where T : class, IDocumentSession => this as T;

        public bool Can(string collectionName, DocumentId id, Operations operations) =>
            Client.Json("GET", Url(collectionName, id, "can") + "?operations=" + Uri.EscapeDataString(operations.ToString()), null).Value<bool>("value");

        public IEnumerable<AccessControlEntry> RetrieveAcl(string collectionName, DocumentId id) =>
            Client.Json("GET", Url(collectionName, id, "permissions"), null)["permissions"].Select(AccessControlEntry.FromJson).ToArray();

        public IEnumerable<AccessControlEntry> RetrieveAcl<T>(DocumentId id) => RetrieveAcl(Conventions.GetCollectionName<T>(), id);

        public void ReplaceAcl(string collectionName, DocumentId id, IEnumerable<AccessControlEntry> acl) =>
            Client.Json("UPDATE", Url(collectionName, id, "permissions"), acl.Select(e => new { e.Role, Operations = (int)e.Operations }).ToArray());

        public void ReplaceAcl<T>(DocumentId id, IEnumerable<AccessControlEntry> acl) => ReplaceAcl(Conventions.GetCollectionName<T>(), id, acl);

        public void Share(string collectionName, DocumentId id) => Client.Json("POST", Url(collectionName, id, "share"), null);

        public void Dispose()
        {
        }

        internal static string Url(string collectionName, DocumentId id, string tail = null) =>
            Uri.EscapeDataString(collectionName) + "/" + Uri.EscapeDataString(id.ToString()) + (tail == null ? string.Empty : "/" + tail);
    }
}
