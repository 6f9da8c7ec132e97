/*
 * Swaps user-context tokens into every data source connection string of a view and returns a
 * disposable state that writes the saved originals back, so a caller can wrap the work that needs
 * the resolved strings in a using block and leave the view as it was.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management
{
	internal static class ConnectionStringFacility
	{
		internal interface IDataSourceViewState : IDisposable
		{
			DataSourceView DataSourceView { get; set; }
		}

		private static IUserContextProvider UserContextProvider
		{
			get { return ServiceFactory.Get<IUserContextProvider>(); }
		}

		public static IDataSourceViewState ProcessConnectionStringTokens(this DataSourceView dataSourceView)
		{
			if (dataSourceView == null)
				throw new ArgumentNullException("dataSourceView");
			// The originals are copied in list order before any replacement, and Dispose restores
			// them by that index, so the DataSources list must keep its count and order until
			// then.
			var oldConnectionStrings = dataSourceView.DataSources.Select(x => x.ConnectionString).ToArray();
			foreach (DataSource dataSource in dataSourceView.DataSources)
				dataSource.ConnectionString = ReplaceTokens(dataSource.ConnectionString);
			return new DataSourceViewState(dataSourceView, oldConnectionStrings);
		}

		public static string ReplaceTokens(string connectionString)
		{
			UserContext userContext = UserContextProvider.GetUserContext();
			// Without a user context the string comes back unchanged.
			if (userContext != null)
				connectionString = TokenReplacer.ReplaceTokens(connectionString, "UserContext.", userContext.GetValue);
			return connectionString;
		}

		private sealed class DataSourceViewState : IDataSourceViewState
		{
			private readonly string[] _connectionStrings;
			private bool _disposed;

			public DataSourceViewState(DataSourceView dataSourceView, string[] connectionStrings)
			{
				DataSourceView = dataSourceView;
				_connectionStrings = connectionStrings;
			}

			public DataSourceView DataSourceView { get; set; }

			public void Dispose()
			{
				// The flag makes a second Dispose a no-op.
				if (!_disposed)
				{
					for (int i = 0; i < _connectionStrings.Length; i++)
					{
						DataSourceView.DataSources[i].ConnectionString = _connectionStrings[i];
					}
					_disposed = true;
				}
			}
		}
	}
}
