/*
 * Holds a user's context in two separate maps: one of single strings and one of string arrays.
 * They are filled by SetValue and SetValues and read by GetValue and GetValues. A key stored in
 * one map is invisible to the other map's getter, so values must be read with the getter that
 * matches how they were stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Share.Security
{
    internal sealed class UserContextImpl : QuaveRen.Server.Security.UserContext
    {
        private readonly Dictionary<string, string> _singleValues = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> _multiValues = new Dictionary<string, string[]>();

        public override string[] Keys
        {
            // A key present in both maps is listed twice.
            get { return _singleValues.Keys.Concat(_multiValues.Keys).ToArray(); }
        }

        public override string GetValue(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new System.ArgumentNullException("key");
            }

            string value;
            // A missing key gives null instead of an exception.
            if (!_singleValues.TryGetValue(key, out value))
            {
                return null;
            }

            return value;
        }

        public override string[] GetValues(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new System.ArgumentNullException("key");
            }

            string[] value;
            if (!_multiValues.TryGetValue(key, out value))
            {
                return null;
            }

            return value;
        }

        public void SetValue(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new System.ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new System.ArgumentNullException("value");
            }

            // Removing the key first lets a repeated key replace its old value, where Add alone
            // would throw.
            if (_singleValues.ContainsKey(key))
            {
                _singleValues.Remove(key);
            }

            _singleValues.Add(key, value);
        }

        public void SetValues(string key, string[] values)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new System.ArgumentNullException("key");
            }

            if (values == null)
            {
                throw new System.ArgumentNullException("values");
            }

            if (_multiValues.ContainsKey(key))
            {
                _multiValues.Remove(key);
            }

            // The caller's array is stored by reference, so later changes to it show through
            // GetValues.
            _multiValues.Add(key, values);
        }
    }
}
