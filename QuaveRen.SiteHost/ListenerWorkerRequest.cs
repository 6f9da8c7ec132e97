/*
 * Adapts one HttpListener request to ASP.NET's HttpWorkerRequest: request getters read the
 * listener's request, with paths mapped to files under the runtime's application path, and
 * response calls set status, headers and body on the listener's response. Two flags record whether
 * Content-Length was sent and whether the body has started; StartBody runs before the first body
 * write and switches to chunked output when no length was given. EndOfRequest closes the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace QuaveRen.SiteHost
{
    /// <summary>
    /// One request of the HttpListener as ASP.NET reads it, and its response written back.
    /// </summary>
    internal sealed class ListenerWorkerRequest : HttpWorkerRequest
    {
        private readonly HttpListenerRequest _request;
        private readonly HttpListenerResponse _response;
        /// <summary>
        /// Set when ASP.NET sends Content-Length, so the body is sent with that length rather than
        /// chunked.
        /// </summary>
        private bool _hasContentLength;
        /// <summary>
        /// Becomes true on the first body write; chunking must be chosen before it, and flushing
        /// only happens after it.
        /// </summary>
        private bool _bodyStarted;

        public ListenerWorkerRequest(HttpListenerContext context)
        {
            _request = context.Request;
            _response = context.Response;
        }

        public override string GetUriPath() => _request.Url.LocalPath;

        /// <summary>
        /// Url.Query keeps its leading '?', which is removed here; no query gives an empty string.
        /// </summary>
        public override string GetQueryString() => _request.Url.Query.TrimStart('?');

        /// <summary>
        /// Built from the query string by encoding it as UTF-8, not from the bytes as received.
        /// </summary>
        public override byte[] GetQueryStringRawBytes() => Encoding.UTF8.GetBytes(GetQueryString());

        public override string GetRawUrl() => _request.RawUrl;

        public override string GetHttpVerbName() => _request.HttpMethod;

        /// <summary>
        /// Two components give major and minor, e.g. "HTTP/1.1".
        /// </summary>
        public override string GetHttpVersion() => "HTTP/" + _request.ProtocolVersion.ToString(2);

        public override string GetRemoteAddress() => _request.RemoteEndPoint.Address.ToString();

        public override int GetRemotePort() => _request.RemoteEndPoint.Port;

        public override string GetLocalAddress() => _request.LocalEndPoint.Address.ToString();

        public override int GetLocalPort() => _request.LocalEndPoint.Port;

        public override string GetServerName() => _request.Url.Host;

        public override string GetAppPath() => HttpRuntime.AppDomainAppVirtualPath;

        public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;

        /// <summary>
        /// The path up to the handler it names, as xsp4 splits it: "/ReportService.svc/json/Select"
        /// gives "/ReportService.svc" and the path info "/json/Select".
        /// </summary>
        public override string GetFilePath()
        {
            var path = GetUriPath();
            // The first extension in this order found in the path wins, and the result stops
            // before its slash: "/ReportService.svc/json/Select" finds ".svc/" at 14, and 14 + 5 -
            // 1 = 18 characters are kept. A path with no such extension followed by a slash is
            // returned whole.
            foreach (var extension in new[] { ".svc/", ".asmx/", ".aspx/", ".ashx/" })
            {
                var i = path.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    return path.Substring(0, i + extension.Length - 1);
            }
            return path;
        }

        public override string GetFilePathTranslated() => MapPath(GetFilePath());

        /// <summary>
        /// The rest of the path after the file path; empty when nothing follows the handler.
        /// </summary>
        public override string GetPathInfo() => GetUriPath().Substring(GetFilePath().Length);

        public override string MapPath(string virtualPath)
        {
            // Trimming makes a root application path "/" empty, so every virtual path is then
            // taken relative to the physical application folder.
            var appPath = GetAppPath().TrimEnd('/');
            var relative = virtualPath.StartsWith(appPath, StringComparison.OrdinalIgnoreCase) ? virtualPath.Substring(appPath.Length) : virtualPath;
            return Path.Combine(GetAppPathTranslated(), relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Known headers are looked up by their standard name among the listener's headers.
        /// </summary>
        public override string GetKnownRequestHeader(int index) => _request.Headers[GetKnownRequestHeaderName(index)];

        public override string GetUnknownRequestHeader(string name) => _request.Headers[name];

        /// <summary>
        /// Only headers without a known index are listed here, each as a name and value pair; known
        /// ones come through GetKnownRequestHeader.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders()
        {
            var headers = new List<string[]>();
            foreach (string name in _request.Headers.AllKeys)
            {
                if (GetKnownRequestHeaderIndex(name) < 0)
                    headers.Add(new[] { name, _request.Headers[name] });
            }
            return headers.ToArray();
        }

        public override string GetServerVariable(string name)
        {
            // Only these two variables are answered, HTTPS always as "off"; every other name gives
            // an empty string.
            switch (name)
            {
                case "HTTPS": return "off";
                case "SERVER_PROTOCOL": return GetHttpVersion();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Nothing is preloaded, so ASP.NET reads the whole body through ReadEntityBody from the
        /// listener's input stream.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() => null;

        public override bool IsEntireEntityBodyIsPreloaded() => false;

        public override int ReadEntityBody(byte[] buffer, int size) => ReadEntityBody(buffer, 0, size);

        public override int ReadEntityBody(byte[] buffer, int offset, int size) => _request.InputStream.Read(buffer, offset, size);

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _response.StatusCode = statusCode;
            _response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            switch (index)
            {
                case HeaderContentLength:
                    // The length is recorded so StartBody does not switch to chunked output; a
                    // value that is not a number makes Parse throw.
                    _response.ContentLength64 = long.Parse(value);
                    _hasContentLength = true;
                    break;
                case HeaderContentType:
                    _response.ContentType = value;
                    break;
                case HeaderLocation:
                    _response.RedirectLocation = value;
                    break;
                // These headers are not passed on to the listener's response.
                case HeaderTransferEncoding:
                case HeaderConnection:
                case HeaderKeepAlive:
                case HeaderServer:
                case HeaderDate:
                    break;
                default:
                    // Every other known header is appended under its standard name.
                    _response.AppendHeader(GetKnownResponseHeaderName(index), value);
                    break;
            }
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            // Empty writes return before StartBody, so they neither start the body nor turn on
            // chunking.
            if (length <= 0)
                return;
            StartBody();
            _response.OutputStream.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            if (length <= 0)
                return;
            using (var file = File.OpenRead(filename))
            {
                // Copies from offset until length bytes are sent or the file ends; a length of
                // 100000 goes out as reads of 65536 and 34464 bytes.
                file.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[64 * 1024];
                StartBody();
                while (length > 0)
                {
                    var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read <= 0)
                        break;
                    _response.OutputStream.Write(buffer, 0, read);
                    length -= read;
                }
            }
        }

        /// <summary>
        /// Only files given by name can be sent.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        public override void FlushResponse(bool finalFlush)
        {
            // Flushes only once a body write has happened.
            if (_bodyStarted)
                _response.OutputStream.Flush();
        }

        public override void EndOfRequest()
        {
            // Closing sends what remains of the response and ends this request.
            _response.Close();
        }

        private void StartBody()
        {
            // Without a length the body goes out in chunks.
            if (!_bodyStarted && !_hasContentLength)
                _response.SendChunked = true;
            // Set on every write, but chunking is chosen only on the first, before any body bytes
            // are written.
            _bodyStarted = true;
        }
    }
}
