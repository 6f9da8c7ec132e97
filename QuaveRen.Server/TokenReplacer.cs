/*
 * Substitutes %name% tokens in a connection string with values from a function the caller
 * supplies. A prefix can also be required on every token, and it is stripped before lookup. A
 * token that lacks the prefix, is empty after stripping, or has no value throws
 * InvalidOperationException, so no partly replaced string is returned.
 */
using System;
using System.Text.RegularExpressions;

namespace QuaveRen.Server
{
    /// <summary>
    /// Replaces
    /// </summary>
    public static class TokenReplacer
    {
        /// <summary>
        /// A token is one or more letters, digits, underscores, dots or whitespace between two
        /// percent signs, so "%%" or "%a-b%" does not match and stays as written.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"%(?'token'[\w_\.\s]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Replaces all tokens in specified connection string.
        /// </summary>
        /// <param name="input">Connection string.</param>
        /// <param name="getValue">Used to replace token (without %) with a given value.</param>
        /// <param name="prefix">All tokens in string should be of the form %XXXX% or %prefixXXXX%</param>
        public static string ReplaceTokens(string input, string prefix, Func<string, string> getValue) 
        {
            if (input == null) 
            {
                throw new ArgumentNullException("input");
            }
            if (getValue == null) 
            {
                throw new ArgumentNullException("getValue");
            }

            return TokenRegex.Replace(input, match => 
            {
                var rawToken = match.Groups["token"].Value;

                string realToken = rawToken;
                if (!string.IsNullOrEmpty(prefix))
                {
                    if (rawToken.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // With prefix "db.", the token %DB.host% becomes "host" because the prefix
                        // check ignores case, while %db.% leaves an empty token and throws below.
                        realToken = rawToken.Substring(prefix.Length);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Connection String contains invalid token '{rawToken}' which has no '{prefix}' prefix.");
                    }
                }

                if (string.IsNullOrEmpty(realToken))
                {
                    throw new InvalidOperationException("Connection String contains invalid tokens.");
                }

                // An empty string from getValue is accepted and simply removes the token; only
                // null is treated as an unsupported token.
                var realValue = getValue(realToken);

                if (realValue == null)
                {
                    throw new InvalidOperationException($"Connection String contains unsupported token '{rawToken}'.");
                }

                return realValue;
            });
        }

    }
}
