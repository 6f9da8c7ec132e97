// Stand-in for the Windows Installer host's API (WiX DTF): the data of a deferred custom action
// read as "key=value;key=value". A key that is not there reads as null.
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class CustomActionData
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public CustomActionData(string data)
		{
			foreach (var pair in (data ?? string.Empty).Split(';'))
			{
				var equals = pair.IndexOf('=');
				if (equals > 0)
				{
					values[pair.Substring(0, equals)] = pair.Substring(equals + 1);
				}
			}
		}

		public string this[string key]
		{
			get
			{
				string value;
				return values.TryGetValue(key, out value) ? value : null;
			}
		}
	}
}
