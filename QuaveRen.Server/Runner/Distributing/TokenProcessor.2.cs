/*
 * Expands placeholders in name, subject and body templates from a resource's metadata. Scan walks
 * the text once as a small state machine. It resolves &Name and &{Name:format} tokens through
 * ProcessToken and FormatValue. It replaces ?Parameter references with the parameter's values
 * joined by semicolons. Anything it cannot resolve is copied back verbatim, so text without tokens
 * comes out unchanged.
 */
namespace QuaveRen.Server.Runner.Distributing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Runner.Executing;

    /// <summary>
    /// Finds tokens in a string and change them to its values.
    /// </summary>
    internal sealed class TokenProcessor
    {
        /// <summary>
        /// A token must start with &amp; symbol.
        /// </summary>
        private const char TokenPreffix = '&';

        /// <summary>
        /// Starts a report parameter reference such as ?Region, matched against known parameter
        /// names rather than parsed.
        /// </summary>
        private const char ParameterTokenPreffix = '?';

        /// <summary>
        /// Values East and West of one parameter become East;West.
        /// </summary>
        private const string ParameterValueDelimeter = ";";

        private readonly IDictionary<ResourceInfoMetadataKey, object> _metadata;
        private readonly IList<ReportParameter> _parameters;

        private delegate bool ProcessTokenDelegate(string token, string format, out string value);

        /// <summary>
        /// Name and Format include the Token bit, so Is(State.Token) stays true while a name or
        /// format is read; Verbose marks an open brace and is cleared at the closing one. Text is
        /// zero, so Is(State.Text) holds in every state.
        /// </summary>
        [Flags]
        private enum State : byte
        {
            Text = 0x0,
            Token = 0x1,
            Verbose = 0x2,
            Name = 0x4 | Token,
            Format = 0x8 | Token
        }

        /// <summary>
        /// Null metadata, or a Parameters entry that is not a sequence of ReportParameter, leaves
        /// the list empty. Longest names come first so ?RegionCode matches a RegionCode parameter
        /// rather than a shorter Region one.
        /// </summary>
        public TokenProcessor(IDictionary<ResourceInfoMetadataKey, object> metadata)
        {
            _metadata = metadata;
            IEnumerable<ReportParameter> parameters = _metadata != null && _metadata.ContainsKey(ResourceInfoMetadataKey.Parameters) ? _metadata[ResourceInfoMetadataKey.Parameters] as IEnumerable<ReportParameter> : null;
            if (parameters == null)
            {
                parameters = Enumerable.Empty<ReportParameter>();
            }
            _parameters = parameters.OrderByDescending(p => p.Name.Length).ToList();
        }

        /// <summary>
        /// Returns null for a null template and the template unchanged when there is no metadata.
        /// </summary>
        public string Process(string template)
        {
            if (_metadata == null || template == null)
            {
                return template;
            }
            return Scan(template, ProcessToken, _parameters);
        }

        /// <summary>
        /// Only ReportName and ExecutionTime are known, matched case-sensitively; an unknown name
        /// or a missing metadata entry returns false, and Scan keeps the token's original text.
        /// </summary>
        private bool ProcessToken(string token, string format, out string value)
        {
            bool resolved = false;
            Func<ResourceInfoMetadataKey, string> resolve = key =>
            {
                object val;
                resolved = _metadata.TryGetValue(key, out val);
                if (!resolved)
                {
                    return null;
                }
                return FormatValue(val, format);
            };

            switch (token)
            {
                case "ReportName":
                    value = resolve(ResourceInfoMetadataKey.ReportName);
                    break;
                case "ExecutionTime":
                    value = resolve(ResourceInfoMetadataKey.ExecutionTime);
                    break;
                default:
                    value = null;
                    break;
            }
            return resolved;
        }

        /// <summary>
        /// Uses the current culture. An IFormattable value takes the token's format, which is null
        /// for the short &amp;Name form and so yields default formatting. A null value becomes an
        /// empty string through Convert.ToString.
        /// </summary>
        private static string FormatValue(object value, string format)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                return formattable.ToString(format, culture);
            }
            return Convert.ToString(value, culture);
        }

        /// <summary>
        /// Finds tokens in a string by following forms: &amp;token or &amp;{token:format} and changes them to its values.
        /// </summary>
        /// <param name="text">An original string.</param>
        /// <param name="substitute">A method which processes tokens.</param>
        /// <param name="parameters">Report parameters.</param>
        /// <returns>A processed string.</returns>
        private static string Scan(string text, ProcessTokenDelegate substitute, IList<ReportParameter> parameters)
        {
            var buffer = new StringBuilder(text.Length);
            string token = null;
            string tokenName = null;
            string tokenFormat = null;
            State state = State.Text;
            // True when all bits of s are set in the current state.
            Predicate<State> Is = s => (state & s) == s;
            Predicate<char> isLetterOrDigit = char.IsLetterOrDigit;

            // Flushes the pending token. It is substituted only when it has a name and any brace
            // it opened was closed; otherwise the raw text is kept, such as an unclosed
            // &{ReportName or a bare &. Appending the null token when nothing is pending adds
            // nothing.
            Action append = () =>
            {
                string substituted;
                if (Is(State.Name) && !Is(State.Verbose) && substitute(tokenName, tokenFormat, out substituted))
                {
                    buffer.Append(substituted);
                }
                else
                {
                    buffer.Append(token);
                }
                token = null;
                tokenName = null;
                tokenFormat = null;
                state = State.Text;
            };

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Parameters are matched outside braces, and at the exact position after "?"; a
                // pending "&" token is written first. With no match "?" falls through as ordinary text.
                if (c == ParameterTokenPreffix && !Is(State.Verbose))
                {
                    // find parameters in text
                    ReportParameter parameter = parameters.FirstOrDefault(p => i + 1 + p.Name.Length <= text.Length && text.IndexOf(p.Name, i + 1, p.Name.Length, StringComparison.InvariantCulture) == i + 1);
                    if (parameter != null)
                    {
                        append();
                        // A parameter with no values is replaced by an empty string.
                        buffer.Append(string.Join(ParameterValueDelimeter, parameter.Values));
                        // Skips the name so the loop resumes just after it.
                        i += parameter.Name.Length;
                        continue;
                    }
                }
                // Inside a format, every character but } is taken literally, so &, ? and : do not
                // end it.
                if (c != '}' && Is(State.Format))
                {
                    token += c;
                    tokenFormat += c;
                }
                else if (c == TokenPreffix && Is(State.Text))
                {
                    // Reached for any & outside a format: a pending token is flushed first, so
                    // &ReportName&ExecutionTime yields two substitutions.
                    append();
                    state = State.Token;
                    token += c;
                }
                else if (Is(State.Token) && isLetterOrDigit(c))
                {
                    // Letters and digits only; an underscore, dot or space ends the name, e.g.
                    // &ReportName.pdf substitutes the name and keeps .pdf.
                    state |= State.Name;
                    token += c;
                    tokenName += c;
                }
                else if (c == '{' && Is(State.Token))
                {
                    // Opens the verbose form; its token is not substituted until the closing brace
                    // clears Verbose.
                    state |= State.Verbose;
                    token += c;
                }
                else if (c == '}' && Is(State.Token) && Is(State.Verbose))
                {
                    state &= ~State.Verbose;
                    token += c;
                    // Trace of &{ExecutionTime:yyyyMMdd}: & starts the token, { sets Verbose, the
                    // letters fill the name, : starts the format, yyyyMMdd fills it, and } clears
                    // Verbose so append substitutes with that format.
                    append();
                }
                else if (c == ':' && Is(State.Name) && Is(State.Verbose))
                {
                    state |= State.Format;
                    token += c;
                }
                else
                {
                    // Any other character ends the pending token and is copied as text; a space
                    // inside braces thus leaves &{Report written raw.
                    append();
                    buffer.Append(c);
                }
            }
            // Flushes a token still open at the end of the text.
            append();

            return buffer.ToString();
        }
    }
}
