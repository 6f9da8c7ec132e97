/*
 * Serves this assembly's embedded resources over HTTP. A script is named in full by the script
 * query value and must begin with the scripts prefix; otherwise an image key is matched to the
 * first manifest resource named with the images prefix, the key and a dot. A name that gives no
 * stream ends in a 404 HttpException; a found stream is copied to the response with a content type
 * from its extension and public caching for one day.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// GetResource.axd: serves the site's embedded client scripts ("?script=" a resource name under
	/// QuaveRen.Server.Management.Resources.Scripts.) and images ("?key=" the name of an image under
	/// QuaveRen.Server.Management.Resources.Images., without its extension). Anything else is not
	/// found.
	/// </summary>
	public sealed class GetResourceHandler : IHttpHandler
	{
		public bool IsReusable
		{
			// The handler keeps no per-request state, so one instance can serve many requests.
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			var assembly = typeof(GetResourceHandler).Assembly;
			var script = context.Request.QueryString["script"];
			var key = context.Request.QueryString["key"];

			string resource = null;
			if (!string.IsNullOrEmpty(script) && script.StartsWith(ResourcePrefixes.Scripts, StringComparison.Ordinal))
			{
				resource = script;
			}
			else if (!string.IsNullOrEmpty(key))
			{
				// For key "logo", the images prefix followed by "logo.png" matches; the dot after
				// the key keeps "logo" from matching "logo2.png".
				resource = assembly.GetManifestResourceNames()
					.FirstOrDefault(x => x.StartsWith(ResourcePrefixes.Images + key + ".", StringComparison.Ordinal));
			}

			var stream = resource == null ? null : assembly.GetManifestResourceStream(resource);
			if (stream == null)
			{
				throw new HttpException(404, "The resource is not found.");
			}

			using (stream)
			{
				context.Response.ContentType = ContentType(resource);
				context.Response.Cache.SetCacheability(HttpCacheability.Public);
				context.Response.Cache.SetExpires(DateTime.Now.AddDays(1));
				stream.CopyTo(context.Response.OutputStream);
			}
		}

		private static string ContentType(string resource)
		{
			switch (Path.GetExtension(resource).ToLowerInvariant())
			{
				case ".js": return ContentTypes.Script;
				case ".css": return ContentTypes.Stylesheet;
				case ".png": return ContentTypes.Png;
				case ".gif": return ContentTypes.Gif;
				case ".jpg":
				case ".jpeg": return ContentTypes.Jpeg;
				case ".svg": return ContentTypes.Svg;
				default: return ContentTypes.Stream;
			}
		}
	}
}
