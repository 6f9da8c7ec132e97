namespace QuaveRen.Server.Management
{
	static partial class WebResourceHelper
	{
		/// <summary>
		/// The type the core script (Core.js) is registered under, once per page.
		/// </summary>
		private sealed class CoreKey
		{
		}

		/// <summary>
		/// The type the callback script (Callbackable.js) is registered under, once per page.
		/// </summary>
		private sealed class CallbackableKey
		{
		}
	}
}
