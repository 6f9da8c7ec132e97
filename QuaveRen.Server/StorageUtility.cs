/*
 * Builds composite storage keys by joining parts with "?" and splits them back apart.
 */
using System;

namespace QuaveRen.Server
{
    public static class StorageUtility
    {
        private const string KeyDelimiter = "?";

        /// <summary>
        /// Null parts throw; null entries join as empty.
        /// </summary>
        public static string CreateKey(params string[] parts)
        {
            if (parts == null)
            {
                throw new ArgumentNullException(nameof(parts));
            }

            return string.Join(KeyDelimiter, parts);
        }

        public static string[] ParseKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            // Empty entries are dropped, so CreateKey("a", "", "b") gives "a??b", which parses
            // back to ["a", "b"]; a part containing "?" splits into several parts.
            return key.Split(new[] { KeyDelimiter }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
