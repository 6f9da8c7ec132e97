/*
 * Extension helpers on HttpContext that tell whether the request comes from the local machine and
 * whether, in addition, no user holds the Administrator role yet.
 */
using System.Collections.Concurrent;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using System.Web.Security;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management.Controls
{
    internal static class ContextExtensions
    {
        public static bool IsLocal(this HttpContext context)
        {
            return context.Request.IsLocal;
        }

        /// <summary>
        /// True only for a local request while the Administrator role has zero members, so it turns
        /// false as soon as any administrator exists.
        /// </summary>
        public static bool IsFirstLocalLogon(this HttpContext context)
        {
            return context.IsLocal()
                && Roles.GetUsersInRole("Administrator").Length == 0;
        }
    }
}
