using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Server
{
    /// <summary>
    /// What a REST handler uses of the store: the caller's user and session, reading the request
    /// body and writing JSON answers. The store comes from the <see cref="RestServer"/> that
    /// handles the request.
    /// </summary>
    public static class OwinContextExtensions
    {
        internal const string ServerKey = "tesladb.server";
        private const string UserKey = "tesladb.user";

        /// <summary>Header or query parameter that carries the caller's token.</summary>
        public const string AuthTokenName = "AuthToken";

        public const string ApplicationJson = "application/json";

        public static IDocumentEngine GetDocumentStore(this IOwinContext ctx) => Server(ctx).Engine;

        /// <summary>The caller's token: the AuthToken header, else the "token" query parameter; null when none.</summary>
        public static string GetAuthToken(this IOwinContext ctx)
        {
            var token = ctx.Request.Headers.Get(AuthTokenName);
            if (string.IsNullOrEmpty(token))
                token = ctx.Request.Query.Get("token");
            return string.IsNullOrEmpty(token) ? null : token;
        }

        /// <summary>The user of the caller's token (resolved once per request); Anonymous without a token.</summary>
        public static IUser GetCurrentUser(this IOwinContext ctx)
        {
            var user = ctx.Get<IUser>(UserKey);
            if (user != null) return user;
            var token = ctx.GetAuthToken();
            user = token == null ? Users.Anonymous : Server(ctx).ResolveUser(token);
            ctx.Set(UserKey, user);
            return user;
        }

        /// <summary>Runs the function in a session of the caller and applies its changes when it returns.</summary>
        public static T OpenDocumentSession<T>(this IOwinContext ctx, Func<IDocumentSession, T> func)
        {
            using (var session = ctx.GetDocumentStore().OpenSession(ctx.GetCurrentUser()))
            {
                var result = func(session);
                session.ApplyChanges();
                return result;
            }
        }

        public static void OpenDocumentSession(this IOwinContext ctx, Action<IDocumentSession> action) =>
            ctx.OpenDocumentSession<object>(session =>
            {
                action(session);
                return null;
            });

        public static string ReadBodyText(this IOwinContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8, true, 4096, true))
                return reader.ReadToEnd();
        }

        /// <summary>The body as JSON; null for an empty body.</summary>
        public static JToken ReadJToken(this IOwinContext ctx)
        {
            var text = ctx.ReadBodyText();
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        public static JToken ReadJson(this IOwinContext ctx) => ctx.ReadJToken();

        public static T ReadJson<T>(this IOwinContext ctx)
        {
            var json = ctx.ReadJToken();
            return json == null ? default(T) : json.ToObject<T>();
        }

        public static JObject ReadJObject(this IOwinContext ctx) => ctx.ReadJToken() as JObject;

        public static JArray ReadJArray(this IOwinContext ctx) => ctx.ReadJToken() as JArray;

        public static T[] ReadObjectArray<T>(this IOwinContext ctx) => ctx.ReadJson<T[]>();

        /// <summary>The query string as a JSON object: each parameter a string property; the "selector" parameter, a JSON object, merged in.</summary>
        public static JObject ReadQuery(this IOwinContext ctx)
        {
            var result = new JObject();
            foreach (var pair in ctx.Request.Query)
            {
                if (string.Equals(pair.Key, "selector", StringComparison.OrdinalIgnoreCase) || string.Equals(pair.Key, "token", StringComparison.OrdinalIgnoreCase))
                    continue;
                result[pair.Key] = ParseQueryValue(string.Join(",", pair.Value));
            }
            var selector = ctx.Request.Query.Get("selector");
            if (!string.IsNullOrEmpty(selector))
                result.Merge(JObject.Parse(selector));
            return result;
        }

        /// <summary>Fills an object shaped like the model (an anonymous type serves) from the JSON body.</summary>
        public static Task<T> BindBodyAsync<T>(this IOwinContext ctx, T model) =>
            Task.FromResult(JsonConvert.DeserializeAnonymousType(ctx.ReadBodyText(), model));

        public static Task WriteJson(this IOwinContext ctx, object value) => ctx.Response.WriteJsonAsync(value);

        public static Task SendAsync(this IOwinContext ctx, object value) => ctx.Response.WriteJsonAsync(value);

        public static Task WriteJsonAsync(this IOwinResponse response, object value)
        {
            response.ContentType = ApplicationJson;
            return response.WriteAsync(JsonConvert.SerializeObject(value));
        }

        /// <summary>Writes the documents' store data (id, version, author...) without their values.</summary>
        public static Task WriteJsonMetadataAsync(this IOwinResponse response, IEnumerable<IDocumentEnvelope> envelopes) =>
            response.WriteJsonAsync(envelopes.Select(Metadata).ToArray());

        public static Task WriteJsonMetadataAsync<T>(this IOwinResponse response, IDocumentEnvelope<T> envelope) =>
            response.WriteJsonAsync(Metadata(envelope));

        public static async Task WriteBytesAsync(this IOwinContext ctx, byte[] content, string contentType, int statusCode)
        {
            ctx.Response.StatusCode = statusCode;
            ctx.Response.ContentType = contentType;
            await ctx.Response.WriteAsync(content);
        }

        /// <summary>The document as JSON: its store data and, under "Value", its value.</summary>
        public static JObject ToJObject<T>(this IDocumentEnvelope<T> envelope)
        {
            var json = Metadata(envelope);
            json["Value"] = envelope.Value == null ? null : JToken.FromObject(envelope.Value);
            return json;
        }

        public static JObject Metadata(IDocumentEnvelope envelope) => new JObject
        {
            ["Id"] = envelope.Id.ToString(),
            ["CollectionName"] = envelope.CollectionName,
            ["Version"] = envelope.Version,
            ["Created"] = envelope.Created,
            ["CreatedBy"] = envelope.CreatedBy,
            ["Modified"] = envelope.Modified,
            ["ModifiedBy"] = envelope.ModifiedBy,
            ["Comment"] = envelope.Comment,
            ["Status"] = envelope.Status.ToString(),
            ["EffectiveOps"] = (int)envelope.EffectiveOps
        };

        private static JToken ParseQueryValue(string value)
        {
            bool flag;
            if (bool.TryParse(value, out flag)) return flag;
            return value;
        }

        private static RestServer Server(IOwinContext ctx)
        {
            var server = ctx.Get<RestServer>(ServerKey);
            if (server == null) throw new InvalidOperationException("The request is not handled by a document store server.");
            return server;
        }
    }
}
