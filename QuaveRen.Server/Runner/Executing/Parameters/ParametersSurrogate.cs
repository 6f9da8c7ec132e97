/*
 * Writes a collection of report parameters to a stream as an XML Parameters document. Serialize
 * checks its arguments and then has SerializeParameter build one Parameter element per item,
 * holding attributes, an optional dependent-parameter list, and ValidValues and Values children.
 * The State attribute starts from the parameter's own state and may be rewritten to
 * MissingValidValue or HasOutstandingDependencies. That depends on the parameter's own valid
 * values and values, and on other parameters in the same collection whose DependentParameters name
 * it. Null, blank, unspecified and select-all values are written as Value elements flagged
 * IsSpecial with a marker text. Ordinary values are converted by data type with the invariant
 * culture.
 */
using CultureInfo = System.Globalization.CultureInfo;
using IParameter = QuaveRen.Server.Runner.Executing.Parameters.IReportParameter;
using ReportParameterType = QuaveRen.Server.Runner.Executing.Parameters.ReportParameterType;
using ReportParameterState = QuaveRen.Server.Runner.Executing.Parameters.ReportParameterState;
using IParameterValue = QuaveRen.Server.Runner.Executing.Parameters.IReportParameterValue;
using DateDomain = QuaveRen.Server.Implementation.DateDomain;
using System.IO;
using XmlConvert = System.Xml.XmlConvert;
using XAttribute = System.Xml.Linq.XAttribute;
using XCData = System.Xml.Linq.XCData;
using XElement = System.Xml.Linq.XElement;
using XDocument = System.Xml.Linq.XDocument;
using XContainer = System.Xml.Linq.XContainer;
using XmlWriter = System.Xml.XmlWriter;
using System;
using System.Linq;
using System.Collections.Generic;

namespace QuaveRen.Server.Runner.Executing.Parameters
{
	/// <summary>
    /// Converts report parameters to XML. This class cannot be inherited.
    /// </summary>
	internal sealed class ParametersSurrogate
		{
        /// <summary>
        /// Element and attribute names used in the generated XML; they are internal, so other code
        /// in the assembly can use the same names.
        /// </summary>
        internal const string ParametersElement = "Parameters";
        internal const string ParameterElement = "Parameter";
        internal const string NameAttribute = "Name";
        internal const string DataTypeAttribute = "DataType";
        internal const string HiddenAttribute = "Hidden";
        internal const string PromptUserAttribute = "PromptUser";
        internal const string PromptAttribute = "Prompt";
        internal const string NullableAttribute = "Nullable";
        internal const string MultiLineAttribute = "Multiline";
        internal const string MultiValueAttribute = "MultiValue";
        internal const string DefinesValidValuesAttribute = "DefinesValidValues";
        internal const string AllowBlankAttribute = "AllowBlank";
        internal const string StateAttribute = "State";
        internal const string DateDomainAttribute = "DateDomain";
        internal const string SelectAllEnabledAttribute = "SelectAllEnabled";
        internal const string DependentParametersElement = "DependentParameters";
        internal const string ValidValuesElement = "ValidValues";
        internal const string ValuesElement = "Values";
        internal const string ValueElement = "Value";
        internal const string LabelAttribute = "Label";
        internal const string IsSpecialAttribute = "IsSpecial";

        /// <summary>
        /// Marker texts placed inside Value elements flagged IsSpecial="true": Unspecified for an
        /// unspecified parameter, Empty for null or DBNull, Blank for an empty string, and
        /// SelectAll or SelectAllCustom for a select-all choice.
        /// </summary>
        internal const string UnspecifiedValue = "Unspecified";
        internal const string BlankValue = "Blank";
        internal const string EmptyValue = "Empty";
        internal const string SelectAll = "SelectAll";
        internal const string SelectAllCustom = "SelectAllCustom";

        /// <summary>
        /// Month-first pattern with up to three fraction digits; FFF drops trailing zeros, so 120
        /// milliseconds prints as ".12".
        /// </summary>
        private const string DateTimeFormat = "MM/dd/yyyy HH:mm:ss.FFF";

        /// <summary>
        /// Converts the given <see cref="IParameter"/> collection to the stream with XML containing parameter definitions.
        /// </summary>
        /// <param name="parameters">The <see cref="IParameter"/> collection to serialize.</param>
        /// <param name="stream">The stream to save the result.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="parameters"/> is <see langword="null"/> or the <paramref name="stream"/> is <see langword="null"/>.</exception>
        public static void Serialize(ICollection<IParameter> parameters, Stream stream)
        {
            // Both arguments are checked before the XmlWriter is created, so nothing reaches the
            // stream on bad input.
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // The whole document is built in memory and saved at the end. Disposing the writer
            // flushes it, and with default writer settings the caller's stream stays open.
            using (var writer = XmlWriter.Create(stream))
            {
                // Save parameters to XML document.
                var document = new XDocument();
                var parametersElement = new XElement(ParametersElement);
                foreach (var parameter in parameters)
                {
                    // The full collection is passed along so each parameter can check which other
                    // parameters list it as dependent.
                    SerializeParameter(parametersElement, parameter, parameters);
                }

                document.Add(parametersElement);
                document.Save(writer);
            }
        }

		/// <summary>
		/// State can be written up to four times, and the last write wins. It starts as the
		/// parameter's State, then may become MissingValidValue, then HasOutstandingDependencies,
		/// then MissingValidValue again while values are written.
		/// </summary>
		private static void SerializeParameter(XContainer parametersElement, IParameter parameter, ICollection<IParameter> parameters)
        {
            // Add parameter information.
            var parameterElement = new XElement(ParameterElement,
                new XAttribute(NameAttribute, parameter.Name),
                new XAttribute(MultiValueAttribute, XmlConvert.ToString(parameter.MultiValue)),
                new XAttribute(DefinesValidValuesAttribute, XmlConvert.ToString(parameter.DefinesValidValues)),
                new XAttribute(DataTypeAttribute, parameter.DataType.ToString()),
                new XAttribute(HiddenAttribute, XmlConvert.ToString(parameter.Hidden)),
                new XAttribute(PromptUserAttribute, XmlConvert.ToString(!string.IsNullOrEmpty(parameter.Prompt))),
                new XAttribute(MultiLineAttribute, XmlConvert.ToString(parameter.Multiline)));

            // PromptUser is true exactly when Prompt is non-empty, and the Prompt attribute is
            // written only in that case.
            if (!string.IsNullOrEmpty(parameter.Prompt))
            {
                parameterElement.Add(new XAttribute(PromptAttribute, parameter.Prompt));
            }

            parameterElement.Add(new XAttribute(NullableAttribute, XmlConvert.ToString(parameter.Nullable)));
            parameterElement.Add(new XAttribute(AllowBlankAttribute, XmlConvert.ToString(parameter.AllowBlank)));
            parameterElement.Add(new XAttribute(StateAttribute, parameter.State.ToString()));
            // DateDomain and SelectAllEnabled appear only when they differ from the default;
            // SelectAllEnabled is never written as false.
            if (parameter.DateDomain != DateDomain.None)
            {
                parameterElement.Add(new XAttribute(DateDomainAttribute, parameter.DateDomain.ToString()));
            }

            if (parameter.AllowSelectAll)
            {
                parameterElement.Add(new XAttribute(SelectAllEnabledAttribute, XmlConvert.ToString(true)));
            }

            // Add dependent parameters information.
            var dependentHiddenParams = parameter.DependentParameters;
            // Names are joined with a comma and a space, so dependents A and B give "A, B". The
            // element is omitted when the list is null or empty.
            if (dependentHiddenParams != null && dependentHiddenParams.Count > 0)
            {
                parameterElement.Add(
                    new XElement(DependentParametersElement, string.Join(", ", dependentHiddenParams.Select(x => x.Name).ToArray())));
            }

            // A parameter that claims HasValidValues and defines valid values but has none is
            // reported as MissingValidValue.
            if (parameter.DefinesValidValues && parameter.ValidValues.Count == 0 && parameter.State == ReportParameterState.HasValidValues)
            {
                parameterElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
            }

            // True when this parameter is not already HasOutstandingDependencies and some
            // parameter in the collection lists it among its DependentParameters while that
            // parameter either is not HasValidValues or defines valid values but has none. For
            // example, if P lists Q and P is MissingValidValue, then Q gets
            // HasOutstandingDependencies.
            var hasOutstandingDependencies = parameter.State != ReportParameterState.HasOutstandingDependencies &&
                parameters.Where(p => p.DependentParameters.Any(x => x.Name == parameter.Name))
                .Any(p => p.State != ReportParameterState.HasValidValues || (p.DefinesValidValues && p.ValidValues.Count == 0));

            if (hasOutstandingDependencies)
            {
                parameterElement.SetAttributeValue(StateAttribute, ReportParameterState.HasOutstandingDependencies.ToString());
            }

            // Save valid values.
            var validValues = hasOutstandingDependencies ? new IParameterValue[0] : parameter.ValidValues;
            bool hasNullValidValue;
            // hasNullValidValue reports whether an Empty marker was written among the valid
            // values; SerializeValues uses it to decide whether a null value is acceptable.
            SerializeValidValues(parameterElement, parameter, validValues, out hasNullValidValue);

            // Save values.
            try
            {
                // If a FormatException escapes while writing values, the Values element is never
                // added and the state becomes MissingValidValue.
                var values = hasOutstandingDependencies ? new IParameterValue[0] : parameter.Values;
                SerializeValues(parameterElement, parameter, values, hasNullValidValue);
            }
            catch (FormatException)
            {
                parameterElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
            }

            // The element is appended only after all state rewrites, so the written State is the
            // final one.
            parametersElement.Add(parameterElement);
        }

		private static void SerializeValues(XElement parameterElement, IParameter parameter, IEnumerable<IParameterValue> values, bool hasNullValidValue)
        {
            var valuesElement = new XElement(ValuesElement);
            // Precedence is unspecified first, then select-all, then per-value output. Select-all
            // applies only when at least one value exists and writes a single marker:
            // SelectAllCustom when SelectAll is set, otherwise SelectAll.
            if (parameter.IsUnspecified)
            {
                // Value is unspecified, so add special element.
                SerializeUnspecifiedValue(valuesElement);
            }
            else if (parameter.IsSelectAll && values.Any())
            {
                // Value is SelectAll, so add special element.
                SerializeSelectAllValue(valuesElement, parameter.SelectAll ? SelectAllCustom : SelectAll);
            }
            else
            {
                foreach (var value in values)
                {
                    // Null is tested before blank. A null value is still written as the Empty
                    // marker, but for a single-value, non-nullable parameter that defines valid
                    // values without a null one, it also sets MissingValidValue.
                    if (IsNullValue(value))
                    {
                        if (parameter.DefinesValidValues && !parameter.MultiValue && !parameter.Nullable && !hasNullValidValue)
                        {
                            // If Nullable property is set to false, so ensure the Valid Value is present.
                            parameterElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
                        }

                        // Value is null, so add special element.
                        SerializeNullValue(valuesElement);
                    }
                    else if (parameter.DataType == ReportParameterType.String && IsBlankValue(value))
                    {
                        // Value is blank, so add special element.
                        SerializeBlankValue(valuesElement, parameter);
                    }
                    else
                    {
                        // Value is standard value, so just add item.
                        SerializeValue(valuesElement, parameter, value);
                    }
                }
            }

            // Values is always added, even when it has no children.
            parameterElement.Add(valuesElement);
        }

		/// <summary>
		/// Removes duplicates while writing: at most one Empty marker, at most one Blank marker,
		/// and each distinct value once by object equality. For example, values 1, 1, null and null
		/// give one "1" element and one Empty marker, and the first label seen for a value is kept.
		/// </summary>
		private static void SerializeValidValues(XContainer parameterElement, IParameter parameter, IEnumerable<IParameterValue> values, out bool hasNullValidValue)
        {
            var validValuesElement = new XElement(ValidValuesElement);
            bool hasNull = false;
            bool hasBlank = false;
            var serializedValues = new HashSet<object>();
            // The out flag is set before the loop, so it is false when there are no values.
            hasNullValidValue = false;
            foreach (var value in values)
            {
                if (IsNullValue(value))
                {
                    if (!hasNull)
                    {
                        // Value is null, so add special element.
                        hasNullValidValue = true;
                        SerializeNullValue(validValuesElement);
                        hasNull = true;
                    }
                }
                else if (parameter.DataType == ReportParameterType.String && IsBlankValue(value))
                {
                    if (!hasBlank)
                    {
                        // Value is blank, so add special element.
                        SerializeBlankValue(validValuesElement, parameter);
                        hasBlank = true;
                    }
                }
                else if (!serializedValues.Contains(value.Value))
                {
                    SerializeValue(validValuesElement, parameter, value);
                    serializedValues.Add(value.Value);
                }
            }

            parameterElement.Add(validValuesElement);
        }

		private static void SerializeUnspecifiedValue(XContainer valuesElement)
        {
            // Each special value has the same shape, <Value IsSpecial="true">marker</Value>, and
            // only the marker text differs.
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), UnspecifiedValue));
        }

		private static void SerializeSelectAllValue(XContainer valuesElement, string value)
        {
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), value));
        }

		private static void SerializeNullValue(XContainer valuesElement)
        {
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), EmptyValue));
        }

		private static void SerializeBlankValue(XContainer valuesElement, IParameter parameter)
        {
            // Only String parameters may carry a Blank marker; both callers check the data type
            // first, so this throw guards any other caller.
            if (parameter.DataType != ReportParameterType.String)
            {
                throw new NotSupportedException(); // IParameterValue cannot be blank for non-string parameters.
            }

            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), BlankValue));
        }

		private static void SerializeValue(XContainer valuesElement, IParameter parameter, IParameterValue value)
        {
            var valueElement = new XElement(ValueElement);
            // The Label attribute is written only for a non-empty label.
            if (!string.IsNullOrEmpty(value.Label))
            {
                valueElement.Add(new XAttribute(LabelAttribute, value.Label));
            }

            try
            {
                // Boolean, Integer and Float values are converted with the invariant culture to
                // bool, Int64 and double, and XElement.SetValue writes them in XML form, for
                // example true as "true".
                switch (parameter.DataType)
                {
                    case ReportParameterType.Boolean:
                        valueElement.SetValue(Convert.ToBoolean(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.DateTime:
                        valueElement.SetValue(ConvertDateTimeToString(value));
                        break;
                    case ReportParameterType.Integer:
                        valueElement.SetValue(Convert.ToInt64(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.Float:
                        valueElement.SetValue(Convert.ToDouble(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.String:
                        var converted = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                        // When HasInvalidXmlChars reports true, the ConvertInvalidXmlCharsToHex
                        // result replaces both the value text and the Label.
                        if (converted.HasInvalidXmlChars())
                        {
                            converted = converted.ConvertInvalidXmlCharsToHex();
                            valueElement.SetAttributeValue(LabelAttribute, converted);
                        }

                        // When RequiresCData reports true, the text goes into a CDATA section;
                        // otherwise it is set as plain element text.
                        if (converted.RequiresCData())
                        {
                            valueElement.Add(new XCData(converted));
                        }
                        else
                        {
                            valueElement.SetValue(converted);
                        }

                        break;
                    default:
                        // Any other data type is written as its invariant string, and a converted
                        // text also overwrites the existing Label attribute value.
                        var converted2 = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                        if (converted2.HasInvalidXmlChars())
                        {
                            converted2 = converted2.ConvertInvalidXmlCharsToHex();
                            valueElement.Attribute(LabelAttribute).Value = converted2;
                        }

                        valueElement.SetValue(converted2);
                        break;
                }
            }
            catch (FormatException)
            {
                // A value that fails conversion is written in its raw invariant string form; for
                // example, "yes" on a Boolean parameter makes Convert.ToBoolean throw, and the
                // element text becomes "yes".
                valueElement.SetValue(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
            }

            valuesElement.Add(valueElement);
        }

		private static bool IsNullValue(IParameterValue value)
        {
            // Both a CLR null and DBNull count as null.
            return value.Value == null || DBNull.Value.Equals(value.Value);
        }

		private static bool IsBlankValue(IParameterValue value)
        {
            // Only an actual empty string counts as blank; " " or any other whitespace is treated
            // as an ordinary value.
            return (string.Empty).Equals(value.Value);
        }

		private static string ConvertDateTimeToString(IParameterValue value)
        {
            // DateTime values use the fixed pattern above. Anything else, such as a date already
            // held as a string, passes through its invariant string form unchanged.
            if (value.Value is DateTime)
            {
                /*
                 * Convert the value to defined format. This allows to keep precision of the value.
                 * Do not use XmlConvert.ToString(), because it does not keep local time if Kind equals to Local.
                */
                return ((DateTime)value.Value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }
    }
}
