using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin.Routing;
using TeslaDb.Common;
using TeslaDb.Server;


namespace QuaveRen.Server.Storage.Rest
{
    static partial class RestImpl
    {

        #if false // other product version: its document tree, trash and atom types are missing, and nothing registers it
        public static async Task AtomPost(IOwinContext ctx)
        {
            var input = ctx.ReadJToken();
            var result = ctx.OpenDocumentSession(session => session.AtomPost(input));

            await ctx.WriteJson(result);
        }
        #endif


        #if false // other product version: its document tree, trash and atom types are missing, and nothing registers it
        public static async Task AtomQuery(IOwinContext ctx)
        {
            var selectorText = ctx.Request.Query["selector"];
            // A missing or empty selector matches with an empty object.
            var selector = String.IsNullOrEmpty(selectorText)
                ? new JObject()
                : JObject.Parse(selectorText);
            var queryType = ctx.Request.Query["type"];
            // Any value other than "personal", ignoring case, gives a non-personal query.
            var personalQuery = String.Equals(queryType, "personal", StringComparison.OrdinalIgnoreCase);

            var result = ctx.OpenDocumentSession(session => session.AtomQuery(personalQuery, selector));
            await ctx.WriteJson(new { value = result });
        }
        #endif

        public static async Task GetStat(IOwinContext ctx)
        {
            var result = ctx.OpenDocumentSession(session => session.GetCollection<Tag>().Count);

            await ctx.WriteJson(new { value = result });
        }

        #if false // other product version: its document tree, trash and atom types are missing, and nothing registers it
        public static async Task ResetStat(IOwinContext ctx)
        {
            var result = ctx.OpenDocumentSession(CommonQueriesExtensions.ResetStat);

            await ctx.WriteJson(result);
        }
        #endif

        #if false // other product version: its document tree, trash and atom types are missing, and nothing registers it
        public static async Task ExportTag(IOwinContext ctx)
        {
            var tagDocument = ctx.ReadJObject();

            var result = ctx.OpenDocumentSession(session => session.ExportTag(tagDocument));

            await ctx.WriteJson(result.ToJObject());
        }
        #endif

        #if false // other product version: its document tree, trash and atom types are missing, and nothing registers it
        /// <summary>
        /// Deletes every listed document and, for folders, everything beneath them. An empty "ids"
        /// array deletes nothing and still returns true.
        /// </summary>
        public static async Task Delete(IOwinContext ctx)
        {
            var input = ctx.ReadJObject();
            var result = ctx.OpenDocumentSession<object>(session =>
            {
                var docs = input.Value<JArray>("ids").Values<string>().Select(id => ArsDocumentCollections.Documents(session).Get(id, 1).Value).ToList();

                var trash = session.GetCollection("trash");
                // A document whose path plus "/" matches a trash entry blocks the whole batch, so
                // nothing is deleted when any one item is linked for deletion.
                var trashEntry = docs
                    .Select(item => new JObject(new JProperty("path", item.Path + "/")))
                    .FirstOrDefault(itemEntry => trash.Query(itemEntry).Any());

                if (trashEntry != null)
                {
                    var trashInfo = trash.Query(trashEntry).First();
                    throw new StorageException(StorageException.StorageError.FileLinkedForDeletion)
                    {
                        Details = new { fileName = trashInfo.Value.Value<string>("name"), expirationDate = trashInfo.Value.Value<DateTime>("deleteAfter") }
                    };
                }

                // Removes the tree one level per pass. Each pass collects the children of the
                // folders just deleted, and the loop ends when a pass finds no child folders.
                while (docs.Any())
                {
                    foreach (var doc in docs)
                    {
                        ModelExtensions.Delete(doc);
                    }
                    var paths = docs.Where(doc => doc.Type == ArsDocumentTypes.Folder).Select(doc => doc.Path + "/").ToList();
                    // Children are matched by a Path equal to the folder path plus "/". For folder
                    // "a/b" that is "a/b/", and deeper levels surface in later passes.
                    docs = paths.SelectMany(path => ArsDocumentCollections.Documents(session).Query(new JObject(new JProperty("Path", path)))).Select(entity => entity.Value).ToList();
                }
                return true;
            });

            await ctx.WriteJson(result);
        }
        #endif

        public static async Task SaveTheme(IOwinContext ctx)
        {
            // Checked before the body is read, so non-admins never reach the parse or the store.
            if (!ctx.GetCurrentUser().IsAdmin())
                throw new TeslaDb.Common.AccessDeniedException("Access denied.");

            string themeId;
            using (var textReader = new StreamReader(ctx.Request.Body))
            {
                var requestData = textReader.ReadToEnd();
                var json = JObject.Parse(requestData);
                themeId = json.Value<string>("id");
            }

            var result = ctx.OpenDocumentSession(session =>
            {
                var theme = ArsDocumentCollections.Themes(session).Get(themeId);
                if (theme == null)
                    throw new DocumentNotFoundException("theme", themeId);

                theme.Value.IsDefault = true;

                // The write goes through a local-admin session, so it does not depend on the
                // caller's own document rights. Changes are applied before that session is
                // disposed.
                using (var adminSession = session.Impersonate(Users.LocalAdmin, true))
                {
                    adminSession.Update(theme.Id, theme.Value);
                    // There is one default theme: the others lose the mark, and the resource
                    // settings (read by the runner and the delete trigger) name it.
                    foreach (var other in ArsDocumentCollections.Themes(adminSession).Scan().Where(x => x.Id != theme.Id && x.Value.IsDefault).ToArray())
                    {
                        other.Value.IsDefault = false;
                        adminSession.Update(other.Id, other.Value);
                    }
                    adminSession.UpdateDefaultTheme(theme.Id);
                    adminSession.ApplyChanges();
                }
                return true;
            });

            await ctx.WriteJson(result);
        }

        public static async Task Upload(IOwinContext ctx)
        {
            var collectionName = ctx.GetRouteValue("collection");
            var content = ctx.Request.Body;
            var result = ctx.OpenDocumentSession(session => Upload(session, collectionName, content, ctx));

            await ctx.WriteJson(result);
        }

        static async Task Update(IOwinContext ctx)
        {
            var collectionName = ctx.GetRouteValue("collection");
            var id = ctx.GetRouteValue("id");
            var content = ctx.Request.Body;
            var result = ctx.OpenDocumentSession(session => Update(session, collectionName, content, ctx, id));

            await ctx.WriteJson(result);
        }

        public static async Task GetCurrentUserInfo(IOwinContext ctx)
        {
            var user = ctx.GetCurrentUser() ?? Users.Anonymous;
            var roles = ctx.GetDocumentStore().GetUserRoles(user).ToArray();
            var canAssignSystemTags = roles.Can("assign_system_tags", Operations.All);

            // Runs only for users without the "Anonymous" role, which includes the fallback for a
            // request with no current user.
            if (user.Roles.All(role => role != "Anonymous"))
            {
                ctx.OpenDocumentSession(session =>
                {
                    var tags = session.GetCollection("tags");
                    // Scans all tags and stops at the first favourites tag created by this user,
                    // compared without case, so a user gets at most one from this path.
                    if (tags.Scan().Any(tag => string.Equals(tag.CreatedBy, user.Name, StringComparison.InvariantCultureIgnoreCase)
                                               && tag.Value.Value<bool>("IsFavorites")))
                        return false;

                    var favorites = new JObject
                    {
                        {"Name", "My Favorites"},
                        {"Description", ""},
                        {"IsFavorites", true}
                    };
                    try
                    {
                        tags.Add(favorites, "");
                    }
                    catch (ConcurrencyException ex)
                    {
                        DiagContext.Storage.TraceWarning(ex.Message);
                        DiagContext.Storage.TraceVerbose(ex.StackTrace);
                    }
                    return true;
                });
            }

            await ctx.WriteJson(new
            {
                name = user.Name,
                email = user.Email,
                permissions = new
                {
                    roles,
                    canCreateSchedules = roles.CanCreate(ArsCollections.ReportSchedules),
                    canCreateTags = roles.CanCreate(ArsCollections.Tags),
                    canAssignSystemTags
                }
            });
        }

        private struct UserInfo
        {
            public string UserContext;
            public string TenantCode;
        }
    }
}
