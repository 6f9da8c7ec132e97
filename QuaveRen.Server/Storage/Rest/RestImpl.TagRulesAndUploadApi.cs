/*
 * Helpers for editing tag documents and the routes that download stored document content. Before a
 * tag is saved, its proposed parents can be checked for cycles and for being system tags, and its
 * name can be given a numeric suffix so it does not clash with siblings on the same level.
 * UpdateParents and Push then add the tag's id to each parent's ChildTags array. On the download
 * path, each request goes through TeslaDb's ReadDocumentContentImpl, with a callback that changes
 * the content of reports and models and with GetFileName choosing the file extension.
 */
using System.Reflection;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Storage.Rest
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using QuaveRen.Server.Security;
    using Documents;
    using QuaveRen.Server.Extensions;
    using Microsoft.Owin;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Owin;
    using TeslaDb.Common;
    using TeslaDb.Server;
    using Owin.Routing;

    internal static partial class RestImpl
    {
        /// <summary>
        /// Each role name is looked up in the supersession, and names with no role are skipped. The
        /// user passes if any permission on any role targets "$root" with any operations, or
        /// targets "assign_system_tags" with exactly Operations.All. Both names are matched
        /// ignoring case.
        /// </summary>
        static bool IsAllowedToAssignSystemTags(IUser user, IDocumentSession supersession) => user.Roles.Select(roleName => new { roleName, role = supersession.GetRoleByName(roleName) })
            .Where(a => a.role != null)
            .SelectMany(a => a.role.Value.Permissions)
            .Any(permission => string.Equals(permission.Object, "$root", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(permission.Object, "assign_system_tags", StringComparison.OrdinalIgnoreCase) && permission.Ops == Operations.All));

        static void CheckCycles(DocumentId docid, DocumentId[] parentsIds, IDocumentEnvelope<Tag>[] allTags)
        {
            // A null parent list means the parents are not changing, so no check is run.
            if (parentsIds != null && HasCycles(docid, parentsIds, allTags))
            {
                throw new InvalidOperationException("Categories cycles are not allowed.");
            }
        }

        static void CheckSystemParents(IDocumentEnvelope<Tag>[] parentTags)
        {
            if (parentTags != null)
            {
                // All() returns true for an empty array, so an empty parent list passes.
                if (!parentTags.All(t => t.Value.IsSystem))
                {
                    throw new InvalidOperationException("For system category only system parents are allowed.");
                }
            }
        }

        static void EnsureNameIsUnique(IDocumentEnvelope<Tag> tag, JObject patch, IDocumentEnvelope<Tag>[] parentTags, IDocumentEnvelope<Tag>[] prevParents, IDocumentSession session)
        {
            // The name in the patch takes priority over the stored one. The result is written back
            // only when a suffix was needed, so an unchanged name adds nothing to the patch.
            var oldName = patch.Value<string>("Name") ?? tag.Value.Name;
            // The new parents define the level when they are given; otherwise the tag's previous
            // parents are used.
            var newName = MakeUniqueNameOnLevel(oldName, tag.Id, tag.Value.IsSystem, parentTags ?? prevParents, session);
            if (!string.Equals(newName, oldName, StringComparison.Ordinal))
            {
                patch["Name"] = newName;
            }
        }

        static string MakeUniqueNameOnLevel(string name, DocumentId docId, bool isSystem, IDocumentEnvelope<Tag>[] parentTags, IDocumentSession session)
        {
            var user = session.GetCurrentUser().Name;
            // Only tags the caller can see count as siblings. For a system tag these are system
            // tags; otherwise they are the current user's own tags plus all system tags.
            var visibleTags = session.GetCollection<Tag>().Scan()
                .Where(t => isSystem ? t.Value.IsSystem : t.CreatedBy == user || t.Value.IsSystem)
                .ToDictionary(t => t.Id, t => t);

            Func<DocumentId, IDocumentEnvelope<Tag>> findChild = id =>
                {
                    IDocumentEnvelope<Tag> child;
                    visibleTags.TryGetValue(id, out child);
                    return child;
                };

            // With parents, the level is the union of their ChildTags. With an empty array it is
            // the root level: every visible tag that no visible tag lists as a child.
            var childrenIds = parentTags.Length > 0 ? parentTags.Where(parentTag => parentTag != null && parentTag.Value.ChildTags != null).SelectMany(parentTag => parentTag.Value.ChildTags, (parentTag, childId) => childId) : visibleTags.Keys.Where(tagId => visibleTags.Values.All(x => x.Value.ChildTags == null || !x.Value.ChildTags.Contains(tagId)));

            // The tag's own id is left out, so keeping its current name is not a clash. Child ids
            // that are not visible are dropped by findChild returning null.
            var levelNames = new HashSet<string>(childrenIds.Where(childId => childId != docId).Select(childId => new { childId, child = findChild(childId) }).Where(a => a.child != null).Select(a => a.child.Value.Name), StringComparer.InvariantCulture);

            int labelIndex = 0;
            string newName = name;
            // The suffix is always built from the base name, not the last candidate. If "Sales"
            // and "Sales (1)" are taken, the result is "Sales (2)".
            while (levelNames.Contains(newName))
            {
                newName = string.Format("{0} ({1})", name, ++labelIndex);
            }

            return newName;
        }

        static bool HasCycles(DocumentId startTagId, IEnumerable<DocumentId> parentTags, IDocumentEnvelope<Tag>[] allTags)
        {
            if (parentTags == null) return false;

            // chain holds the current path upward from the tag being edited. A cycle exists when a
            // parent already on that path is reached again.
            var chain = new HashSet<DocumentId> { startTagId };

            Func<IEnumerable<DocumentId>, bool> hasCycles = null;
            hasCycles = ids =>
            {
                foreach (var parentId in ids)
                {
                    if (chain.Contains(parentId)) return true;
                    chain.Add(parentId);
                    // The walk climbs through every tag that lists parentId as a child. For
                    // example, if A gets parent B and A already lists B as a child, then
                    // GetParents(B) yields A, which is in chain, so the result is true.
                    if (hasCycles(GetParents(allTags, parentId).Select(x => x.Id))) return true;
                    // Removing the id on the way back means two branches that reach the same
                    // ancestor (a diamond) are not reported as a cycle.
                    chain.Remove(parentId);
                }
                return false;
            };

            return hasCycles(parentTags);
        }

        /// <summary>
        /// A null array gives null, which callers treat as "parents not given". Items that are not
        /// JValues, or whose value is null or not a string, are skipped.
        /// </summary>
        static DocumentId[] ConvertToDocIds(JArray array) => array == null ? null : array.OfType<JValue>().Select(jvalue => jvalue.IfNotNull(x => x.Value)).OfType<string>().Select(id => new DocumentId(id)).ToArray();

        static IEnumerable<IDocumentEnvelope<Tag>> GetParents(IEnumerable<IDocumentEnvelope<Tag>> allTags, DocumentId tagId) => allTags.Where(tag => tag.Value.ChildTags.IfNotNull(x => x.Contains(tagId)));

        static void UpdateParents(IDocumentSession session, DocumentId tagId, DocumentId[] parentTags)
        {
            var collection = session.GetCollection("tags");
            // This works on the raw "tags" collection as JObjects. Ids that TryRead cannot find
            // are skipped.
            var parents = parentTags.Select(id => new { id, parent = collection.TryRead(id) }).Where(a => a.parent != null).Select(a => a.parent);
            foreach (var parent in parents)
            {
                Push(parent.Value, "ChildTags", JToken.FromObject(tagId));
                collection.Update(parent.Id, parent.Value);
            }
        }

        static void Push(JObject obj, string property, JToken item)
        {
            var p = obj.Property(property);
            // A missing property, or one that holds something other than an array, is replaced by
            // a new array containing only the item.
            if (p == null || !(p.Value is JArray))
            {
                obj[property] = new JArray(item);
            }
            else
            {
                ((JArray)p.Value).Add(item);
            }
        }

        #region Upload

        /// <summary>
        /// The routes for POST upload and POST update are registered here, but their handlers are
        /// defined elsewhere. The app is returned so calls can be chained.
        /// </summary>
        public static IAppBuilder UseUploadApi(this IAppBuilder app)
        {
            app.Get("docs/{collection}/{id}/download", ctx =>
            {
                var collectionName = ctx.GetRouteValue("collection");
                var idrev = ctx.GetRouteValue("id");
                DownloadDocument(ctx, collectionName, idrev);
                return Task.FromResult(0);
            });
            app.Route("docs/{collection}/upload").Post(Upload);
            app.Route("docs/{collection}/{id}/upload").Post(Update);
            return app;
        }

        internal static void DownloadDocument(IOwinContext ctx, string collectionName, string idrev)
        {
            // Reports, models and other collections each get their own handling; other collections
            // return their stored content unchanged.
            if (IsCollection<Report>(collectionName))
            {
                GetContent(ctx, collectionName, idrev, (session, doc, stream) =>
                {
                    var collection = session.GetCollection<Report>();
                    var idver = global::TeslaDb.Server.RestImpl.ParseVersion(idrev, false);
                    var report = collection.Get(idver.Item1, idver.Item2);
                    if (report == null)
                    {
                        // If the requested report version is not found, the stream is returned
                        // unchanged.
                        return stream;
                    }

                    if (report.Value.Type == ReportType.CodeBased)
                    {
                        var assemblyId = report.Value.AssemblyResourceId;
                        var assemblyResource = assemblyId.IfNotNull(id => session.Get<Resource>((DocumentId)id));
                        if (assemblyResource == null)
                        {
                            throw new DocumentNotFoundException("Assembly was not found for code based report");
                        }

                        // A code-based report downloads its compiled assembly resource instead of
                        // its own stored content.
                        return session.GetContent(assemblyResource);
                    }

                    var data = stream.ToByteArray();
                    string[] resourcesLinks;
                    // PatchReportLinks rewrites the bytes in place through ref data, turning
                    // resource id links into names (IdToName). The patched buffer then becomes the
                    // returned stream.
                    ReportPatchImpl.PatchReportLinks(collection, (string)report.Id, report.Value.Type, PatchAction.IdToName,
                        ref data, out resourcesLinks);
                    AuditImpl.OnDownload<Report>(ctx, session, idver.Item1, idver.Item2);
                    return new MemoryStream(data);
                });
            }
            else if (IsCollection<Model>(collectionName))
            {
                GetContent(ctx, collectionName, idrev, (session, doc, stream) =>
                {
                    // The model content is patched with the version of the document being served,
                    // and the download is audited.
                    var newData = ModelPatcher.Patch(stream, doc.Version, null);
                    AuditImpl.OnDownload<Model>(ctx, session, doc.Id, doc.Version);
                    return newData;
                });
            }
            else
                GetContent(ctx, collectionName, idrev);
        }

        /// <summary>
        /// When processContent is null, the content is sent as stored. GetFileName is passed along
        /// to name the downloaded file.
        /// </summary>
        static void GetContent(IOwinContext ctx, string collectionName, string idrev, Func<IDocumentSession, IDocumentEnvelope<JObject>, Stream, Stream> processContent = null) => global::TeslaDb.Server.RestImpl.ReadDocumentContentImpl(ctx, collectionName, idrev, processContent, GetFileName);

        #endregion

        static string GetFileName(Type type, JObject document)
        {
            // Path.ChangeExtension replaces any existing extension, so a pagination report named
            // "Sales.v2" downloads as "Sales.rdlx".
            var docName = document.Value<string>("Name") ?? String.Empty;
            if (type == typeof(Report))
            {
                var report = document.ToObject<Report>();
                switch (report.Type)
                {
                    case ReportType.Legacy:
                        return Path.ChangeExtension(docName, "rpx");
                    case ReportType.CodeBased:
                        return Path.ChangeExtension(docName, "dll");
                    case ReportType.Pagination:
                    // Pagination reports and any report type not listed get the rdlx extension.
                    default:
                        return Path.ChangeExtension(docName, "rdlx");
                }
            }

            if (type == typeof(Theme))
                return Path.ChangeExtension(docName, "rdlx-theme");

            if (type == typeof(ReportStyle))
                return Path.ChangeExtension(docName, "style");

            if (type == typeof(Model) || type == typeof(ModelDraft))
                return Path.ChangeExtension(docName, "datamodel");

            // Types not listed keep the document name exactly as stored.
            return docName;
        }
    }
}
