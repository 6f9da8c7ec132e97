/*
 * Holds a user context in two dictionaries, one for single values and one for value lists, with
 * Keys listing the keys of both. Each setter replaces an earlier entry of its own kind. The two
 * kinds are kept apart, so one key can hold both and then appears twice in Keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Security
{
	public sealed class UserContextImpl : UserContext
	{
		#region Properties

		public override string[] Keys
		{
			get { return _singleValues.Keys.Concat(_multiValues.Keys).ToArray(); }
		}

		#endregion

		#region Methods

		public override string GetValue(string key)
		{
			// An empty key throws ArgumentNullException, just as a null key does.
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			string value;
			return _singleValues.TryGetValue(key, out value) ? value : null;
		}

		public override string[] GetValues(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			string[] values;
			return _multiValues.TryGetValue(key, out values) ? values : null;
		}

		public void SetValue(string key, string value)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			if (value == null)
				throw new ArgumentNullException("value");
			if (_singleValues.ContainsKey(key))
				_singleValues.Remove(key);
			_singleValues.Add(key, value);
		}

		public void SetValues(string key, string[] values)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			if (values == null)
				throw new ArgumentNullException("values");
			if (_multiValues.ContainsKey(key))
				_multiValues.Remove(key);
			// The array is stored as given, not copied, and GetValues hands back that same array,
			// so later changes to it show through.
			_multiValues.Add(key, values);
		}

		#endregion

		#region Fields

		private readonly Dictionary<string, string> _singleValues = new Dictionary<string, string>();
		private readonly Dictionary<string, string[]> _multiValues = new Dictionary<string, string[]>();

		#endregion
	}
}
