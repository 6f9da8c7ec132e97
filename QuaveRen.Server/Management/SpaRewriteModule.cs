/*
 * HTTP module that answers GET requests for extensionless paths under the application's admin
 * folder with that folder's index.html, so client-side routes load the single-page app. The page's
 * {{baseHref}} placeholder is replaced with the folder path.
 */
using System;
using System.Web;
using System.IO;

namespace QuaveRen.Server.Management
{
	public class SpaRewriteModule : IHttpModule
	{
		private const string AdminSiteDir = "/admin/";

		public void Init( HttpApplication context )
		{
			context.BeginRequest += OnBeginRequest;
		}

		private void OnBeginRequest( object sender, EventArgs eventArgs )
		{
			var context = ( ( HttpApplication )sender ).Context;
			var requestPath = context.Request.Path;
			if( context.Request.HttpMethod != "GET" )
				return;
			
			// With ApplicationPath "/app" this gives "/app/admin/"; with "/", the trailing slash
			// is trimmed first, giving "/admin/".
			var siteRoot = ( context.Request.ApplicationPath ?? "" ).TrimEnd( '/' ) + AdminSiteDir;
			if( !requestPath.StartsWith( siteRoot, StringComparison.OrdinalIgnoreCase ) )
				return;

			// allow all single page requests except for items with extensions (css, js, png, ico...)
			if( Path.HasExtension( requestPath ) )
				return;
			SendIndexHtml( context, siteRoot );
		}

		public void Dispose()
		{
		}

		private static void SendIndexHtml( HttpContext context, string siteRoot )
		{
			var indexPath = Path.Combine( context.Server.MapPath( siteRoot ), "index.html" );
			var defaultPage = File.ReadAllText( indexPath )
								  .Replace( "{{baseHref}}", siteRoot );
			context.Response.Headers[ "Content-Type" ] = "text/html";
			context.Response.Write( defaultPage );
			// Ending the response here stops the rest of the pipeline from handling the request.
			context.Response.End();
		}
	}
}
