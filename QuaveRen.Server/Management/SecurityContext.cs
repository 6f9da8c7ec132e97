using System.Security.Principal;
using System.Web;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// The signed-in user of the current request (the forms-authentication identity the login
	/// form sets).
	/// </summary>
	internal static class SecurityContext
	{
		public static IIdentity CurrentIdentity
		{
			get { return HttpContext.Current.User.Identity; }
		}
	}
}
