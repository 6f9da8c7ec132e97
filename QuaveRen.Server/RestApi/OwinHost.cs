/*
 * Runs ASP-style OWIN middleware on a bare HttpListener request, without an OWIN host. AppBuilder
 * keeps middleware in a list and walks it by index, handing each one a continuation that calls the
 * next index. OwinContext wraps the listener context with an OwinRequest, whose Path has the path
 * base cut off, and an OwinResponse that writes into memory. Nothing reaches the client until
 * Complete copies the status, headers, content type and buffered body to the listener response and
 * closes it. Complete must therefore run once, after the pipeline has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;
using Owin.Routing;

namespace QuaveRen.Server.RestApi
{
    /// <summary>The middleware of an application, run in the order added; the last one's next answers 404.</summary>
    internal sealed class AppBuilder : IAppBuilder
    {
        /// <summary>
        /// Kept in registration order because Use appends: the first one registered runs outermost
        /// and wraps all the later ones.
        /// </summary>
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware)
        {
            _middleware.Add(middleware);
            return this;
        }

        public Task Invoke(IOwinContext context) => Invoke(context, 0);

        private Task Invoke(IOwinContext context, int index)
        {
            // An index equal to the count means every middleware called next and none answered, so
            // the result is a 404 with an empty body. With no middleware at all, the first call
            // lands here.
            if (index == _middleware.Count)
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            }
            // The continuation captures index + 1, so a middleware that never calls next ends the
            // chain at itself. One that calls next twice runs the rest of the chain twice.
            return _middleware[index](context, () => Invoke(context, index + 1));
        }
    }

    /// <summary>An HttpListener request seen through the OWIN interfaces; the answer is buffered until Complete.</summary>
    internal sealed class OwinContext : IOwinContext
    {
        /// <summary>
        /// Holds the values that middleware sets, such as the route values that Parameters reads;
        /// keys are compared exactly.
        /// </summary>
        private readonly Dictionary<string, object> _environment = new Dictionary<string, object>();

        public OwinContext(HttpListenerContext context, string pathBase)
        {
            Listener = context;
            Request = new OwinRequest(context.Request, pathBase);
            Response = new OwinResponse();
        }

        public HttpListenerContext Listener { get; }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }

        /// <summary>
        /// Builds a new collection on each read from the route values, wrapping each value in a
        /// one-element array. When no route values of that dictionary type are set, the collection
        /// is empty.
        /// </summary>
        public IReadableStringCollection Parameters =>
            new ReadableStringCollection((Get<IDictionary<string, string>>(RoutingExtensions.RouteValuesKey) ?? new Dictionary<string, string>())
                .ToDictionary(p => p.Key, p => new[] { p.Value }));

        public T Get<T>(string key)
        {
            object value;
            // A missing key and a value of another type both give default(T), so asking for the
            // wrong type is not an error.
            return _environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            _environment[key] = value;
            return this;
        }

        /// <summary>Sends the buffered answer.</summary>
        public void Complete()
        {
            // The constructor always sets Response to an OwinResponse, so this cast holds.
            var response = (OwinResponse)Response;
            var target = Listener.Response;
            target.StatusCode = response.StatusCode;
            foreach (var header in response.Headers)
                target.Headers[header.Key] = string.Join(",", header.Value);
            if (response.ContentType != null)
                target.ContentType = response.ContentType;
            // A middleware may have replaced Body. A MemoryStream replacement is sent whole,
            // whatever its position; otherwise the original Buffer is sent.
            var body = ((response.Body as MemoryStream) ?? response.Buffer).ToArray();
            // The length is set before writing so the client gets a Content-Length rather than
            // chunked encoding.
            target.ContentLength64 = body.Length;
            target.OutputStream.Write(body, 0, body.Length);
            target.Close();
        }
    }

    internal sealed class OwinRequest : IOwinRequest
    {
        private readonly HttpListenerRequest _request;

        public OwinRequest(HttpListenerRequest request, string pathBase)
        {
            _request = request;
            var path = request.Url.AbsolutePath;
            PathBase = new PathString(pathBase);
            // Path is whatever follows pathBase in the absolute path. For example, "/api/docs/1"
            // with base "/api" gives "/docs/1", and an empty base keeps the whole path. The caller
            // must pass a base at least as long as the path prefix it stands for.
            Path = new PathString(path.Substring(pathBase.Length));
            Query = ReadableStringCollection.Parse(request.Url.Query);
            // Header names are matched ignoring case, as HTTP requires, and each name keeps all of
            // its values.
            Headers = new ReadableStringCollection(request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase));
            Body = request.InputStream;
        }

        public string Method => _request.HttpMethod;

        public PathString Path { get; }

        public PathString PathBase { get; }

        public Uri Uri => _request.Url;

        public IReadableStringCollection Query { get; }

        public IHeaderDictionary Headers { get; }

        public Stream Body { get; set; }

        public string ContentType => _request.ContentType;

        public string RemoteIpAddress => _request.RemoteEndPoint?.Address.ToString();

        public Task<IFormCollection> ReadFormAsync()
        {
            // The text is read synchronously. Disposing the reader also disposes Body, so the form
            // can be read only once. It is decoded with the request's content encoding, or with
            // UTF-8 when that is null.
            using (var reader = new StreamReader(Body, _request.ContentEncoding ?? Encoding.UTF8))
                return Task.FromResult<IFormCollection>(ReadableStringCollection.Parse(reader.ReadToEnd()));
        }
    }

    internal sealed class OwinResponse : IOwinResponse
    {
        public OwinResponse()
        {
            // The status stays 200 unless a middleware, or AppBuilder's 404 fallback, changes it.
            StatusCode = 200;
            Headers = new ReadableStringCollection(null);
            // The cookie collection is given the same Headers instance that Complete copies to the
            // client.
            Cookies = new ResponseCookieCollection(Headers);
            Buffer = new MemoryStream();
            // Body starts as Buffer, and Buffer stays reachable so Complete can still send it if
            // Body is replaced by a stream that is not a MemoryStream.
            Body = Buffer;
        }

        internal MemoryStream Buffer { get; }

        public int StatusCode { get; set; }

        public string ContentType { get; set; }

        public Stream Body { get; set; }

        public IHeaderDictionary Headers { get; }

        public ResponseCookieCollection Cookies { get; }

        /// <summary>
        /// A null text writes nothing.
        /// </summary>
        public Task WriteAsync(string text) => WriteAsync(Encoding.UTF8.GetBytes(text ?? string.Empty));

        public Task WriteAsync(byte[] data) => Body.WriteAsync(data, 0, data.Length);
    }
}
