using System;
using System.IO;
using System.Web;
using QuaveRen.Server.Caching;
using QuaveRen.Server.ReportServices.Remoting;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The resource handler of the report list ("cache"): it serves a result that an agent keeps in
    /// its cache. The address "cache?Salt=&lt;salt&gt;&amp;Name=&lt;name&gt;" names the cached item
    /// "&lt;salt&gt;\&lt;name without extension&gt;", where the runner keeps a rendered report; the
    /// item is read through the controller, which knows the agent holding it.
    /// </summary>
    public sealed class CacheResourceHandler : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            var salt = context.Request.QueryString["Salt"];
            var name = context.Request.QueryString["Name"] ?? string.Empty;
            if (string.IsNullOrEmpty(salt))
            {
                context.Response.StatusCode = 400;
                return;
            }

            var key = name.Length == 0 ? salt : salt + "\\" + Path.GetFileNameWithoutExtension(name);
            ICache cache = new CacheProxy();
            var value = cache.Get(key);
            if (value == null || value.Value == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentType = MimeMapping.GetMimeMapping(name.Length == 0 ? "result.bin" : name);
            using (var stream = value.Value)
                stream.CopyTo(context.Response.OutputStream);
            (value as IDisposable)?.Dispose();
        }
    }
}
