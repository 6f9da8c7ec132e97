/*
 * Expands tokens in a template using one resource's metadata. "&Name" and "&{Name:format}" are
 * replaced by the ReportName or ExecutionTime value, and "?Param" is replaced by that report
 * parameter's values joined with ";". Scan walks the text once with a small state machine and
 * calls ProcessToken to resolve each name. Tokens it cannot resolve are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Runner.Executing;

namespace QuaveRen.Server.Runner.Distributing
{
    internal sealed class TokenProcessor
    {
        private const char TokenPreffix = '&';

        private const char ParameterTokenPreffix = '?';

        private const string ParameterValueDelimeter = ";";

        private readonly IDictionary<ResourceInfoMetadataKey, object> _metadata;

        private readonly IList<ReportParameter> _parameters;

        public TokenProcessor(IDictionary<ResourceInfoMetadataKey, object> metadata)
        {
            _metadata = metadata;
            // Parameters come from the Parameters metadata entry; a missing entry, or one of
            // another type, leaves the list empty.
            var parameters = _metadata != null && _metadata.ContainsKey(ResourceInfoMetadataKey.Parameters)
                ? _metadata[ResourceInfoMetadataKey.Parameters] as IEnumerable<ReportParameter>
                : null;
            if (parameters == null)
            {
                parameters = Enumerable.Empty<ReportParameter>();
            }
            // Longest names are tried first, so with parameters "Id" and "IdList", the text
            // "?IdList" matches IdList rather than Id followed by "List".
            _parameters = parameters.OrderByDescending(p => p.Name.Length).ToList();
        }

        public string Process(string template)
        {
            // With no metadata the template is returned as is, and "?" parameter tokens are not
            // expanded either.
            if (_metadata == null || template == null)
            {
                return template;
            }

            return Scan(template, ProcessToken, _parameters);
        }

        /// <summary>
        /// Only ReportName and ExecutionTime are known. The result is true only when the name is
        /// known and its metadata key exists, so anything else stays as literal text.
        /// </summary>
        private bool ProcessToken(string token, string format, out string value)
        {
            bool resolved = false;
            Func<ResourceInfoMetadataKey, string> getValue = key =>
            {
                object metadataValue;
                resolved = _metadata.TryGetValue(key, out metadataValue);
                if (!resolved)
                {
                    return null;
                }
                return FormatValue(metadataValue, format);
            };

            switch (token)
            {
                case "ReportName":
                    value = getValue.Invoke(ResourceInfoMetadataKey.ReportName);
                    break;
                case "ExecutionTime":
                    value = getValue.Invoke(ResourceInfoMetadataKey.ExecutionTime);
                    break;
                default:
                    value = null;
                    break;

            }
            return resolved;
        }

        /// <summary>
        /// IFormattable values such as dates use the token's format string, or default formatting
        /// when there is none, in the current culture; other values are converted with
        /// Convert.ToString.
        /// </summary>
        private static string FormatValue(object value, string format)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                return formattable.ToString(format, culture);
            }
            return Convert.ToString(value, culture);
        }

        private delegate bool ProcessTokenDelegate(string token, string format, out string value);

        /// <summary>
        /// Name and Format each include the Token bit, so being in either state also counts as
        /// being inside a token.
        /// </summary>
        [Flags]
        private enum State : byte
        {
            Text = 0,
            Token = 1,
            Verbose = 1 << 1,
            Name = 1 | 1 << 2,
            Format = 1 | 1 << 3
        }

        private static string Scan(string text, ProcessTokenDelegate substitute, IList<ReportParameter> parameters)
        {
            var output = new StringBuilder(text.Length);

            string token = null;
            string tokenName = null;
            string tokenFormat = null;
            var state = State.Text;

            Predicate<char> IsNameChar = char.IsLetterOrDigit;
            // Is checks that every bit of s is set. Because Text is zero, Is(State.Text) is true
            // in every state.
            Predicate<State> Is = s => (state & s) == s;
            // Writes the pending token's value only for a named token that is not inside open
            // braces; otherwise the raw token text is written back. It then resets to plain text.
            // With no pending token, appending null adds nothing.
            Action ProcessToken = () =>
            {
                string tokenValue;
                if (Is(State.Name) && !Is(State.Verbose) && substitute(tokenName, tokenFormat, out tokenValue))
                {
                    output.Append(tokenValue);
                }
                else
                {
                    output.Append(token);
                }

                token = null;
                tokenName = null;
                tokenFormat = null;
                state = State.Text;
            };

            for (int i = 0; i < text.Length; ++i)
            {
                var symbol = text[i];

                if (symbol == ParameterTokenPreffix && !Is(State.Verbose))
                {
                    // Parameters are matched outside braces, case-sensitively, right after the "?";
                    // a pending "&" token is written first.
                    var param = parameters.FirstOrDefault(p => i + 1 + p.Name.Length <= text.Length && text.IndexOf(p.Name, (i + 1), p.Name.Length, StringComparison.InvariantCulture) == i + 1);
                    // Skipping the name's length, plus the loop's ++i, moves past "?Name". If no
                    // parameter matches, the "?" falls through to the checks below.
                    if (param != null)
                    {
                        ProcessToken();
                        output.Append(string.Join(ParameterValueDelimeter, param.Values));
                        i += param.Name.Length;
                        continue;
                    }
                }

                // Within a format every character except "}" is taken literally, including "&",
                // "?" and ":".
                if (symbol != '}' && Is(State.Format))
                {
                    token += symbol;
                    tokenFormat += symbol;
                }
                else if (symbol == TokenPreffix && Is(State.Text))
                {
                    // Because Is(State.Text) always holds, an "&" anywhere outside a format
                    // flushes the pending token and starts a new one, so "&&ReportName" writes "&"
                    // and then the value.
                    ProcessToken();
                    state = State.Token;
                    token += symbol;
                }
                else if (Is(State.Token) && IsNameChar(symbol))
                {
                    // Letters and digits extend the name. "&ReportName!" ends at "!", which falls
                    // to the last branch, flushes the token and is then written itself.
                    state |= State.Name;
                    token += symbol;
                    tokenName += symbol;
                }
                else if (symbol == '{' && Is(State.Token))
                {
                    // "{" opens the verbose form. While it stays open, ProcessToken writes the raw
                    // text instead of a value.
                    state |= State.Verbose;
                    token += symbol;
                }
                else if (symbol == '}' && Is(State.Token) && Is(State.Verbose))
                {
                    // Clearing Verbose before flushing is what lets "&{ReportName}" resolve.
                    state &= ~State.Verbose;
                    token += symbol;
                    ProcessToken();
                }
                else if (symbol == ':' && Is(State.Name) && Is(State.Verbose))
                {
                    // ":" starts a format only after a name inside braces, as in
                    // "&{ExecutionTime:yyyy}", which formats the time with "yyyy".
                    state |= State.Format;
                    token += symbol;
                }
                else
                {
                    // Any other character ends the pending token and is written as is.
                    ProcessToken();
                    output.Append(symbol);
                }
            }

            // The final flush writes any pending token; an unclosed "&{ReportName" is still
            // verbose and so stays literal.
            ProcessToken();

            return output.ToString();
        }
    }
}
