/*
 * Writes a collection of report parameters to a stream as an XML document with one Parameter
 * element per parameter under a Parameters root. Serialize loops over the collection, and
 * SerializeParameter writes the attributes and rewrites the State attribute from the parameter's
 * own valid values and from the other parameters that list it as dependent. It then writes valid
 * values before values, because SerializeValues needs the flag that says whether a null valid
 * value was written. Special values are written as Value elements marked IsSpecial with a fixed
 * keyword text, and ordinary values are converted by data type with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.Server.Extensibility.Helpers;
using QuaveRen.Server.Implementation;
namespace QuaveRen.Server.Runner.Executing.Parameters
{
    /// <summary>
    /// A stateless serializer: the constants are the element names, attribute names and special
    /// keywords of the XML format, and all work is done by static methods.
    /// </summary>
    internal sealed class ParametersSurrogate
    {
        #region Constants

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
        internal const string UnspecifiedValue = "Unspecified";
        internal const string BlankValue = "Blank";
        internal const string EmptyValue = "Empty";
        internal const string SelectAll = "SelectAll";
        internal const string SelectAllCustom = "SelectAllCustom";

        /// <summary>
        /// Month first with a 24-hour clock; FFF prints up to three fraction digits and drops
        /// trailing zeros, so 500 ms ends in ".5" and 0 ms leaves no dot at all.
        /// </summary>
        private const string DateTimeFormat = "MM/dd/yyyy HH:mm:ss.FFF";

        #endregion

        #region Methods

        /// <summary>
        /// Throws ArgumentNullException for a null argument, and an empty collection gives an empty
        /// Parameters root. The whole collection is passed to each SerializeParameter call so that
        /// each parameter can inspect the ones that list it as dependent.
        /// </summary>
        public static void Serialize(ICollection<IReportParameter> parameters, System.IO.Stream stream)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            if (stream == null) throw new ArgumentNullException("stream");

            using (var xmlWriter = XmlWriter.Create(stream))
            {
                var xdoc = new XDocument();
                var paramsElement = new XElement(ParametersElement);

                foreach (var parameter in parameters)
                {
                    SerializeParameter(paramsElement, parameter, parameters);
                }

                xdoc.Add(paramsElement);
                xdoc.Save(xmlWriter);
            }
        }

        private static void SerializeParameter(XContainer parametersElement, IReportParameter parameter, ICollection<IReportParameter> parameters)
        {
            // Booleans go through XmlConvert, so they are written as lowercase "true" or "false".
            // PromptUser is not stored on the parameter; it is true exactly when Prompt is
            // non-empty.
            var paramElement = new XElement(ParameterElement,
                                            new XAttribute(NameAttribute, parameter.Name),
                                            new XAttribute(MultiValueAttribute, XmlConvert.ToString(parameter.MultiValue)),
                                            new XAttribute(DefinesValidValuesAttribute, XmlConvert.ToString(parameter.DefinesValidValues)),
                                            new XAttribute(DataTypeAttribute, parameter.DataType.ToString()),
                                            new XAttribute(HiddenAttribute, XmlConvert.ToString(parameter.Hidden)),
                                        new XAttribute(PromptUserAttribute, XmlConvert.ToString(!string.IsNullOrEmpty(parameter.Prompt))),
                                            new XAttribute(MultiLineAttribute, XmlConvert.ToString(parameter.Multiline)));

            if (!string.IsNullOrEmpty(parameter.Prompt))
            {
                paramElement.Add(new XAttribute(PromptAttribute, parameter.Prompt));
            }
            
            paramElement.Add(new XAttribute(NullableAttribute, XmlConvert.ToString(parameter.Nullable)));
            paramElement.Add(new XAttribute(AllowBlankAttribute, XmlConvert.ToString(parameter.AllowBlank)));
            paramElement.Add(new XAttribute(StateAttribute, parameter.State.ToString()));
            // DateDomain is written only when it is not Undefined, and SelectAllEnabled only when
            // it is true, so a missing attribute means the default.
            if (parameter.DateDomain != DateDomain.Undefined)
                paramElement.Add(new XAttribute(DateDomainAttribute, parameter.DateDomain.ToString()));
            if (parameter.AllowSelectAll)
                paramElement.Add(new XAttribute(SelectAllEnabledAttribute, XmlConvert.ToString(true)));

            var dependentParameters = parameter.DependentParameters;
            if (dependentParameters != null && dependentParameters.Count > 0)
            {
                // The dependent names are joined with a comma and a space, so dependents A and B
                // give the text "A, B".
                paramElement.Add(new XElement(DependentParametersElement, string.Join(", ", dependentParameters.Select(x => x.Name).ToArray())));
            }

            // A parameter that defines valid values but has none cannot stay in HasValidValue, so
            // its State is lowered to MissingValidValue.
            if (parameter.DefinesValidValues && parameter.ValidValues.Count == 0 &&
                parameter.State == ReportParameterState.HasValidValue)
            {
                paramElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
            }

            // True when this parameter is not already waiting on dependencies and some parameter
            // in the collection lists it as dependent while lacking a valid value. For example, if
            // Country lists City and Country is MissingValidValue, City is written as
            // HasOutstandingDependencies.
            var hasMeadDeps = parameter.State != ReportParameterState.HasOutstandingDependencies &&
                              parameters.Where(p => p.DependentParameters.Any(x => x.Name == parameter.Name))
                                  .Any(p => p.State != ReportParameterState.HasValidValue || (p.DefinesValidValues && p.ValidValues.Count == 0));

            // This overrides any MissingValidValue set just above, because it runs later.
            if (hasMeadDeps)
            {
                paramElement.SetAttributeValue(StateAttribute, ReportParameterState.HasOutstandingDependencies.ToString());
            }

            bool nullValidValue;
            // While the parameter is waiting on another parameter, both ValidValues and Values are
            // written empty, and its stored values are left out.
            var validValues = hasMeadDeps ? new IReportParameterValue[0] : parameter.ValidValues;
            SerializeValidValues(paramElement, parameter, validValues, out nullValidValue);

            // If a FormatException leaves SerializeValues, its Values element is never added and
            // the State becomes MissingValidValue.
            try
            {
                var values = hasMeadDeps ? new IReportParameterValue[0] : parameter.Values;
                SerializeValues(paramElement, parameter, values, nullValidValue);
            }
            catch (FormatException)
            {
                paramElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
            }

            parametersElement.Add(paramElement);
        }

        private static void SerializeValues(XElement parameterElement, IReportParameter parameter, IEnumerable<IReportParameterValue> values, bool hasNullValidValue)
        {
            var valuesElement = new XElement(ValuesElement);
            // Precedence is unspecified first, then select-all when at least one value exists,
            // then each value on its own.
            if (parameter.IsUnspecified)
            {
                SerializeUnspecifiedValue(valuesElement);
            }
            else if (parameter.IsSelectAll && values.Any())
            {
                // A true SelectAll property writes the SelectAllCustom keyword; otherwise the
                // SelectAll keyword is written.
                SerializeSelectAllValue(valuesElement, parameter.SelectAll ? SelectAllCustom : SelectAll);
            }
            else
            {
                foreach (var value in values)
                {
                    if (IsNullValue(value))
                    {
                        // A null on a single-value, non-nullable parameter whose valid-value list
                        // had no null marks the State as MissingValidValue, but the null is still
                        // written as the Empty keyword.
                        if (parameter.DefinesValidValues && !parameter.MultiValue && !parameter.Nullable && !hasNullValidValue)
                        {
                            parameterElement.SetAttributeValue(StateAttribute, ReportParameterState.MissingValidValue.ToString());
                        }
                        SerializeNullValue(valuesElement);
                    }
                    else if (parameter.DataType == ReportParameterType.String && IsBlankValue(value))
                    {
                        SerializeBlankValue(valuesElement, parameter);
                    }
                    else
                    {
                        SerializeValue(valuesElement, parameter, value);
                    }
                }
            }
            parameterElement.Add(valuesElement);
        }

        /// <summary>
        /// Drops duplicates: it writes at most one null entry, at most one blank entry, and each
        /// other Value object once by its default equality, keeping the label of the first. For
        /// example, valid values 1, null, 1 and DBNull give "1" and one Empty entry, and the out
        /// flag becomes true.
        /// </summary>
        private static void SerializeValidValues(XContainer parameterElement, IReportParameter parameter, IEnumerable<IReportParameterValue> values, out bool hasNullValidValue)
        {
            var validValuesElement = new XElement(ValidValuesElement);
            var hasNullValue = false;
            var hasBlankValue = false;
            var serializedValues = new HashSet<object>();
            hasNullValidValue = false;
            foreach (var value in values)
            {
                if (IsNullValue(value))
                {
                    if (!hasNullValue)
                    {
                        hasNullValidValue = true;
                        SerializeNullValue(validValuesElement);
                        hasNullValue = true;
                    }
                    // All nulls after the first are skipped, while the out flag stays true.
                    continue;
                }

                if (parameter.DataType == ReportParameterType.String && IsBlankValue(value))
                {
                    if (!hasBlankValue)
                    {
                        SerializeBlankValue(validValuesElement, parameter);
                        hasBlankValue = true;
                    }
                    continue;
                }

                if (serializedValues.Contains(value.Value))
                    continue;

                SerializeValue(validValuesElement, parameter, value);
                serializedValues.Add(value.Value);
            }

            parameterElement.Add(validValuesElement);
        }

        private static void SerializeUnspecifiedValue(XContainer valuesElement)
        {
            // The Unspecified keyword with IsSpecial set lets a reader tell it apart from a real
            // string value with the same text.
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), UnspecifiedValue));
        }

        private static void SerializeSelectAllValue(XContainer valuesElement, string value)
        {
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), value));
        }

        private static void SerializeNullValue(XContainer valuesElement)
        {
            // Both null and DBNull are written with the Empty keyword.
            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), EmptyValue));
        }

        private static void SerializeBlankValue(XContainer valuesElement, IReportParameter parameter)
        {
            // Callers only reach this for String parameters; any other type throws
            // NotSupportedException.
            if (parameter.DataType != ReportParameterType.String)
                throw new NotSupportedException();

            valuesElement.Add(new XElement(ValueElement, new XAttribute(IsSpecialAttribute, XmlConvert.ToString(true)), BlankValue));
        }

        private static void SerializeValue(XContainer valuesElement, IReportParameter parameter, IReportParameterValue value)
        {
            var valueElement = new XElement(ValueElement);
            // A Label attribute is added only when the label is non-empty.
            if (!string.IsNullOrEmpty(value.Label))
            {
                valueElement.Add(new XAttribute(LabelAttribute, value.Label));
            }
            try
            {
                switch (parameter.DataType)
                {
                    case ReportParameterType.Boolean:
                        // Boolean, Integer and Float values are first converted with the invariant
                        // culture, and XElement.SetValue then writes them in XML form, such as
                        // "true" or "1.5". Integer values are widened to Int64.
                        valueElement.SetValue(Convert.ToBoolean(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.DateTime:
                        // Only real DateTime objects use DateTimeFormat; any other object, such as
                        // a string, is passed through Convert.ToString unchanged.
                        valueElement.SetValue(ConvertDateTimeToString(value));
                        break;
                    case ReportParameterType.Integer:
                        valueElement.SetValue(Convert.ToInt64(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.Float:
                        valueElement.SetValue(Convert.ToDouble(value.Value, CultureInfo.InvariantCulture));
                        break;
                    case ReportParameterType.String:
                        var strValue = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                        // Text with characters XML cannot hold is rewritten as hex, and the Label
                        // is set to the same text, and is added when the value had no label.
                        if (strValue.HasInvalidXmlChars())
                        {
                            strValue = strValue.ConvertInvalidXmlCharsToHex();
                            valueElement.SetAttributeValue(LabelAttribute, strValue);
                        }
                        // When the helper reports that the text needs it, the text goes into a
                        // CDATA section; otherwise it is set as ordinary text and escaped when
                        // written.
                        if (strValue.RequiresCData())
                        {
                            valueElement.Add(new XCData(strValue));
                        }
                        else
                        {
                            valueElement.SetValue(strValue);
                        }
                        break;
                    default:
                        // Reached for any data type not named in the cases above, and the value is
                        // written as its invariant-culture text.
                        var str = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                        if (str.HasInvalidXmlChars())
                        {
                            str = str.ConvertInvalidXmlCharsToHex();
                            valueElement.Attribute(LabelAttribute).Value = str;
                        }
                        valueElement.SetValue(str);
                        break;
                }
            }
            catch (FormatException)
            {
                // If a conversion throws FormatException, the raw value is written as invariant
                // text instead, and the caller never sees the exception.
                valueElement.SetValue(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
            }

            valuesElement.Add(valueElement);
        }

        private static bool IsNullValue(IReportParameterValue value)
        {
            // A null reference and DBNull.Value both count as null.
            return value.Value == null || DBNull.Value.Equals(value.Value);
        }

        private static bool IsBlankValue(IReportParameterValue value)
        {
            // Only an exact empty string counts, so whitespace is treated as an ordinary value.
            return string.Empty.Equals(value.Value);
        }

        private static string ConvertDateTimeToString(IReportParameterValue value)
        {
            if (value.Value is DateTime)
                return ((DateTime)value.Value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);

            return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
