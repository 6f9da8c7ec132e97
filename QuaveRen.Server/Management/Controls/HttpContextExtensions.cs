/*
 * Request helpers: whether a request comes from the local machine, and whether it is local while
 * no user holds the "Administrator" role yet.
 */
using System.Web;
using System.Web.Security;

namespace QuaveRen.Server.Management.Controls
{
    internal static class HttpContextExtensions
	{
		public static bool IsLocal(this HttpContext context)
		{
			return context.Request.IsLocal;
		}

		public static bool IsFirstLocalLogon(this HttpContext context)
		{
			return HttpContextExtensions.IsLocal(context) && Roles.GetUsersInRole("Administrator").Length == 0;
		}
	}
}
