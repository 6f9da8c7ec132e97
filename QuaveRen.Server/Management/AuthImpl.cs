using System;
using System.Web;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// Checks the admin site autentication cookie.
	/// </summary>
	internal static class AuthImpl
	{
		/// <summary>
		/// Gets the authentication token.
		/// </summary>
		/// <returns>Authentication token</returns>
		public static string GetAdminToken()
		{
			// Outside a request there is no cookie and so no token.
			if (HttpContext.Current == null)
				return null;
			HttpCookie cookie = HttpContext.Current.Request.Cookies[AuthCookies.AdminPortal];
			if (cookie == null || string.IsNullOrEmpty(cookie.Value))
				return null;
			return cookie.Value;
		}

		/// <summary>
		/// Checks authentication cookie.
		/// </summary>
		public static void CheckAdminCookie()
		{
			if (VerifyAdminToken(GetAdminToken()))
				return;
			// Redirect without an endResponse argument ends the response with
			// ThreadAbortException.
			HttpContext.Current.Response.Redirect("~/admin/login");
		}

		/// <summary>
		/// Checks authentication token.
		/// </summary>
		/// <param name="token">Authentication token.</param>
		/// <returns>True if authentication token is valid and false otherwise.</returns>
		public static bool VerifyAdminToken(string token)
		{
			if (string.IsNullOrEmpty(token))
				return false;
			// Any exception from the services counts as a failed check, so the caller is sent to
			// the login page.
			try
			{
                // The token must validate and the current user must be an administrator.
                if (!ServiceFactory.Get<ISecurityProvider>().ValidateToken(token))
					return false;
                IUser user = ServiceFactory.Get<RestStorageClient>().GetCurrentUser();
				return user != null && user.IsAdmin();
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The cookie that carries the token; a remembered sign-in outlives the browser session
		/// for the forms-authentication timeout.
		/// </summary>
		public static HttpCookie CreateAdminCookie(string token, bool remember)
		{
			var cookie = new HttpCookie(AuthCookies.AdminPortal, token) { HttpOnly = true };
			if (remember)
				cookie.Expires = DateTime.Now.Add(System.Web.Security.FormsAuthentication.Timeout);
			return cookie;
		}

		/// <summary>
		/// Disposes the token of the request, drops its cookie and the forms-authentication
		/// ticket.
		/// </summary>
		public static void AdminSignOut()
		{
			var token = GetAdminToken();
			if (!string.IsNullOrEmpty(token))
			{
				try
				{
					ServiceFactory.Get<ISecurityProvider>().DisposeToken(token);
				}
				catch (Exception)
				{
					// The token expires by itself; the sign-out goes on without the service.
				}
			}
			HttpContext.Current.Response.Cookies.Add(new HttpCookie(AuthCookies.AdminPortal, string.Empty) { HttpOnly = true, Expires = DateTime.Now.AddDays(-1) });
			System.Web.Security.FormsAuthentication.SignOut();
		}
	}
}
