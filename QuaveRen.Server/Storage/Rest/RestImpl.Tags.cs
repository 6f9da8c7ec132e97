/*
 * Wires OWIN middleware and routes for the tag (category) endpoints, and implements creating and
 * patching tags and assigning tags to reports. One middleware keeps a service provider in the OWIN
 * context while a request runs, and GetService, LookupService and GetController read it back. The
 * route handlers hand each request to a matching handler method. Tag and report edits check
 * permissions with the caller's session, then do the writes through a session impersonating
 * Users.LocalAdmin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Servicing;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin;
using Owin.Routing;
using TeslaDb.Common;
using TeslaDb.Server;
using AccessDeniedException = TeslaDb.Common.AccessDeniedException;

namespace QuaveRen.Server.Storage.Rest
{

    using Array = System.Array;

    internal static partial class RestImpl
    {
        /// <summary>
        /// Stores the provider under KeyServices before the downstream pipeline runs and sets it
        /// back to null once the pipeline completes, so it must be registered ahead of any
        /// middleware that resolves services.
        /// </summary>
        static IAppBuilder UseServices(this IAppBuilder app, Servicing.IServiceProvider serviceProvider)
        {
            if (app == null)
                throw new ArgumentNullException("app");
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            return app.Use(async (context, next) =>
            {
                context.Set(KeyServices, serviceProvider);
                await next();
                context.Set<Servicing.IServiceProvider>(KeyServices, null);
            });
        }

        public static T GetService<T>(this IOwinContext context) where T : class
        {
            // Without a provider in the context, NullServiceProvider.Instance is used, so the
            // lookup below finds no service and the method throws InvalidOperationException naming
            // typeof(T).
            var services = context.Get<Servicing.IServiceProvider>(KeyServices) ?? NullServiceProvider.Instance;
            var service = services.Get<T>();
            if (service == null)
                throw new InvalidOperationException(string.Format(Storage.Resources.SR.NoServiceAvailable,
                    typeof(T).Name));
            return service;
        }

        public static T LookupService<T>(this IOwinContext context) where T : class
        {
            // Same lookup as GetService, but a missing service comes back as null instead of an
            // exception.
            var services = context.Get<Servicing.IServiceProvider>(KeyServices) ?? NullServiceProvider.Instance;
            return services.Get<T>();
        }

        static IControllerService GetController(this IOwinContext context)
        {
            // Resolved through GetService, so a missing IControllerService already raises
            // InvalidOperationException there.
            var controller = context.GetService<IControllerService>();
            if (controller == null)
                throw new InvalidOperationException(Storage.Resources.SR.NoControllerService);
            return controller;
        }

        static IAppBuilder UseServerInfoApi(this IAppBuilder app)
        {
            if (app == null)
                throw new ArgumentNullException("app");

            app.Get("serverinfo", async ctx =>
            {
                await GetAbout(ctx);
            });
            return app;
        }

        static JObject[] Sort(JObject[] input)
        {
            // Sorts the caller's array in place with TagComparer and returns that same instance.
            Array.Sort(input, new TagComparer());
            return input;
        }

        public static IAppBuilder UseTagsApi(this IAppBuilder app)
        {
            // GET lists the tags and POST adds them; PATCH and DELETE on docs/tags/{id} and POST
            // on docs/tags/assign write their result back as JSON.
            app.Route("docs/tags")
                .Get(async (IOwinContext ctx) =>
                {
                    await ctx.WriteJson(GetTags(ctx));
                })
                .Post(async (ctx) =>
                {
                    await AddTags(ctx);
                });

            app.Get("docs/tags/count", async (ctx) =>
            {
                await GetStat(ctx);
            });

            app.Route("docs/tags/{id}")
                .Patch(async (ctx) =>
                {
                    await ctx.WriteJson(PatchTag(ctx));
                })
                .Delete(async (ctx) =>
                {
                    await ctx.WriteJson(DeleteTag(ctx));
                });

            app.Route("docs/tags/assign")
                .Post(async (ctx) =>
                {
                    await ctx.WriteJson(AssignTags(ctx));
                });
            return app;
        }

        private static void AssignTagsToMultipleReports(JArray reportIds, JArray tags, IDocumentSession session,
            string collectionName, bool systemOnly)
        {
            // For several reports, each report's new set is the requested tags plus the tags it
            // does not share with every other report. Example: A{x,y}, B{x,z} with request [w]
            // gives common {x} and filter {x,w}, so A gets [w,y] and B gets [w,z], and x is not
            // carried over.
            if (reportIds.Count > 1)
            {
                var tagsToAssign = tags.Select(tag => (string)tag).ToList();
                var commonTags = GetCommonTags(session, reportIds);
                var tagsFilter = commonTags.Concat(tagsToAssign).ToList();
                foreach (var reportId in reportIds)
                {
                    var report = session.GetCollection<Report>().Get((string)reportId);
                    // Ids that do not resolve to a report are skipped.
                    if (report == null) continue;
                    var currentReportTags = (report.Value.Tags ?? new DocumentId[0]).Select(tag => (string)tag).ToList();
                    var tagsForRemoval = currentReportTags.Where(tag => !tagsFilter.Contains(tag)).ToList();
                    var newTags = new JArray(tagsToAssign.Concat(tagsForRemoval));
                    Assign(session, collectionName, (string)reportId, newTags, systemOnly);
                }
            }
            else
            {
                // With no ids the id passed is null, and Assign rejects it with ArgumentException.
                Assign(session, collectionName, reportIds.Count == 1 ? (string)reportIds[0] : null, tags, systemOnly);
            }
        }

        private static List<string> GetCommonTags(IDocumentSession session, JArray reportIds)
        {
            // Intersects tag ids across the reports that exist. The Aggregate seed is null, so at
            // least one id must resolve to a report; otherwise the Select that follows receives
            // null.
            return reportIds
                .Select(reportId => session.GetCollection<Report>().Get((string)reportId))
                .Select(x => x != null ? x.Value : null)
                .Where(report => report != null)
                .Select(report => report.Tags ?? new DocumentId[0])
                .Aggregate((IEnumerable<DocumentId>)null, (current, filter) => current == null ? filter : current.Intersect(filter))
                .Select(id => (string)id)
                .ToList();
        }

        private static DocumentId AddTag(this IDocumentSession session, JObject obj)
        {
            // ParentTags is taken out of the object before it is stored, so parent ids are never
            // saved on the new tag. Parent links are written after Add, once the new id exists.
            JArray parentsIds = null;
            var prop = obj.Property("ParentTags");
            if (prop != null)
            {
                parentsIds = prop.Value as JArray;
                obj.Remove("ParentTags");
            }

            var collection = session.GetCollection("tags");
            var name = obj.Value<string>("Name");
            if (String.IsNullOrEmpty(name))
                throw new InvalidOperationException("Non-empty category name is required");

            var parents = ConvertToDocIds(parentsIds);
            var tags = parents != null ? parents.Select(id => session.Get<Tag>(id)).ToArray() : new IDocumentEnvelope<Tag>[0];
            // A missing IsSystem property reads as false.
            var isSystem = obj.Value<bool>("IsSystem");
            
            if (isSystem)
                CheckSystemParents(tags);

            // DocumentId.Null is passed because the tag has no id yet; the name is made unique
            // among the chosen parents.
            obj["Name"] = MakeUniqueNameOnLevel(
                name, DocumentId.Null, isSystem, tags, session);

            var id = collection.Add(obj);
            if (parentsIds != null)
            {
                // Parent tags are updated under a LocalAdmin-impersonated session rather than the
                // caller's session.
                using (var superSession = session.Impersonate(Users.LocalAdmin))
                {
                    UpdateParents(superSession, id, parents);
                }
            }
            return id;
        }

        private static IDocumentEnvelope<Tag> PatchTag(IDocumentSession session, DocumentId docid, DocumentId[] parentsIds, JObject patch)
        {
            var tags = session.GetCollection<Tag>();
            var current = tags.Get(docid);
            // Returns null for an unknown id. The favorites tag is rejected before any write
            // happens.
            if (current == null) return null;
            if (current.Value.IsFavorites)
                throw new InvalidOperationException("Changes to favorites category are not allowed!");
            using (var superSession = session.Impersonate(Users.LocalAdmin))
            {
                var tagCollection = superSession.GetCollection<Tag>();
                var allTags = tagCollection.Scan().ToArray();

                // The cycle check runs against the full tag set before any parent is changed, so a
                // rejected move leaves nothing half written.
                CheckCycles(docid, parentsIds, allTags);

                // Parent ids that do not resolve to a tag are dropped.
                var parentTags = parentsIds.IfNotNull(ids => ids.Select(id => superSession.Get<Tag>(id)).Where(x => x != null).ToArray());
                
                if (current.Value.IsSystem)
                    CheckSystemParents(parentTags);

                var previousParents = allTags.Where(
                    t => t.Value.ChildTags != null && t.Value.ChildTags.Contains(docid)).ToArray();

                // Name uniqueness is checked before the parent links change, using both the new
                // and the previous parents.
                EnsureNameIsUnique(current, patch, parentTags, previousParents, session);

                // The tag is detached from every previous parent even when parentsIds is null. In
                // that case it is not re-attached, so it ends up with no parent.
                foreach (var parent in previousParents)
                {
                    var tag = parent.Value;
                    var cs = parent.Value.ChildTags;
                    tag.ChildTags = cs.Where(id => id != docid).ToArray();
                    tagCollection.Update(parent.Id, parent.Value);
                }
                if (parentsIds != null)
                {
                    UpdateParents(superSession, docid, parentsIds);
                }
            }
            // ChildTags is taken from before the patch and put back afterwards, so a patch cannot
            // change a tag's children.
            var childTags = current.Value.ChildTags;
            var obj =
                PatchImpl
                    .ApplyPatch(JObject.FromObject(current.Value), patch)
                    .ToObject<Tag>();
            obj.ChildTags = childTags;
            tags.Update(docid, obj);
            // Reads the tag back so the caller gets the stored version.
            return tags.Get(docid);
        }

        /// <summary>
        /// Assign stuff
        /// </summary>
        /// <param name="session">Document session (assume impersonated user).</param>
        /// <param name="collectionName">Name of collection to find document in.</param>
        /// <param name="id">Id of a document to assign labels to.</param>
        /// <param name="tags">Labels to assign.</param>
        private static void Assign(IDocumentSession session, String collectionName, String id, JArray tags,
            Boolean systemOnly)
        {
            // Both the collection name and the document id are required.
            if (String.IsNullOrEmpty(collectionName))
                throw new ArgumentException("Collection was not specified.");

            if (String.IsNullOrEmpty(id))
                throw new ArgumentException("Document id was not specified.");

            // use fast access check here
            if (!session.Can(collectionName, id, Operations.Write))
                throw new AccessDeniedException(id);

            // The caller's write right on the document has already been checked above. Reads and
            // writes from here on use the LocalAdmin session.
            using (var superSession = session.Impersonate(Users.LocalAdmin, true))
            {
                var collection = superSession.GetCollection(collectionName);
                var report = collection.Get(id);
                if (report == null)
                    throw new DocumentNotFoundException(collectionName, id);

                var user = session.GetCurrentUser();
                var isUserAdmin = IsAllowedToAssignSystemTags(user, superSession);
                // A systemOnly request from a user who may not assign system tags returns without
                // changing anything and without calling ApplyChanges.
                if (systemOnly && !isUserAdmin)
                    return;
                var sysTags =
                    superSession.GetCollection<Tag>()
                        .Scan()
                        .Where(t => t.Value.IsSystem)
                        .ToDictionary(t => t.Id, t => t.Value);
                // Personal tags are the non-system tags the caller's session can see that the
                // caller created; names are compared case-insensitively.
                var personalTags = session.GetCollection<Tag>()
                    .Scan()
                    .Where(t => !t.Value.IsSystem && String.Equals(t.CreatedBy, user.Name, StringComparison.InvariantCultureIgnoreCase))
                    .ToDictionary(t => t.Id, t => t.Value);
                JArray oldTags = report.Value["Tags"] as JArray ?? new JArray();

                // Outside systemOnly, the caller's personal tags on the report are replaced by the
                // request; other users' personal tags stay. With systemOnly, only system tags in
                // the request are kept.
                if (!systemOnly)
                {
                    oldTags = new JArray(oldTags.Where(tagId => !personalTags.ContainsKey(tagId.ToObject<String>())));
                }
                else
                {
                    tags = new JArray(tags.Where(tagId => sysTags.ContainsKey(tagId.ToObject<String>())));
                }

                // Admins replace the report's system tags. For other users, system tags are
                // stripped from the request, so existing system tags stay as they are.
                if (isUserAdmin)
                    oldTags = new JArray(oldTags.Where(tagId => !sysTags.ContainsKey(tagId.ToObject<String>())));
                else
                    tags = new JArray(tags.Where(tagId => !sysTags.ContainsKey(tagId.ToObject<String>())));
                // Appends requested tags not already present. Example: a non-admin with old
                // [p1,s1,o1] (personal, system, other user's) requesting [p2,s2,o1] gets old
                // [s1,o1], request [p2,o1], result [s1,o1,p2].
                report.Value["Tags"] = new JArray(oldTags.Concat(tags.Where(tagId => !oldTags.Any(old => JToken.DeepEquals(old, tagId)))));
                collection.Update(id, report.Value);
            }

            // Commits the caller's session after the impersonated session has been disposed.
            session.ApplyChanges();
        }
    }
}
