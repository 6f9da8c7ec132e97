/*
 * Registers two JSON endpoints on an OWIN pipeline that pass sign-in and sign-out to callbacks
 * supplied by the caller. The login route collects a user name, email and password from the query
 * string, or else from a JSON or form body. It hands them to the login callback as an AccountInfo
 * and returns the callback's string as a token. The logout route reads a token from a JSON body,
 * passes it to the logout callback and answers with an empty JSON array.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin;
using Owin.Routing;
using QuaveRen.Server.Extensions;
using TeslaDb.Server;

namespace QuaveRen.Server.Storage
{
    public static class AccountMiddleware
    {
        public static IAppBuilder UseAccountsApi(this IAppBuilder app, Func<IOwinContext, AccountInfo, Task<string>> login, Action<IOwinContext, string> logout)
        {
            if (app == null)
                throw new ArgumentNullException("app");
            if (login == null)
                throw new ArgumentNullException("login");
            // A missing logout callback becomes a no-op, so the logout route still answers when
            // the host keeps no session state.
            if (logout == null)
                logout = (_, __) => { };

            // GET and POST share one handler, so credentials may arrive in the query string of
            // either verb.
            app.Route("accounts/login")
                .Get(ctx => Login(ctx, login))
                .Post(ctx => Login(ctx, login));

            app.Route("accounts/logout")
                .Post(async ctx =>
                {
                    // The body must be JSON; an empty or non-JSON body makes Parse throw before
                    // logout is called.
                    var body = JObject.Parse(System.Text.Encoding.UTF8.GetString(ctx.Request.Body.ToByteArray()));
                    var token = body.Value<string>("token");
                    logout(ctx, token);
                    await ctx.WriteJson(new object[0]);
                });

            return app;
        }

        private static async Task Login(IOwinContext ctx, Func<IOwinContext, AccountInfo, Task<string>> login)
        {
            var query = ctx.Request.Query;
            string userName = query.Get("user");
            // The short key user wins; userName is read only when user is absent or empty.
            if (string.IsNullOrEmpty(userName))
                userName = query.Get(Fields.UserName);
            string email = query.Get(Fields.Email);
            string password = query.Get(Fields.Password);
            // The body is read only when both user name and password are missing from the query; a
            // query with just one of them skips the body.
            if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
            {
                var contentType = ctx.Request.ContentType ?? string.Empty;
                // Any content type containing json in any case, such as application/json;
                // charset=utf-8, is read as JSON; anything else is read as a form.
                if (contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var body = ctx.ReadJObject();
                    userName = body.Value<string>("user");
                    if (string.IsNullOrEmpty(userName))
                        userName = body.Value<string>(Fields.UserName);
                    email = body.Value<string>(Fields.Email);
                    password = body.Value<string>(Fields.Password);
                }
                else
                {
                    var form = await ctx.Request.ReadFormAsync();
                    // This Get overload returns an empty string for an absent or empty field
                    // instead of null.
                    userName = form.Get(Fields.UserName, "");
                    email = form.Get(Fields.Email, "");
                    password = form.Get(Fields.Password, "");
                    form.Get(Fields.RememberMe, false);
                }
            }
            var token = await login(ctx, new AccountInfo(userName, email, password, null));
            await ctx.WriteJson(new { token });
        }

        private static class Fields
        {
            public const string UserName = "userName";
            public const string Password = "password";
            public const string PasswordAgain = "passwordAgain";
            public const string RememberMe = "rememberMe";
            public const string Email = "email";
        }
    }
}
