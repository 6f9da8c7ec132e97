/*
 * Builds the user context used for token replacement. When the UseUserContext setting is on, it
 * resolves the context from the admin cookie token. Otherwise it returns the admin context. The
 * security provider is looked up from the injected service provider on every access.
 */
using System;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Management {

	internal sealed class UserContextProvider : IUserContextProvider {
		private readonly IServiceProvider _serviceProvider;

		public UserContextProvider( IServiceProvider serviceProvider ) {
			if( serviceProvider == null ) {
				throw new ArgumentNullException( "serviceProvider" );
			}
			_serviceProvider = serviceProvider;
		}

		private ISecurityProvider SecurityProvider
		{
			get { return _serviceProvider.Get<ISecurityProvider>(); }
		}

		public UserContext GetUserContext() {
			if( Settings.UseUserContext ) {
				string token = AuthImpl.GetAdminToken();
				// The token may be null when there is no request or no cookie, and it is passed on
				// unchanged.
				return SecurityProvider.GetUserContext( token );
			}
			return SecurityProvider.GetAdminContext();
		}
	}
}
