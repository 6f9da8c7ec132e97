/*
 * Reads a boolean setting and yields false for a null dictionary, a missing key or text that
 * bool.TryParse rejects, such as "yes".
 */
using System.Collections.Generic;

namespace QuaveRen.Server.Runner.Executing
{
	internal static class SettingsExtension
	{
		internal static bool GetSettingsBoolValue(this IDictionary<string, string> settings, string key)
		{
			if (settings == null || !settings.ContainsKey(key))
				return false;
			bool result;
			bool.TryParse(settings[key], out result);
			return result;
		}
	}
}
