/*
 * Exposes a dictionary of user context values with one value per key. A missing, null or empty key
 * gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
	sealed class UserContextImpl : UserContext
	{
		private readonly IDictionary<string, string> _properties;

		public UserContextImpl(IDictionary<string, string> properties)
		{
			_properties = properties;
		}

		public override string GetValue(string key)
		{
			if ( string.IsNullOrEmpty(key) )
				return null;

			string value;
			return _properties.TryGetValue(key, out value) ? value : null;
		}

		public override string[] GetValues(string key)
		{
			// For a non-empty key this is always a one-element array, holding null when the key is
			// absent.
			return string.IsNullOrEmpty(key)
				? null
				: new[] {GetValue(key)};
		}

		public override string[] Keys
		{
			get { return _properties.Keys.ToArray(); }
		}

		public UserContext Clone()
		{
			// Copies the entries into a new case-insensitive dictionary, so the clone shares no
			// dictionary with the source.
			return new UserContextImpl(new Dictionary<string, string>(_properties, StringComparer.InvariantCultureIgnoreCase));
		}
	}
}
