using System;
using System.IO;
using System.Net;
using System.Web;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// The store's documents under the site: the download links of the lists ("~/docs/{collection}/
	/// {id}/download", "~/admin-download?collection=..&amp;id=..") and the category list of the tag tree
	/// ("~/docs/tags") are answered by the store's REST API (Settings.StoreEndpoint) for the
	/// administrator's token.
	/// </summary>
	public sealed class StoreDownloadHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			var request = context.Request;
			var path = request.AppRelativeCurrentExecutionFilePath.TrimStart('~', '/');
			string url;
			if (path.Equals("admin-download", StringComparison.OrdinalIgnoreCase))
			{
				url = string.Format("docs/{0}/{1}/download?save={2}", Uri.EscapeDataString(request.QueryString["collection"] ?? string.Empty),
					Uri.EscapeDataString(request.QueryString["id"] ?? string.Empty), request.QueryString["save"]);
			}
			else
			{
				url = path + request.Url.Query;
			}

			var call = (HttpWebRequest)WebRequest.Create(Settings.StoreEndpoint.TrimEnd('/') + "/" + url);
			call.Headers[TeslaDb.Client.RestClient.AuthTokenHeader] = AuthImpl.GetAdminToken() ?? string.Empty;
			HttpWebResponse answer;
			try
			{
				answer = (HttpWebResponse)call.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				answer = (HttpWebResponse)e.Response;
			}

			using (answer)
			using (var body = answer.GetResponseStream())
			{
				context.Response.StatusCode = (int)answer.StatusCode;
				context.Response.ContentType = answer.ContentType;
				// The documents change: the browser asks again each time.
				context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
				var disposition = answer.Headers["Content-Disposition"];
				if (!string.IsNullOrEmpty(disposition))
					context.Response.AddHeader("Content-Disposition", disposition);
				body.CopyTo(context.Response.OutputStream);
			}
		}
	}
}
