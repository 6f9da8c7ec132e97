// Stand-in for the report engine (not the engine): expressions, code classes, lengths.
// An expression is constant unless it starts with '='. Only the simplest expressions are
// evaluated: literals, Parameters!Name.Value, Fields!Name.Value and Code.Instance.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GrapeCity.Enterprise.Data.DataEngine.Expressions
{
    public sealed class ExpressionInfo
    {
        public ExpressionInfo(string expression)
        {
            Expression = expression ?? string.Empty;
        }

        public string Expression { get; }

        public bool IsConstant => !Expression.StartsWith("=", StringComparison.Ordinal);

        public static ExpressionInfo FromString(string value) => new ExpressionInfo(value);

        public static ExpressionInfo Parse(string value) => new ExpressionInfo(value);

        public static implicit operator ExpressionInfo(string value) => value == null ? null : new ExpressionInfo(value);

        public static explicit operator string(ExpressionInfo value) => value?.Expression;

        public override string ToString() => Expression;

        private static readonly Regex ParameterReference = new Regex(
            @"^\s*Parameters\s*(!\s*(?<name>[a-zA-Z_]\w*)|\s*\(\s*""(?<name>[^""]+)""\s*\)|\s*\.\s*Item\s*\(\s*""(?<name>[^""]+)""\s*\))\s*(\.\s*(?<prop>Value|Label))?\s*$");
        private static readonly Regex FieldReference = new Regex(
            @"^\s*Fields\s*(!\s*(?<name>[a-zA-Z_]\w*)|\s*\(\s*""(?<name>[^""]+)""\s*\))\s*(\.\s*Value)?\s*$");
        private static readonly Regex CodeReference = new Regex(@"^\s*Code\s*\.\s*(?<name>[a-zA-Z_]\w*)\s*$");

        /// <summary>
        /// Evaluates the expression; the resolver answers parameter, field and code references.
        /// Anything else is not understood by this stand-in and throws.
        /// </summary>
        internal object Evaluate(IExpressionResolver resolver)
        {
            if (IsConstant)
                return Expression;
            var body = Expression.Substring(1).Trim();
            if (body.Length >= 2 && body[0] == '"' && body[body.Length - 1] == '"')
                return body.Substring(1, body.Length - 2).Replace("\"\"", "\"");
            if (double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return body.Contains(".") ? (object)number : (object)(int)number;
            if (bool.TryParse(body, out var flag))
                return flag;
            Match match;
            if (resolver != null && (match = ParameterReference.Match(body)).Success)
                return resolver.GetParameter(match.Groups["name"].Value, match.Groups["prop"].Value == "Label");
            if (resolver != null && (match = FieldReference.Match(body)).Success)
                return resolver.GetField(match.Groups["name"].Value);
            if (resolver != null && (match = CodeReference.Match(body)).Success)
                return resolver.GetCodeInstance(match.Groups["name"].Value);
            throw new NotSupportedException($"The expression '{Expression}' is not supported by this report engine stand-in.");
        }

        /// <summary>The field name of a plain field reference, or null.</summary>
        internal string FieldName
        {
            get
            {
                if (IsConstant)
                    return null;
                var match = FieldReference.Match(Expression.Substring(1));
                return match.Success ? match.Groups["name"].Value : null;
            }
        }

        /// <summary>The parameter name of a plain parameter reference, or null.</summary>
        internal string ParameterName
        {
            get
            {
                if (IsConstant)
                    return null;
                var match = ParameterReference.Match(Expression.Substring(1));
                return match.Success ? match.Groups["name"].Value : null;
            }
        }
    }

    internal interface IExpressionResolver
    {
        object GetParameter(string name, bool label);
        object GetField(string name);
        object GetCodeInstance(string instanceName);
    }

    public sealed class CodeClass
    {
        public string ClassName { get; set; }
        public string InstanceName { get; set; }
    }

    public enum ReportParameterDataType
    {
        String,
        Boolean,
        DateTime,
        Integer,
        Float
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Definition.Components
{
    /// <summary>A length kept in twips; text forms such as "8.5in", "2cm", "10pt".</summary>
    public struct Length
    {
        public enum Unit
        {
            Twip,
            Point,
            Inch,
            Centimeter,
            Millimeter
        }

        private static readonly double[] TwipsPerUnit = { 1, 20, 1440, 1440 / 2.54, 144 / 2.54 };
        private static readonly string[] Suffixes = { "twip", "pt", "in", "cm", "mm" };

        private readonly double _twips;
        private readonly bool _defined;
        private readonly Unit _unit;

        private Length(double twips, Unit unit)
        {
            _twips = twips;
            _unit = unit;
            _defined = true;
        }

        public Length(string text)
        {
            this = Parse(text);
        }

        public bool IsUndefined => !_defined;

        public static Length FromTwips(float twips) => new Length(twips, Unit.Inch);

        public static Length FromTwips(float twips, Unit unit) => new Length(twips, unit);

        public float ToInches() => (float)(_twips / TwipsPerUnit[(int)Unit.Inch]);

        public static Length operator +(Length a, Length b) => new Length(a._twips + b._twips, a._defined ? a._unit : b._unit);

        public static Length operator -(Length a, Length b) => new Length(a._twips - b._twips, a._defined ? a._unit : b._unit);

        public string ToString(IFormatProvider provider)
        {
            if (!_defined)
                return string.Empty;
            return (_twips / TwipsPerUnit[(int)_unit]).ToString("0.###", provider) + Suffixes[(int)_unit];
        }

        public override string ToString() => ToString(CultureInfo.InvariantCulture);

        private static Length Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return default(Length);
            text = text.Trim();
            for (var i = Suffixes.Length - 1; i >= 0; i--)
            {
                if (text.EndsWith(Suffixes[i], StringComparison.OrdinalIgnoreCase))
                {
                    var number = double.Parse(text.Substring(0, text.Length - Suffixes[i].Length), NumberStyles.Float, CultureInfo.InvariantCulture);
                    return new Length(number * TwipsPerUnit[i], (Unit)i);
                }
            }
            throw new FormatException($"'{text}' is not a length.");
        }
    }
}
