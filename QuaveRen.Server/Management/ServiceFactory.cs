/*
 * Provides a lazily built, process-wide service locator for the management side. The private
 * container maps each service type either to a ready instance or to a Func factory. Get works out
 * which of the two it holds, then returns the instance or invokes the factory on every lookup. The
 * controller proxies and storage clients are factory-backed. A few entries call Get inside the
 * constructor, so the order of registration there matters.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Management
{
	internal static class ServiceFactory
	{
		private static IServiceProvider _instance;

		public static IServiceProvider Instance
		{
			// The container is created on first access and then shared by every caller of Get.
			get { return Interlocked.Singleton( ref _instance, () => new ServiceProvider() ); }
		}

		public static T Get<T>() where T : class
		{
			return Instance.Get<T>();
		}

		private sealed class ServiceProvider : IServiceContainer
		{
			private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

			public ServiceProvider()
			{
				// The registry receives the container itself while the container is still being
				// filled.
				_services.Add( typeof(ISecurityProvidersRegistry), new SecurityProvidersRegistry( this ) );

				_services.Add( typeof(IConfiguration),
					(Func<IConfiguration>)(() => ControllerProxyFactory.Create<IConfiguration>()) );
				_services.Add( typeof(IJobQueue),
					(Func<IJobQueue>)(() => ControllerProxyFactory.Create<IJobQueue>()) );
				_services.Add( typeof(IJournal),
					(Func<IJournal>)(() => ControllerProxyFactory.Create<IJournal>()) );
				_services.Add( typeof(ILicenseManager),
					(Func<ILicenseManager>)(() => ControllerProxyFactory.Create<ILicenseManager>()) );
				_services.Add( typeof(IAgentStateProvider),
					(Func<IAgentStateProvider>)(() => ControllerProxyFactory.Create<IAgentStateProvider>()) );
				_services.Add( typeof(ISecurityProvider),
					(Func<ISecurityProvider>)(() => ControllerProxyFactory.Create<ISecurityProvider>()) );

			    _services.Add( typeof(IUserContextProvider),( Func<IUserContextProvider>)(() => new UserContextProvider(this) ));

				// The lambda defers the lookup, so the user context is fetched through this
				// container each time the lambda runs rather than captured here.
				_services.Add( typeof(IEvaluationService),
					new EvaluationService( () => Get<IUserContextProvider>().GetUserContext() ) );

				_services.Add( typeof(IGeneratorFactory),
					new GeneratorFactory() );

				// Resolving IRestStorageClient runs its factory, which builds a new client; the
				// cast back to the concrete type gives access to Session.
				_services.Add( typeof(IDocumentSession),
					 (Func<IDocumentSession>)(() => ((RestStorageClient)Get<IRestStorageClient>()).Session) );
				// Unlike its neighbours, this entry calls Get immediately, so IConfiguration must
				// already be registered above. Its factory runs once here, and the result is
				// handed to the auditing service.
				_services.Add( typeof(IAuditingService), new AuditingService( Get<IConfiguration>() ) );

				_services.Add( typeof(IControllerServiceChannel),
					(Func<IControllerServiceChannel>)(() => ServiceChannelFactory<IControllerServiceChannel>.Create()) );

				// The concrete type and the interface have separate factories, so each lookup of
				// either builds a new client carrying the admin token.
				_services.Add( typeof(RestStorageClient),
					(Func<RestStorageClient>)(() => CreateRestStorageClient()) );
				_services.Add( typeof(IRestStorageClient),
					(Func<IRestStorageClient>)(() => CreateRestStorageClient()) );
			}

			private static RestStorageClient CreateRestStorageClient()
			{
                return new RestStorageClient(AuthImpl.GetAdminToken(), AuditRequestSource.AdminConsole);
			}
			
			/// <summary>
			/// Dictionary.Add throws if the type is already registered, so call Remove first to
			/// replace an entry.
			/// </summary>
			public void Insert<T>( T instance ) where T : class
			{
				_services.Add( typeof(T), instance );
			}

			public void Insert<T>( Func<T> instance ) where T : class
			{
				_services.Add( typeof(T), instance );
			}

			/// <summary>
			/// Removing a type that is not registered does nothing.
			/// </summary>
			public void Remove<T>() where T : class
			{
				_services.Remove( typeof(T) );
			}

			public T Get<T>() where T : class
			{
				object service;
				// An unregistered type yields null rather than an exception.
				if( !_services.TryGetValue( typeof(T), out service ) )
					return null;

				return Get<T>( service );
			}

			private static T Get<T>( object factory )
			{
				// For example, IJobQueue is stored as a Func<IJobQueue>, so the getter is non-null
				// and gets invoked; IGeneratorFactory is stored as an instance, so it falls
				// through to the cast.
				var getter = factory as Func<T>;
				if( getter == null )
				{
					return (T)factory;
				}

				return getter();
			}
		}
	}
}
