/*
 * Lazily reads two appSettings values under one shared lock with double-checked locking. A missing
 * setting leaves its field null, so each later call takes the lock and reads the configuration
 * again.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace QuaveRen.Server.ReportControls
{
	/// <summary>
	/// Contains the definitions for the settings supported by the Web Forms and MVC controls.
	/// </summary>
	internal static class Settings
	{
		private static readonly object _syncRoot = new object();

		private const string PasswordRecoveryHandlerSetting = "PasswordRecoveryHandler";

		private static string _resetPasswordUrl;
		public static string PasswordRecoveryHandlerPath
		{
			get
			{
				if (_resetPasswordUrl == null)
				{
					// The second null check inside the lock stops a thread that waited here from
					// repeating the read.
					lock (_syncRoot)
					{
						if (_resetPasswordUrl == null)
						{
							_resetPasswordUrl =
								ConfigurationManager.AppSettings[PasswordRecoveryHandlerSetting];
						}
					}
				}
				return _resetPasswordUrl;
			}
		}

		private const string TemporaryResourceUrlSetting = "TemporaryResourceUrl";

		private static volatile string _temporaryResourceUrl;
		public static string TemporaryResourceUrl
		{
			get
			{
				if (_temporaryResourceUrl == null)
				{
					lock (_syncRoot)
					{
						if (_temporaryResourceUrl == null)
						{
							_temporaryResourceUrl =
								ConfigurationManager.AppSettings[TemporaryResourceUrlSetting];
						}
					}
				}
				return _temporaryResourceUrl;
			}
		}

	}
}
