/*
 * Helpers for the storage REST handlers: answer objects that carry a document id, a top-level JSON
 * patch, audit logging and conversion between classes of the same shape. Each public AuditImpl
 * method passes an action type, an optional resource description and a detail text to Log. Log
 * drops the record when the request context offers no auditing service. The resource description
 * comes from reading the document in the collection named for its type.
 */
using System;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using TeslaDb.Server;

namespace QuaveRen.Server.Storage.Rest
{
    /// <summary>The answer of a request that changed a document: its id.</summary>
    internal sealed class ObjectWrapper<T>
    {
        public ObjectWrapper(T id)
        {
            Id = id;
        }

        public T Id { get; }
    }

    /// <summary>The answer of a request that created a document: its id.</summary>
    internal sealed class DocumentCreatedResponse<T>
    {
        public DocumentCreatedResponse(T id)
        {
            Id = id;
        }

        public T Id { get; }
    }

    internal static class RestConstants
    {
        public const string ApplicationJson = OwinContextExtensions.ApplicationJson;
    }

    /// <summary>Applies a JSON patch object: each of its properties replaces the document's property.</summary>
    internal static class PatchImpl
    {
        public static JObject ApplyPatch(JObject document, JObject patch)
        {
            // Working on a clone leaves the caller's document and the patch unchanged.
            var result = (JObject)document.DeepClone();
            // A null patch returns a plain copy. Replacement happens only at the top level:
            // patching {"a":{"x":1,"y":2}} with {"a":{"x":3}} gives {"a":{"x":3}}, and a null
            // patch value sets the property to null without removing it.
            if (patch != null)
                foreach (var property in patch.Properties())
                    result[property.Name] = property.Value.DeepClone();
            return result;
        }
    }

    /// <summary>Audit records of the storage requests, written by the auditing service when the server has one.</summary>
    internal static class AuditImpl
    {
        /// <summary>
        /// A null version concatenates as empty, giving "version ", while version 3 gives "version
        /// 3".
        /// </summary>
        public static void OnDownload<T>(IOwinContext ctx, IDocumentSession session, DocumentId id, int? version) =>
            Log(ctx, AuditActionType.Download, ResourceOf<T>(session, id), "version " + version);

        public static void OnUpload<T>(IOwinContext ctx, IDocumentSession session, DocumentId id) =>
            Log(ctx, AuditActionType.Upload, ResourceOf<T>(session, id), null);

        public static void OnOverwrite<T>(IOwinContext ctx, IDocumentSession session, DocumentId id) =>
            Log(ctx, AuditActionType.Overwrite, ResourceOf<T>(session, id), null);

        /// <summary>
        /// A report update is recorded as an upload with the detail "update".
        /// </summary>
        public static void OnUpdateReport(IOwinContext ctx, IDocumentSession session, string id) =>
            Log(ctx, AuditActionType.Upload, ResourceOf<Report>(session, id), "update");

        /// <summary>
        /// The resource is null because a sign-in concerns no document.
        /// </summary>
        public static void OnLogin(IOwinContext ctx, UserDescription user, bool authenticated) =>
            Log(ctx, AuditActionType.Logon, null, (user.FriendlyUserName) + (authenticated ? " signed in" : " failed to sign in"));

        public static void OnLogoff(IOwinContext ctx, UserDescription user) =>
            Log(ctx, AuditActionType.Logoff, null, user.FriendlyUserName + " signed out");

        private static AuditResourceInfo ResourceOf<T>(IDocumentSession session, DocumentId id)
        {
            // TryRead can return null for a missing document, which leaves ResourceName null while
            // ResourceId is still set.
            var document = session.GetCollection(Conventions.GetCollectionName<T>()).TryRead(id);
            return new AuditResourceInfo
            {
                ResourceId = (string)id,
                ResourceName = document?.Value.Value<string>("Name"),
                ResourceType = typeof(T) == typeof(Model) ? AuditResourceType.Model : AuditResourceType.Report
            };
        }

        private static void Log(IOwinContext ctx, AuditActionType action, AuditResourceInfo resource, string details)
        {
            var auditing = ctx.LookupService<IAuditingService>();
            if (auditing == null) return;
            // Each record gets a fresh GUID as its id.
            auditing.Log(new AuditRecord
            {
                Id = Guid.NewGuid().ToString(),
                OperationContext = new UserOperationContext { ActionType = action, Details = details, ResourceInfo = resource }
            });
        }
    }

    /// <summary>Turns a value into the same-shaped value of another class (schedule template data into controller contracts).</summary>
    internal static class ContractConversion
    {
        /// <summary>
        /// The value goes through a JSON tree, so properties carry over by matching names, and null
        /// stays null.
        /// </summary>
        public static T ConvertTo<T>(this object value) where T : class =>
            value == null ? null : JToken.FromObject(value).ToObject<T>();
    }
}
