using System;
using System.Configuration;
using System.IO;
using System.Web;

using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Management {
	static class Settings {

		#region Constants

		/// <summary>
		/// Common prefix for settings.
		/// </summary>
		const string SettingsPrefix = "Settings.";

		/// <summary>
		/// Represents SecurityConnection configuration setting key.
		/// </summary>
		const string SecurityConnectionSetting = "Settings.SecurityConnection";

		/// <summary>
		/// Represents LogsDirectory configuration setting key.
		/// </summary>
		const string LogDirectorySetting = "Settings.LogsDirectory";

		/// <summary>
		/// Represents PasswordRecoveryPage configuration setting key.
		/// </summary>
		const string PasswordRecoveryPageSetting = "PasswordRecoveryPage";

		/// <summary>
		/// Represents ThemeUrl configuration setting key.
		/// </summary>
		const string ThemeUrlSetting = "ThemeUrl";

		#endregion

		#region Fields

		/// <summary>
		/// Object to lock while initializing fields.
		/// </summary>
		private static readonly object _syncRoot = new object();

		/// <summary>
		/// Holds instance of the <see cref="System.Configuration.ConnectionStringSettings"/>
		/// that represents content of the connection string that is stored in the configuration file. 
		/// </summary>
		private static volatile ConnectionStringSettings _securityConnection;

		/// <summary>
		/// Holds instance of the <see cref="System.IO.DirectoryInfo"/> for the directory that logs are stored in.
		/// </summary>
		private static volatile DirectoryInfo _logsDirectory;

		/// <summary>
		/// Holds URL of a user's password recovery page.
		/// </summary>
		private static volatile string _passwordRecoveryPage;

		/// <summary>
		/// URL to theme css file.
		/// </summary>
		private static volatile string _themeUrl;

		#endregion
		
		/// <summary>
		/// Gets value of the web.config location setting.
		/// </summary>
		public static string StoreEndpoint
		{
			get
			{
				// A missing or empty "storage" connection string falls back to the local endpoint.
				var settings = ConfigurationManager.ConnectionStrings["storage"];
				if ( settings == null || string.IsNullOrEmpty( settings.ConnectionString ) )
				{
					return "http://localhost:42011/api/";
				}
				return settings.ConnectionString;
			}

		}

		/// <summary>
		/// Gets time in the minutes after expiration of which the professional designer document will be discarded if not saved. Default 180 minutes.
		/// </summary>
		public static string AutosaveTimeout
		{
			get
			{
				// Returned as text; a missing setting yields "180".
				return ConfigurationManager.AppSettings["ModelEditor.AutosaveTimeout"] ?? "180";
			}
		}

		/// <summary>
		/// Gets value of the "UseUserContext" option.
		/// </summary>
		public static bool UseUserContext
		{
			get
			{
				bool useContext;
				// A missing or unparsable value means false.
				if( !bool.TryParse( ConfigurationManager.AppSettings["ModelEditor.UseUserContext"], out useContext ) ) {
					useContext = false;
				}
				return useContext;
			}
		}

		public static string RestEndpoint
		{
			get
			{
				string endpoint = StoreEndpoint.TrimEnd( '/' );
				const string vdir = "api";
				if( endpoint.EndsWith( vdir, StringComparison.OrdinalIgnoreCase ) ) {
					// The extra -1 also drops the slash before "api".
					endpoint = endpoint.Substring( 0, endpoint.Length - vdir.Length - 1 );
				}
				return endpoint;
			}
		}

		/// <summary>
		/// Gets a connection string to the database that contains information about system users.
		/// </summary>
		public static ConnectionStringSettings SecurityConnection
		{
			get
			{
				// Double-checked locking on volatile fields; a setting that resolves to null is
				// looked up again on every call, because null means "not loaded".
				if( _securityConnection == null ) {
					lock( _syncRoot ) {
						if( _securityConnection == null ) {
							// The app setting names a connection string entry; it does not hold
							// the connection string itself.
							string connectionStringKey = ConfigurationManager.AppSettings[SecurityConnectionSetting];
							if( !string.IsNullOrEmpty( connectionStringKey ) ) {
								_securityConnection = ConfigurationManager.ConnectionStrings[connectionStringKey];
							}
						}
					}
				}
				return _securityConnection;
			}
		}

		/// <summary>
		/// Gets the directory for log storage.
		/// </summary>
		public static DirectoryInfo LogsDirectory
		{
			get
			{
				if( _logsDirectory == null ) {
					lock( _syncRoot ) {
						if( _logsDirectory == null ) {
							_logsDirectory = FetchDirectory( LogDirectorySetting );
						}
					}
				}
				return _logsDirectory;
			}
		}

		/// <summary>
		/// Gets a URL of a user's password recovery page.
		/// </summary>
		public static string PasswordRecoveryPage
		{
			get
			{
				if( _passwordRecoveryPage == null ) {
					lock( _syncRoot ) {
						if( _passwordRecoveryPage == null ) {
							_passwordRecoveryPage = ConfigurationManager.AppSettings[PasswordRecoveryPageSetting];
						}
					}
				}
				return _passwordRecoveryPage;
			}
		}

		/// <summary>
		/// Gets theme css file url.
		/// </summary>
		public static string ThemeUrl
		{
			get
			{
				if( _themeUrl == null ) {
					lock( _syncRoot ) {
						if( _themeUrl == null ) {
							_themeUrl = ConfigurationManager.AppSettings[ThemeUrlSetting];
						}
					}
				}
				return _themeUrl;
			}
		}

		private static DirectoryInfo FetchDirectory( string directoryKey ) {
			try {
				var directoryPath = ConfigurationManager.AppSettings[directoryKey];
				if( string.IsNullOrEmpty( directoryPath ) ) {
					DiagContext.Designer.TraceError( "No configuration setting found for '{0}'.", directoryKey );
					// Falls back to using the key as a relative path, e.g.
					// "Settings.LogsDirectory" since the prefix is at index 0.
					directoryPath = directoryKey.Substring( Math.Max( directoryKey.IndexOf( SettingsPrefix ), 0 ) );
				}

				// Relative paths resolve against the web application, which needs a current
				// request; without one the setting is treated as missing.
				if( !Path.IsPathRooted( directoryPath ) ) {
					var context = HttpContext.Current;
					if( ( context != null ) && ( context.Server != null ) ) {
						directoryPath = context.Server.MapPath( directoryPath );
					} else {
						throw new ConfigurationErrorsException( "No setting specified for directory key " + directoryKey );
					}
				}

				var result = new DirectoryInfo( directoryPath );
				// Creates the directory if absent; any failure surfaces as an IOException naming
				// the key.
				result.Create();
				DiagContext.Designer.TraceVerbose( "The folder for the {0} key is located in '{1}'.", directoryKey, result.FullName );
				return result;
			} catch( Exception exception ) {
				throw new IOException( "Error fetching settings directory:" + directoryKey, exception );
			}
		}
	}
}
