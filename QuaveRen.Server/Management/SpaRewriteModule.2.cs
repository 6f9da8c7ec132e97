using System.IO;
using System.Web;

namespace QuaveRen.Server.Management {

	/// <summary>
	/// Provides an ability to specify <see cref="IHttpHandler"/> or <see cref="HttpApplication"/> to implement some action for each request.
	/// </summary>
	public class SpaRewriteModule : IHttpModule {

		private const string AdminSiteDir = "/admin/";

		/// <summary>
		/// Subscribes to the BeginRequest event.
		/// This event is used as an initialization step for a request.
		/// </summary>
		public void Init( HttpApplication context ) {
			context.BeginRequest += OnBeginRequest;
		}

		private void OnBeginRequest( object sender, System.EventArgs eventArgs ) {
			var application = (HttpApplication)sender;
			var context = application.Context;

			// do not use context.Request.PathInfo, it alwasy returns ""
			var path = context.Request.Path;

			// Only GET requests are rewritten, so posts to admin URLs pass through.
			if( context.Request.HttpMethod != "GET" )
				return;

			var virtualRoot = context.Request.ApplicationPath ?? "";
			var siteRoot = virtualRoot.TrimEnd( '/' ) + AdminSiteDir;

			if( !path.StartsWith( siteRoot, System.StringComparison.OrdinalIgnoreCase ) )
				return;

			// Paths with an extension are treated as static files; every other admin path is a
			// client route and gets the app page.
			if( Path.HasExtension( path ) )
				return;

			SendIndexHtml( context, siteRoot );
		}

		public void Dispose() {
		}

		static void SendIndexHtml( HttpContext context, string siteRoot ) {
			// Warning: Your application should not try to get a physical path for content files or directories, because web gardening and web farm scenarios can cause unpredictable results.
			var file = Path.Combine( context.Server.MapPath( siteRoot ), "index.html" );

			var text = File.ReadAllText( file );
			// The {{baseHref}} placeholder gets the admin root including the application's virtual
			// directory, e.g. "/reports/admin/".
			text = text.Replace( "{{baseHref}}", siteRoot );
			context.Response.Headers["Content-Type"] = "text/html";
			context.Response.Write( text );
			// Ends the request so no other handler writes to the response.
			context.Response.End();
		}
	}
}
