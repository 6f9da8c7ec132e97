using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage.Rest;
using TeslaDb.Common;
using TeslaDb.Server;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.RestApi
{
    /// <summary>
    /// The REST API of the server on HttpListener, at http://localhost:Port/: under "api/" the
    /// store's document routes and the storage routes (Storage.Rest.RestImpl.RegisterAppExtensions); any
    /// other path is a file of the site directory.
    /// </summary>
    public sealed class RestApiServer : IDisposable
    {
        /// <summary>The port of the default store address (connectionStrings/appSettings "StoreEndpoint").</summary>
        public const int DefaultPort = 42011;

        /// <summary>
        /// This prefix selects the pipeline, and it is also the path base cut from the request
        /// path, so routes see paths relative to it.
        /// </summary>
        private const string ApiBase = "/api";

        private readonly HttpListener _listener = new HttpListener();
        private readonly AppBuilder _api = new AppBuilder();
        private readonly Config _config;
        private readonly Thread _thread;

        public class Config
        {
            public int Port { get; set; }

            /// <summary>The files served outside "api/"; null serves none.</summary>
            public DirectoryInfo SiteDirectory { get; set; }
        }

        /// <summary>
        /// Takes the port from app configuration, or DefaultPort when none is configured.
        /// </summary>
        public RestApiServer(IServiceProvider serviceProvider)
            : this(serviceProvider, new Config { Port = ConfiguredPort() })
        {
        }

        public RestApiServer(IServiceProvider serviceProvider, Config config)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            // A null config means DefaultPort and no site directory, so every request outside /api
            // then answers 404.
            _config = config ?? new Config { Port = DefaultPort };
            var store = serviceProvider.Get<IDocumentEngine>();
            if (store == null) throw new InvalidOperationException("No document store in current context.");

            var server = new RestServer(store, token => UserIdentificationImpl.ResolveUser(token, store, serviceProvider));
            // HandleErrors is registered first so it is outermost: exceptions from every later
            // middleware, route handlers included, surface at its await of next.
            _api.Use(HandleErrors);
            // Requests meet the middleware in the order it is registered here; a request that
            // nothing handles falls through to AppBuilder's 404.
            server.UseStore(_api);
            _api.RegisterAppExtensions(serviceProvider);
            server.UseDocumentApi(_api);

            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", _config.Port));
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", _config.Port));
            // Start throws if the prefixes cannot be bound, for example when the port is taken;
            // that happens before the thread exists.
            _listener.Start();
            // The thread is a background thread, so the accept loop does not keep the process
            // alive.
            _thread = new Thread(Listen) { IsBackground = true, Name = "RestApiServer" };
            _thread.Start();
            DiagContext.RestApi.TraceInformation("REST API listens on port {0}.", _config.Port);
        }

        public void Dispose()
        {
            // A second Dispose, or one after the listener has stopped, does nothing.
            if (!_listener.IsListening) return;
            // Stopping makes the blocked GetContext throw; Listen then sees IsListening as false
            // and returns.
            _listener.Stop();
            _listener.Close();
        }

        private static int ConfiguredPort()
        {
            var endpoint = ConfigurationManager.AppSettings["StoreEndpoint"] ?? ConfigurationManager.ConnectionStrings["storage"]?.ConnectionString;
            Uri uri;
            return endpoint != null && Uri.TryCreate(endpoint, UriKind.Absolute, out uri) ? uri.Port : DefaultPort;
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    // A failure while the listener is still running skips that one connection and
                    // keeps accepting.
                    continue;
                }
                // context is a new local on each iteration, so each queued closure handles its own
                // request while the loop goes back to accepting.
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext listenerContext)
        {
            try
            {
                var path = listenerContext.Request.Url.AbsolutePath;
                // Matches /api and anything under /api/, ignoring case, but not a name that merely
                // starts with it. For example, "/API/docs" is an API path and "/apidocs" is a file
                // path.
                var isApi = path.Equals(ApiBase, StringComparison.OrdinalIgnoreCase) || path.StartsWith(ApiBase + "/", StringComparison.OrdinalIgnoreCase);
                // The base is cut by length, so a request to "/API/x" still gives the route path
                // "/x".
                var context = new OwinContext(listenerContext, isApi ? ApiBase : string.Empty);
                if (isApi)
                    _api.Invoke(context).Wait();
                else
                    ServeFile(context);
                // Reached only on success; after a failure, the catch sends a 500 with no body.
                context.Complete();
            }
            catch (Exception ex)
            {
                DiagContext.RestApi.TraceError("REST request failed: {0}", ex);
                try
                {
                    // Setting the status can throw if headers were already sent, for example when
                    // Complete failed partway. The inner catch swallows that so no exception
                    // escapes onto the pool thread.
                    listenerContext.Response.StatusCode = 500;
                    listenerContext.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void ServeFile(OwinContext context)
        {
            var root = _config.SiteDirectory;
            // The path is unescaped, so "%20" becomes a space, and both the empty path and "/" map
            // to index.html.
            var relative = Uri.UnescapeDataString(context.Request.Path.Value ?? string.Empty).TrimStart('/');
            if (relative.Length == 0) relative = "index.html";
            if (root != null)
            {
                var file = new FileInfo(Path.Combine(root.FullName, relative));
                // The full path after normalizing must still begin with the root's full path. A
                // request that resolves outside the root, or to a missing file, answers 404.
                if (file.FullName.StartsWith(root.FullName, StringComparison.Ordinal) && file.Exists)
                {
                    context.Response.ContentType = MimeMapping.GetMimeMapping(file.Name);
                    // The whole file is read into memory; Complete then sends it with its length.
                    context.Response.WriteAsync(File.ReadAllBytes(file.FullName)).Wait();
                    return;
                }
            }
            // This is also the answer when no site directory is configured.
            context.Response.StatusCode = 404;
        }

        /// <summary>
        /// Answers a failed request with the error object the store's REST client reads:
        /// {ErrorCode, Error, ErrorParameters, Errors, Warnings, ErrorsInfo}; codes and messages come
        /// from the storage ErrorHandler.
        /// </summary>
        private static async Task HandleErrors(IOwinContext ctx, Func<Task> next)
        {
            Exception error = null;
            try
            {
                // Any exception from the later middleware lands in the catch, whether it was
                // thrown synchronously or from the awaited task.
                await next();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // A request that succeeded passes through untouched.
            if (error == null) return;
            // Peels off wrapper exceptions so the code and status come from the real error; for
            // example, AggregateException(TargetInvocationException(X)) becomes X. A wrapper with
            // no inner exception is kept as is.
            while ((error is AggregateException || error is TargetInvocationException) && error.InnerException != null)
                error = error.InnerException;

            // ErrorHandler's result is read as JSON with "code", "message", "errors" and
            // "warnings" properties. Missing error and warning lists become empty arrays.
            var handled = JObject.FromObject(ErrorHandler.Handle(error));
            var code = handled.Value<string>("code");
            var answer = new JObject
            {
                ["ErrorCode"] = code,
                ["Error"] = handled.Value<string>("message"),
                ["ErrorParameters"] = new JArray(error is AccessDeniedException && ((AccessDeniedException)error).DocumentId != null
                    ? new object[] { ((AccessDeniedException)error).DocumentId.ToString() }
                    : error is ArsException ? ((ArsException)error).Parameters.Select(p => (object)p?.ToString()).ToArray() : new object[0]),
                ["Errors"] = handled["errors"] ?? new JArray(),
                ["Warnings"] = handled["warnings"] ?? new JArray(),
                ["ErrorsInfo"] = error is ValidationException && ((ValidationException)error).Result != null
                    ? JToken.FromObject(((ValidationException)error).Result.ErrorsInfo) : new JArray()
            };
            DiagContext.RestApi.TraceWarning("{0} {1}: {2}", ctx.Request.Method, ctx.Request.Path.Value, error.Message);
            // A fresh MemoryStream drops whatever the failed handler had already written, so the
            // error JSON is the whole body that Complete sends.
            ctx.Response.Body = new MemoryStream();
            // A RestException carries its own status. Otherwise the code is mapped, for example
            // "DocumentNotFound" to 404.
            ctx.Response.StatusCode = error is RestException ? ((RestException)error).StatusCode : StatusOf(code);
            await ctx.WriteJson(answer);
        }

        private static int StatusOf(string code)
        {
            // Any code not listed, including a null code, answers 400.
            switch (code)
            {
                case "AccessDenied": return 403;
                case "DocumentNotFound": return 404;
                case "AuthenticationFailed": return 401;
                case "InternalServerError": return 500;
                default: return 400;
            }
        }
    }
}
