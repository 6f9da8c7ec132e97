/*
 * Exposes a string dictionary as a UserContext and returns null for empty or unknown keys. Lookups
 * use whatever comparer the given dictionary has, while Clone copies the entries into a new
 * case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    internal sealed class UserContextImpl : UserContext
    {
        private readonly IDictionary<string, string> _properties;

        public UserContextImpl(IDictionary<string, string> properties)
        {
            // Stored by reference, so later changes to the caller's dictionary show through.
            _properties = properties;
        }

        public override string GetValue(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            string value;
            if (!_properties.TryGetValue(key, out value))
                return null;

            return value;
        }

        public override string[] GetValues(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            // Always a one-element array, so an unknown key gives an array that holds a single
            // null.
            return new[] { GetValue(key) };
        }

        public override string[] Keys
        {
            get { return _properties.Keys.ToArray(); }
        }

        public UserContext Clone()
        {
            return new UserContextImpl(new Dictionary<string, string>(_properties, StringComparer.InvariantCultureIgnoreCase));
        }
    }
}
