/*
 * OWIN middleware that keeps non-admin users from changing or removing the "Everyone" role on a
 * report's permissions once the site setting turns that role off. It acts only on requests whose
 * path matches the report permissions route. For PATCH and UPDATE it rewrites the JSON request
 * body before passing it down the pipeline. For GET it captures the downstream response and marks
 * Everyone entries read-only. Other methods and requests pass straight through.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuaveRen.Server;
using QuaveRen.Server.Configuration;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;
using Owin.Routing;
using TeslaDb.Common;
using TeslaDb.Server;

namespace QuaveRen.Server.Storage.Rest
{
    internal static class DisableEveryoneRoleMiddleware
    {
        /// <summary>
        /// Group 1 is the report id segment, which may hold word characters and commas, e.g.
        /// "/docs/reports/r1/permissions/" gives "r1"; the leading and trailing slashes are
        /// optional.
        /// </summary>
        private static readonly Regex PathRegEx = new Regex("^/?docs/reports/([\\w,]+)/permissions/?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string EveryoneRoleDisabledSettingKey = "IsEveryoneRoleDisabled";

        public static IAppBuilder UseDisableEveryoneRole(this IAppBuilder app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            app.Use((ctx, next) =>
            {
                // All three conditions must hold; admins and sites where the setting is off get
                // unmodified behaviour.
                if (IsPermissionsRequest(ctx.Request) && IsEveryoneRoleDisabled(ctx.GetService<IConfiguration>()) && !ctx.GetCurrentUser().IsAdmin())
                {
                    if (IsPatch(ctx.Request))
                    {
                        return ProcessUpdatePermissions(ctx, next, false);
                    }

                    if (IsUpdate(ctx.Request))
                    {
                        return ProcessUpdatePermissions(ctx, next, true);
                    }

                    if (IsGet(ctx.Request))
                    {
                        return ProcessGetPermissions(ctx, next);
                    }
                }

                return next();
            });
            return app;
        }

        /// <summary>
        /// PATCH (isReplace false) just drops Everyone entries from the submitted list. UPDATE
        /// (isReplace true) replaces the whole ACL, so the stored Everyone entry is read back and
        /// re-appended to keep it from being lost.
        /// </summary>
        private static Task ProcessUpdatePermissions(IOwinContext ctx, Func<Task> next, bool isReplace)
        {
            // A missing or unreadable array body is treated as an empty list, so a replace then
            // leaves at most the stored Everyone entry.
            var jsonArray = ctx.ReadJArray() ?? new JArray();
            var aclEntries = jsonArray
                .OfType<JObject>()
                .Select(a => AccessControlEntry.FromJson(a))
                .Where(aclEntry => !IsEveryOneRoleEntry(aclEntry))
                .ToArray();

            if (isReplace)
            {
                var id = PathRegEx.Match(ctx.Request.Path.Value).Groups[1].Value;

                // Role comparison is case-insensitive, matching IsEveryOneRoleEntry, so "everyone"
                // in storage is also preserved.
                var everyOneEntry = ctx.OpenDocumentSession(session => session.RetrieveAcl("reports", (DocumentId)id))
                    .FirstOrDefault(entry => string.Equals(entry.Role, "Everyone", StringComparison.OrdinalIgnoreCase));

                if (everyOneEntry != null)
                    aclEntries = aclEntries.Concat(new[] { everyOneEntry }).ToArray();
            }

            // The downstream handler reads this rebuilt body, not the original stream.
            ctx.Request.Body = new MemoryStream(JsonConvert.SerializeObject(aclEntries).GetBytes());
            return next();
        }

        private static async Task ProcessGetPermissions(IOwinContext ctx, Func<Task> next)
        {
            // Swapping the response body before next() makes downstream handlers write into
            // memory; restoring it before WriteJson sends the edited JSON to the client instead.
            var defaultBody = ctx.Response.Body;
            var tempBody = new MemoryStream();
            ctx.Response.Body = tempBody;
            await next();
            var bodyString = tempBody.ToArray().GetString();
            var token = JObject.Parse(bodyString);
            // Property lookup ignores case, so "Permissions" also matches; without the property
            // nothing is marked.
            var permissions = token.GetValue("permissions", StringComparison.OrdinalIgnoreCase) ?? new JArray();

            permissions.OfType<JObject>()
                .Where(aclEntry => IsEveryOneRoleEntry(AccessControlEntry.FromJson(aclEntry)))
                .ForEach(aclEntry => aclEntry["IsReadOnly"] = true);

            ctx.Response.Body = defaultBody;

            await ctx.WriteJson(token);
        }

        private static bool IsPermissionsRequest(IOwinRequest request) =>
            PathRegEx.IsMatch(request.Path.Value);

        private static bool IsPatch(IOwinRequest request) =>
            string.Equals(request.Method, "PATCH", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Replace requests arrive with the nonstandard "UPDATE" method, compared
        /// case-insensitively.
        /// </summary>
        private static bool IsUpdate(IOwinRequest request) =>
            string.Equals(request.Method, "UPDATE", StringComparison.OrdinalIgnoreCase);

        private static bool IsGet(IOwinRequest request) =>
            string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase);

        private static bool IsEveryoneRoleDisabled(IConfiguration configuration)
        {
            // bool.TrueString is "True" and Equals here is ordinal, so only the exact value "True"
            // disables the role; "true" or "1" leave it enabled.
            return configuration
                .IfNotNull(a => a.Get(ConfigurationSection.Site))
                .IfNotNull(siteSettings => siteSettings.Get(EveryoneRoleDisabledSettingKey, ""))
                .IfNotNull(val => bool.TrueString.Equals(val));
        }

        private static bool IsEveryOneRoleEntry(AccessControlEntry aclEntry)
        {
            return string.Equals(aclEntry.Role, "Everyone", StringComparison.OrdinalIgnoreCase);
        }
    }
}
