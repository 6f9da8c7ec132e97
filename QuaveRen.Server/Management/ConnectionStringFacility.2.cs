using System;
using System.Linq;

using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Servicing;

namespace QuaveRen.Server.Management {

	/// <summary>
	/// Provides functionality for connection string token replacement.
	/// </summary>
	static class ConnectionStringFacility {

		/// <summary>
		/// Disposing restores the connection strings that were in place before token replacement.
		/// </summary>
		internal interface IDataSourceViewState : IDisposable {
			DataSourceView DataSourceView { get; set; }
		}

		/// <summary>
		/// Session state of DataSourceView object.
		/// Contains DataSourceView object state before tokens replacement.
		/// </summary>
		/// <remarks>
		/// Class implements IDisposable to return DataSourceView object to initial state after execution of the main code.
		/// IDisposable.Dispose method called at the end of using block.
		/// </remarks>
		private sealed class DataSourceViewState : IDataSourceViewState {
			/// <summary>
			/// Holds connection strings by position, matching the order of DataSources at capture
			/// time; adding or removing data sources before disposal breaks this pairing.
			/// </summary>
			readonly string[] _connectionStrings;
			bool _disposed;

			public DataSourceViewState( DataSourceView dataSourceView, string[] connectionStrings ) {
				DataSourceView = dataSourceView;
				_connectionStrings = connectionStrings;
			}

			public DataSourceView DataSourceView { get; set; }

			public void Dispose() {
				// A second Dispose is a no-op, so restoring twice cannot overwrite strings changed
				// after the first restore.
				if( _disposed )
					return;
				for( int index = 0; index < _connectionStrings.Length; index++ ) {
					DataSourceView.DataSources[index].ConnectionString = _connectionStrings[index];
				}
				_disposed = true;
			}
		}

		static IUserContextProvider UserContextProvider
		{
			get { return ServiceFactory.Get<IUserContextProvider>(); }
		}

		/// <summary>
		/// Rewrites every data source's connection string in place; wrap the returned state in a
		/// using block so the originals come back afterwards.
		/// </summary>
		public static IDataSourceViewState ProcessConnectionStringTokens( DataSourceView dataSourceView ) {

			if( dataSourceView == null ) {
				throw new ArgumentNullException( "dataSourceView" );
			}
			// Originals are captured before any replacement, otherwise the restore would write
			// back already-substituted values.
			var initialStrings = dataSourceView.DataSources.Select( x => x.ConnectionString ).ToArray();
			foreach( var dataSource in dataSourceView.DataSources ) {
				dataSource.ConnectionString = ReplaceTokens( dataSource.ConnectionString );
			}
			return new DataSourceViewState( dataSourceView, initialStrings );
		}

		/// <summary>
		/// Searches the specified connection string for UserContext tokens and replaces them with the value from UserContext.
		/// If user is anonymous or authenticated UserContext property values are empty.
		/// </summary>
		/// <param name="connectionString">Database connection string.</param>
		/// <returns>Connection string with replaced tokens.</returns>
		public static string ReplaceTokens( string connectionString ) {
			// With no user context the string is returned unchanged, tokens included.
			var userContext = UserContextProvider.GetUserContext();
			if( userContext != null ) {
				// Only tokens with the "UserContext." prefix are replaced, with values taken from
				// the current user context.
				string result = TokenReplacer.ReplaceTokens( connectionString, "UserContext.", userContext.GetValue );
				return result;
			}
			return connectionString;
		}
	}
}
