/*
 * Replaces %name% tokens in a string with values from a callback. When a prefix is given, every
 * token must begin with it, and the prefix is stripped before lookup. A token that lacks the
 * prefix, is empty after stripping, or gets null from the callback throws
 * InvalidOperationException; tokens are replaced left to right, and the first failure aborts the
 * whole call, so no partly replaced string is returned.
 */
using System;
using System.Text.RegularExpressions;

namespace QuaveRen.Server
{
    public static class TokenReplacer
    {
        /// <summary>
        /// A token is one or more word characters, dots or whitespace between percent signs, so
        /// "%%" and "%a-b%" are left untouched.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"%(?<token>[\w_\.\s]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        
        public static string ReplaceTokens(string input, string prefix, Func<string, string> getValue)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            if (getValue == null)
            {
                throw new ArgumentNullException(nameof(getValue));
            }

            var evaluatedConnectionString = TokenRegex.Replace(input, match =>
            {
                var fullTokenName = match.Groups["token"].Value;
                var tokenName = fullTokenName;

                if (!string.IsNullOrEmpty(prefix))
                {
                    // Example: with prefix "env.", "%ENV.Home%" looks up "Home", because the
                    // comparison ignores case, while "%Home%" throws.
                    if (fullTokenName.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        tokenName = fullTokenName.Substring(prefix.Length);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Connection String contains invalid token '{fullTokenName}' which has no '{prefix}' prefix.");
                    }
                }

                // Only a token that equals the prefix, such as "%env.%", can reach this; without a
                // prefix the pattern needs at least one character.
                if (string.IsNullOrEmpty(tokenName))
                {
                    throw new InvalidOperationException("Connection String contains invalid tokens.");
                }

                var tokenValue = getValue(tokenName);
                // Null means the token is unknown; an empty string is accepted and simply removes
                // the token.
                if(tokenValue == null)
                {
                    throw new InvalidOperationException($"Connection String contains unsupported token '{fullTokenName}'.");
                }

                return tokenValue;
            });

            return evaluatedConnectionString;
        }
    }
}
