/*
 * Serves the REST handlers for sign-in, sign-out, token checks, customer feedback and license
 * management. Login and Logoff are factories that capture a service provider and return delegates,
 * which look up the security provider each time they run. Login gets a token and a user
 * description and passes them to the audit layer before returning the token. The license handlers
 * get the license manager from the request context and call it once or twice. They then write JSON
 * back: the full license list, or the info or status of one license.
 */
namespace QuaveRen.Server.Storage.Rest
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Owin;

    using Newtonsoft.Json.Linq;

    using Owin.Routing;

    using QuaveRen.Server.Configuration;
    using QuaveRen.Server.Licensing;
    using QuaveRen.Server.Security;
    using QuaveRen.Server.Servicing;
    using BugzScout;

    using TeslaDb.Server;

    using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

    internal static partial class RestImpl
    {
        private static readonly TimeSpan DefaultExpiration = TimeSpan.FromHours(1);
        private static readonly TimeSpan PollingInterval = TimeSpan.FromMilliseconds(100);
        private static readonly List<string> ArExtensions = new List<string> { "PDF", "Excel", "Html", "Image", "Rtf", "Text" };
        private static readonly List<string> DdrExtensions = new List<string> { "PDF", "Excel", "Mht", "Image", "Word", "XML" };

        private struct RequestInfo
        {
            public string RequestId { get; set; }

            public string PrimaryUrl { get; set; }

            public Journal.JournalEntryStatus State { get; set; }

            public System.ServiceModel.ExceptionDetail Exception { get; set; }

        }

        public class ReportParameterInfo
        {
            public string Name { get; set; }
            public string Prompt { get; set; }
            public bool MultiValue { get; set; }
            public bool Nullable { get; set; }
            public bool SelectAllEnabled { get; set; }
            public string State { get; set; }
            public bool DefinesValidValues { get; set; }
            public string DataType { get; set; }
            public object[] AvailableValues { get; set; }
            public bool DateOnly { get; set; }
            public string[] Values { get; set; }
            public bool MultiLine { get; set; }
        }

        /// <summary>
        /// Sorts tag JSON objects so favorites come first, then system tags, then the rest by name.
        /// Names compare case-insensitively under the invariant culture. For example, a favorite
        /// named "z" sorts before a system tag named "a", and "Alpha" sorts before "beta".
        /// </summary>
        private class TagComparer : IComparer<JObject>
        {
            public int Compare(JObject x, JObject y)
            {

                var xisSystem = x.Value<bool>("IsSystem");

                var yisSystem = y.Value<bool>("IsSystem");

                var xisFavorites = x.Value<bool>("IsFavorites");

                var yisFavorites = y.Value<bool>("IsFavorites");

                var xName = x.Value<string>("Name");

                var yName = y.Value<string>("Name");

                // The favorites flag is checked before the system flag, so a favorites tag ranks
                // above a system tag that is not a favorite.
                if (xisFavorites != yisFavorites)
                {
                    return xisFavorites ? -1 : 1;
                }

                if (xisSystem != yisSystem)
                {
                    return xisSystem ? -1 : 1;
                }

                return string.Compare(xName, yName, true, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The security provider is looked up when the delegate is called, not when it is built. If
        /// no provider is registered or it returns an empty token, the login counts as failed. The
        /// audit then gets a description holding only the user name that was typed, and the caller
        /// gets that token (null or empty).
        /// </summary>
        internal static Func<IOwinContext, AccountInfo, Task<string>> Login(IServiceProvider serviceProvider)
        {
            return async (ctx, account) =>
            {
                string token = null;
                var provider = serviceProvider.Get<ISecurityProvider>();
                if (provider != null)
                    token = provider.CreateToken(account.UserName, account.Password, account.Custom);

                var authenticated = !string.IsNullOrEmpty(token);
                // The provider is dereferenced only when a non-empty token exists, and a token can
                // only come from a non-null provider.
                var userDescription = authenticated ?
                    provider.GetUserDescription(token) :
                    new UserDescription { FriendlyUserName = account.UserName };

                AuditImpl.OnLogin(ctx, userDescription, authenticated);

                return token;
            };
        }

        /// <summary>
        /// With no security provider registered, nothing is audited and no token is disposed.
        /// </summary>
        internal static Action<IOwinContext, string> Logoff(IServiceProvider serviceProvider)
        {
            return (ctx, token) =>
            {
                var provider = serviceProvider.Get<ISecurityProvider>();

                if (provider == null) return;

                // The user description is read while the token is still live, before DisposeToken
                // is called.
                AuditImpl.OnLogoff(ctx, provider.GetUserDescription(token));

                provider.DisposeToken(token);
            };
        }

        /// <summary>
        /// Replies with {"authorized":1} or {"authorized":0}. With no security provider, every
        /// token is reported as authorized. Any exception thrown during validation counts as not
        /// authorized.
        /// </summary>
        internal static Func<IOwinContext, Task> ValidateToken(IServiceProvider serviceProvider)
        {
            return async ctx =>
            {
                // ReSharper disable once RedundantAssignment
                var authorized = true;
                var authToken = ctx.GetAuthToken();
                var securityProvider = serviceProvider.Get<ISecurityProvider>();
                if (securityProvider != null)
                {
                    try
                    {
                        authorized = securityProvider.ValidateToken(authToken);
                    }
                    catch (Exception)
                    {
                        authorized = false;
                    }
                }

                await ctx.WriteJson(new { authorized = authorized ? 1 : 0 });
            };
        }

        /// <summary>
        /// Query-string values come first. The body is read only when both "message" and "mail" are
        /// missing or empty in the query.
        /// </summary>
        internal static async Task FeedbackInquiry(IOwinContext ctx)
        {
            string message;
            string mail;

            var queryCollection = ctx.Request.Query;
            message = queryCollection.Get("message");
            mail = queryCollection.Get("mail");

            if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(mail))
            {
                var contentType = ctx.Request.ContentType ?? string.Empty;
                // Any content type that contains "json", matched case-insensitively, is parsed as
                // a JSON body, for example "application/json; charset=utf-8". Every other content
                // type is read as a form.
                if (contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var request = ctx.ReadJObject();

                    message = request.Value<string>("message");
                    mail = request.Value<string>("mail");
                }
                else
                {
                    var form = await ctx.Request.ReadFormAsync();
                    message = form.Get("message", "");
                    mail = form.Get("mail", "");
                }
            }

            // When no message is found, nothing is sent and no response body is written.
            if (!string.IsNullOrEmpty(message))
            {
                EmailSender.SendFeedbackToAdministrators(GetService<IConfiguration>(ctx), message);
                // The reported inquiry's title is the message with a "[Customer Feedback]: "
                // prefix. The plain message and the sender's mail address are passed along with
                // it.
                await ctx.WriteJson(BugzScout.ReportInquiry("[Customer Feedback]: " + message, message, mail));
            }
        }

        /// <summary>
        /// Reads the serial, activation and license keys from the JSON body and adds the license.
        /// It replies with the whole license list, so the client sees the updated set.
        /// </summary>
        internal static async Task AddLicense(IOwinContext ctx)
        {
            var jobj = ctx.ReadJObject();

            var serialKey = jobj.Value<string>("serialKey");
            var activationKey = jobj.Value<string>("activationKey");
            var licenseKey = jobj.Value<string>("licenseKey");

            var licenseService = GetService<ILicenseManager>(ctx);
            licenseService.AddLicense(serialKey, activationKey, licenseKey);

            await ctx.WriteJson(licenseService.GetLicenses().ToArray());
        }

        internal static async Task GetLicenses(IOwinContext ctx)
        {
            var licenseService = GetService<ILicenseManager>(ctx);
            await ctx.WriteJson(licenseService.GetLicenses().ToArray());
        }

        internal static async Task DeleteLicense(IOwinContext ctx)
        {
            // The id is passed as a raw route string here, while the other license handlers parse
            // it as a Guid.
            var idStr = ctx.GetRouteValue("id");

            var licenseService = GetService<ILicenseManager>(ctx);
            licenseService.RemoveLicense(idStr);

            await ctx.WriteJson(licenseService.GetLicenses().ToArray());
        }

        internal static async Task GetLicenseInfo(IOwinContext ctx)
        {
            var id = ctx.GetRouteValue<Guid>("id");

            var licenseService = GetService<ILicenseManager>(ctx);
            await ctx.WriteJson(licenseService.GetLicenseInfo(id));
        }

        /// <summary>
        /// The route's "id" value is used as a hardware id, and the activation key the manager
        /// returns for it is written back.
        /// </summary>
        internal static async Task GetActivationKey(IOwinContext ctx)
        {
            var hardwareId = ctx.GetRouteValue("id");

            var licenseService = GetService<ILicenseManager>(ctx);
            await ctx.WriteJson(licenseService.GetActivationKey(hardwareId));
        }

        internal static async Task GetLicenseStatus(IOwinContext ctx)
        {
            var id = ctx.GetRouteValue<Guid>("id");
            var licenseService = GetService<ILicenseManager>(ctx);
            // The status is written as its ToString text, not as a number.
            await ctx.WriteJson(licenseService.GetLicenseStatus(id).ToString());
        }

        /// <summary>
        /// Activates the license, then re-reads its info so the response shows the state after
        /// activation.
        /// </summary>
        internal static async Task ActivateLicense(IOwinContext ctx)
        {
            var id = ctx.GetRouteValue<Guid>("id");

            var licenseService = GetService<ILicenseManager>(ctx);
            licenseService.Activate(id);
            await ctx.WriteJson(licenseService.GetLicenseInfo(id));
        }

        /// <summary>
        /// Deactivates the license, then re-reads its info so the response shows the state after
        /// deactivation.
        /// </summary>
        internal static async Task DeactivateLicense(IOwinContext ctx)
        {
            var id = ctx.GetRouteValue<Guid>("id");

            var licenseService = GetService<ILicenseManager>(ctx);
            licenseService.Deactivate(id);
            await ctx.WriteJson(licenseService.GetLicenseInfo(id));
        }
    }
}
