/*
 * Supplies the user context for evaluation, resolving the security provider from the container on
 * every call.
 */
using System;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Management
{
	internal sealed class UserContextProvider : IUserContextProvider
	{
		private readonly IServiceProvider _serviceProvider;

		public UserContextProvider(IServiceProvider serviceProvider)
		{
			// The provider is needed on every call, so a null argument is rejected here rather
			// than later.
			if(serviceProvider == null)
				throw new ArgumentNullException("serviceProvider");
			_serviceProvider = serviceProvider;
		}

		private ISecurityProvider SecurityProvider
		{
			get { return _serviceProvider.Get<ISecurityProvider>(); }
		}

		public UserContext GetUserContext()
		{
		    // When the setting is on, the context is built from the token that
		    // AuthImpl.GetAdminToken returns; otherwise every caller gets the admin context.
		    if ( Settings.UseUserContext )
		    {
		        var token = AuthImpl.GetAdminToken();
		        return SecurityProvider.GetUserContext( token );
		    }
		    return SecurityProvider.GetAdminContext();
		}
	}
}
