/*
 * Reads the admin-site auth token from the current request's cookie and checks it in two stages,
 * first with the security provider and then with the storage client, whose current user must exist
 * and be an admin. Pages call CheckAdminCookie, which sends the browser to the login page when
 * that check fails.
 */
using System.Web;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using TeslaDb.Common;

namespace QuaveRen.Server.Management {
	/// <summary>
	/// Provides login capabilities to admin site.
	/// </summary>
	static class AuthImpl {

		/// <summary>
		/// Gets token of the current user request.
		/// </summary>
		public static string GetAdminToken() {
			if( HttpContext.Current == null )
				return null;
			var cookie = HttpContext.Current.Request.Cookies["AdminSiteAuthToken"];
			// A missing cookie and an empty cookie value both give null, so callers only handle
			// one "no token" case.
			if( cookie == null || string.IsNullOrEmpty( cookie.Value ) )
				return null;
			return cookie.Value;
		}

		public static void CheckAdminCookie() {
			if( VerifyAdminToken( GetAdminToken() ) ) {
				return;
			}
			// Reached whenever verification fails, including for a missing token.
			HttpContext.Current.Response.Redirect( "~/admin/login" );
		}

		public static bool VerifyAdminToken( string token ) {
			if( string.IsNullOrEmpty( token ) ) {
				return false;
			}

			try {
				var security = ServiceFactory.Get<ISecurityProvider>();
				if( !security.ValidateToken( token ) ) {
					return false;
				}

				var server = ServiceFactory.Get<RestStorageClient>();
				var currentUser = server.GetCurrentUser();
				// A valid token is not enough on its own: the user returned by the storage client
				// must also be non-null and an admin.
				return ( currentUser != null ) && (currentUser.IsAdmin());
			} catch( System.Exception ) {
				return false;
			}
		}
	}

}
