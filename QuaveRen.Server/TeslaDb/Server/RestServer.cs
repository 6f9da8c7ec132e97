/*
 * Serves the store's documents over HTTP by registering OWIN routes. Each handler opens a document
 * session through the request context, does its collection or access-list work inside it, and
 * writes the result as JSON. The content download is the one route that writes raw bytes instead.
 * Request bodies are read before the session opens, and a body that holds no JSON object ends the
 * request with status 400.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin;
using Owin.Routing;
using TeslaDb.Common;

namespace TeslaDb.Server
{
    /// <summary>
    /// The store's REST API over an OWIN application: documents of any collection as JSON, their
    /// content, revisions and access control lists. Callers name themselves by token
    /// (<see cref="OwinContextExtensions.GetAuthToken"/>); the resolver turns a token into a user.
    /// </summary>
    public class RestServer
    {
        /// <summary>
        /// Turns an auth token into a user; held privately and reached only through ResolveUser.
        /// </summary>
        private readonly Func<string, IUser> _resolveUser;

        public RestServer(IDocumentEngine engine, Func<string, IUser> resolveUser)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            if (resolveUser == null) throw new ArgumentNullException(nameof(resolveUser));
            Engine = engine;
            _resolveUser = resolveUser;
        }

        public IDocumentEngine Engine { get; }

        /// <summary>
        /// Calls the resolver given at construction on every call; nothing is cached here.
        /// </summary>
        internal IUser ResolveUser(string token) => _resolveUser(token);

        /// <summary>Makes the store known to every later middleware of the application.</summary>
        public IAppBuilder UseStore(IAppBuilder app) => app.Use((ctx, next) =>
        {
            ctx.Set(OwinContextExtensions.ServerKey, this);
            return next();
        });

        /// <summary>Adds the document routes under "docs/".</summary>
        public IAppBuilder UseDocumentApi(IAppBuilder app)
        {
            app.Route("docs/{collection}")
                .Get(ctx => ctx.WriteJson(ctx.OpenDocumentSession(session =>
                {
                    var collection = session.GetCollection(ctx.GetRouteValue("collection"));
                    var selector = ctx.Request.Query.Get("selector");
                    // Without a selector query every document is scanned; otherwise the selector
                    // must be a JSON object, as JObject.Parse throws on other text.
                    var documents = string.IsNullOrEmpty(selector) ? collection.Scan() : collection.FindByJson(JObject.Parse(selector));
                    return documents.Select(d => d.ToJObject()).ToArray();
                })))
                .Post(ctx =>
                {
                    // The body is read before the session opens; a body that isn't a JSON object
                    // ends the request with 400.
                    var value = RequireObject(ctx);
                    return ctx.WriteJson(ctx.OpenDocumentSession(session =>
                    {
                        var collection = session.GetCollection(ctx.GetRouteValue("collection"));
                        var givenId = ctx.Request.Query.Get("id");
                        // With an id query the document is created under that id; without one Add
                        // picks the id, and the comment query reaches only this Add branch.
                        var id = string.IsNullOrEmpty(givenId) ? collection.Add(value, ctx.Request.Query.Get("comment")) : collection.Create(givenId, value).Id;
                        return OwinContextExtensions.Metadata(collection.Get(id));
                    }));
                });

            app.Route("docs/{collection}/{id}")
                .Get(ctx => ctx.WriteJson(ctx.OpenDocumentSession(session =>
                {
                    // The route id may carry a version: "r1.5" asks for version 5 of "r1", while
                    // "r1" passes a null version.
                    var idver = RestImpl.ParseVersion(ctx.GetRouteValue("id"), false);
                    var collectionName = ctx.GetRouteValue("collection");
                    var document = session.GetCollection(collectionName).Get(idver.Item1, idver.Item2);
                    // A null result becomes DocumentNotFoundException, naming the id without its
                    // version suffix.
                    if (document == null) throw new DocumentNotFoundException(collectionName, idver.Item1);
                    return document.ToJObject();
                })))
                .Put(ctx =>
                {
                    var value = RequireObject(ctx);
                    return ctx.WriteJson(ctx.OpenDocumentSession(session =>
                    {
                        var collection = session.GetCollection(ctx.GetRouteValue("collection"));
                        // Here the route value is taken whole as the id, with no version parsing,
                        // so "r1.5" names a document "r1.5".
                        var id = (DocumentId)ctx.GetRouteValue("id");
                        // Only "true" in any letter case sets newRevision; a missing or other
                        // value leaves it false.
                        var newRevision = string.Equals(ctx.Request.Query.Get("newRevision"), "true", StringComparison.OrdinalIgnoreCase);
                        collection.Update(id, value, ctx.Request.Query.Get("comment"), newRevision);
                        return OwinContextExtensions.Metadata(collection.Get(id));
                    }));
                })
                .Delete(ctx =>
                {
                    ctx.OpenDocumentSession(session => session.GetCollection(ctx.GetRouteValue("collection")).Remove((DocumentId)ctx.GetRouteValue("id")));
                    return ctx.WriteJson(new { deleted = 1 });
                });

            app.Route("docs/{collection}/{id}/content")
                .Get(ctx =>
                {
                    // ReadDocumentContentImpl already waits for the bytes to be written, so a
                    // completed task is returned.
                    RestImpl.ReadDocumentContentImpl(ctx, ctx.GetRouteValue("collection"), ctx.GetRouteValue("id"), null, null);
                    return Task.FromResult(0);
                })
                .Put(ctx =>
                {
                    byte[] content;
                    using (var buffer = new MemoryStream())
                    {
                        // The whole body is buffered before the session opens; the write delegate
                        // passed to Update later copies these bytes.
                        ctx.Request.Body.CopyTo(buffer);
                        content = buffer.ToArray();
                    }
                    return ctx.WriteJson(ctx.OpenDocumentSession(session =>
                    {
                        var collection = session.GetCollection(ctx.GetRouteValue("collection"));
                        var id = (DocumentId)ctx.GetRouteValue("id");
                        // The current document is fetched so its JSON value can be kept while only
                        // the content is replaced.
                        var document = collection.Get(id);
                        if (document == null) throw new DocumentNotFoundException(collection.Name, id);
                        var newRevision = string.Equals(ctx.Request.Query.Get("newRevision"), "true", StringComparison.OrdinalIgnoreCase);
                        collection.Update(id, document.Value, s => s.Write(content, 0, content.Length), ctx.Request.Query.Get("comment"), newRevision);
                        return OwinContextExtensions.Metadata(collection.Get(id));
                    }));
                });

            app.Route("docs/{collection}/{id}/revisions")
                .Get(ctx => ctx.WriteJson(ctx.OpenDocumentSession(session =>
                    session.GetCollection(ctx.GetRouteValue("collection")).GetRevisions((DocumentId)ctx.GetRouteValue("id"))
                        .Select(d => d.ToJObject()).ToArray())));

            // The operations query is parsed by name, ignoring case, and defaults to "Read"; an
            // unknown name makes Enum.Parse throw ArgumentException.
            app.Route("docs/{collection}/{id}/can")
                .Get(ctx => ctx.WriteJson(new
                {
                    value = ctx.OpenDocumentSession(session => session.Can(ctx.GetRouteValue("collection"), (DocumentId)ctx.GetRouteValue("id"),
                        (Operations)Enum.Parse(typeof(Operations), ctx.Request.Query.Get("operations") ?? "Read", true)))
                }));

            app.Route("docs/{collection}/{id}/share")
                .Post(ctx =>
                {
                    ctx.OpenDocumentSession(session => session.Share(ctx.GetRouteValue("collection"), (DocumentId)ctx.GetRouteValue("id")));
                    return ctx.WriteJson(new object[0]);
                });

            // The access control list: GET reads it, UPDATE replaces it, PATCH adds the given
            // entries to it (an entry for a role already listed changes that role's operations).
            // UPDATE and PATCH take a list of ids separated by commas.
            app.Route("docs/{collection}/{id}/permissions")
                .Get(ctx => ctx.WriteJson(new
                {
                    permissions = ctx.OpenDocumentSession(session =>
                        session.RetrieveAcl(ctx.GetRouteValue("collection"), Ids(ctx).First())
                            .Select(e => new JObject { ["Role"] = e.Role, ["Operations"] = (int)e.Operations }).ToArray())
                }))
                .Update(ctx => WriteAcl(ctx, true))
                .Patch(ctx => WriteAcl(ctx, false));

            return app;
        }

        /// <summary>
        /// Shared by UPDATE and PATCH: it reads the entries once, then rewrites the list of each id
        /// in the route within one session, and replace chooses between the two modes.
        /// </summary>
        private static Task WriteAcl(IOwinContext ctx, bool replace)
        {
            // A missing body gives no entries, and array items that aren't objects are skipped, so
            // an UPDATE without a body leaves every named document with an empty list.
            var entries = (ctx.ReadJArray() ?? new JArray()).OfType<JObject>().Select(AccessControlEntry.FromJson).ToArray();
            ctx.OpenDocumentSession(session =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                foreach (var id in Ids(ctx))
                {
                    // For PATCH, old entries whose role matches a new one (ignoring case) are
                    // dropped and the new ones appended: old [Editors, Viewers] patched with
                    // [editors] gives [Viewers, editors].
                    var acl = replace
                        ? entries
                        : session.RetrieveAcl(collectionName, id)
                            .Where(e => !entries.Any(n => string.Equals(n.Role, e.Role, StringComparison.OrdinalIgnoreCase)))
                            .Concat(entries).ToArray();
                    session.ReplaceAcl(collectionName, id, acl);
                }
            });
            return ctx.WriteJson(new object[0]);
        }

        /// <summary>
        /// Splits the id route value at commas, dropping empty parts: "a,,b" gives "a" and "b".
        /// </summary>
        private static IEnumerable<DocumentId> Ids(IOwinContext ctx) =>
            ctx.GetRouteValue("id").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => (DocumentId)id);

        private static JObject RequireObject(IOwinContext ctx)
        {
            var value = ctx.ReadJObject();
            if (value == null) throw new RestException(400, "A JSON object is required.");
            return value;
        }
    }
}
