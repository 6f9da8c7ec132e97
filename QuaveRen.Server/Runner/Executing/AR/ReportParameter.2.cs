/*
 * Adapts one section-report parameter to the IReportParameter shape. The constructor maps the
 * parameter's type and parses its default text into a typed value. It also records how that text
 * was written (numeric booleans, a quote character), so ConvertValue can write values back in the
 * same form. AddValue and ClearValues keep two things in step: the typed list exposed through
 * Values and the text Value on the wrapped parameter. Only one value is accepted at a time, and
 * most interface flags are fixed constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.SectionReportModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.Executing.SemanticProvider;
using SectionReportParameter = GrapeCity.QuaveRen.SectionReportModel.Parameter;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class ReportParameter : IReportParameter
    {
        #region Metadata

        /// <summary>
        /// The wrapped parameter is written to by AddValue, by ClearValues and by the Date branch
        /// of the constructor.
        /// </summary>
        private readonly SectionReportParameter _parameter;
        private readonly List<IReportParameterValue> _values = new List<IReportParameterValue>();
        /// <summary>
        /// These shared, read-only empty lists back ValidValues and DependentParameters, so every
        /// instance reports no valid values and no dependencies.
        /// </summary>
        private static readonly IList<IReportParameterValue> AvailableValuesStub = new List<IReportParameterValue>().AsReadOnly();
        private static readonly IList<IReportParameter> DepenedentParamsStub = new List<IReportParameter>().AsReadOnly();

        public ReportParameter(SectionReportParameter parameter)
        {
            if(parameter == null)
            {
                throw new ArgumentNullException("parameter");
            }

            _parameter = parameter;
            string defaultValue = parameter.DefaultValue;
            var hasDefaultValue = !String.IsNullOrEmpty(defaultValue);
            object dValue;
            switch(parameter.Type)
            {
                case SectionReportParameter.DataType.Boolean:
                    DataType = ReportParameterType.Boolean;
                    dValue = false;
                    if(hasDefaultValue)
                    {
                        // For the default "1", numeric mode is on and the value is true. For
                        // "True", text mode is used and the value is true. Any text whose first
                        // letter is not t or T, such as "yes", gives false in text mode.
                        _useNumForBool = defaultValue == "0" || defaultValue == "1";
                        dValue = defaultValue == "1" || defaultValue.ToLowerInvariant()[0] == 't';
                    }
                    break;
                case SectionReportParameter.DataType.String:
                    DataType = ReportParameterType.String;
                    _strQuoteChar = String.Empty;
                    dValue = String.Empty;
                    if(hasDefaultValue)
                    {
                        string strVal = defaultValue.Trim();
                        // For the default 'abc', the quote character is ' and the value is abc, so
                        // a later value x is written back as 'x'. For an unquoted default, the
                        // quote character stays empty.
                        if(strVal.StartsWith("\"") || strVal.StartsWith("'"))
                        {
                            _strQuoteChar = strVal.Substring(0, 1);
                            strVal = strVal.Substring(1);
                            if(strVal.EndsWith("\"") || strVal.EndsWith("'"))
                            {
                                strVal = strVal.Substring(0, strVal.Length - 1);
                            }
                        }
                        dValue = strVal;
                    }
                    break;
                case SectionReportParameter.DataType.Date:
                    DataType = ReportParameterType.DateTime;
                    // With no default, or with one that DateTime.Parse rejects, the date value is
                    // the current time. The parse exception is swallowed.
                    dValue = DateTime.Now;
                    if(hasDefaultValue)
                    {
                        try
                        {
                            dValue = DateTime.Parse(defaultValue, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            // ignore the invalid default value
                        }
                    }
                    // Only the date branch writes the wrapped Value here, and only when it is
                    // empty, so an already-set value is kept. Boolean and string parameters keep
                    // their existing text.
                    if (string.IsNullOrEmpty(_parameter.Value))
                    {
                        _parameter.Value = ConvertValue(dValue);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The default enters Values only when its text is non-empty. A parameter without a
            // default is therefore IsUnspecified, even though a date parameter has just had its
            // text set to the current time.
            if(hasDefaultValue)
            {
                _values.Add(new ReportParameterValue(null, dValue));
            }
        }

        #endregion

        #region IReportParameter Members

        public ReportParameterType DataType { get; private set; }

        public DateDomain DateDomain
        {
            get { return DateDomain.Unspecified; }
        }

        public ReportParameterState State
        {
            get { return ReportParameterState.HasValidValue; }
        }

        public string Name
        {
            get { return _parameter.Key; }
        }

        public string Prompt
        {
            get
            {
                if ( !String.IsNullOrEmpty(_parameter.Prompt) )
                {
                    return _parameter.Prompt;
                } 
                else
                {
                    return ( _parameter.Key ?? String.Empty );
                }
            }
        }

        public bool Hidden
        {
            get { return !_parameter.PromptUser; }
        }

        public bool Nullable
        {
            get { return false; }
        }

        public bool Multiline
        {
            get { return false; }
        }

        public bool MultiValue
        {
            get { return false; }
        }

        public bool AllowBlank
        {
            // Only string parameters allow a blank value.
            get { return DataType == ReportParameterType.String; }
        }

        public bool AllowSelectAll
        {
            get { return false; }
        }

        public bool DefinesValidValues
        {
            get { return false; }
        }

        public IList<IReportParameterValue> ValidValues
        {
            get { return AvailableValuesStub; }
        }

        public IList<IReportParameterValue> Values
        {
            // Each call wraps the list in a new read-only view, so callers must change values
            // through AddValue and ClearValues.
            get { return _values.AsReadOnly(); }
        }

        /// <summary>
        /// Validate reads this domain for date parameters. Range turns on dynamic date expressions.
        /// </summary>
        public ReportParameterDomain ReportParameterDomain { get; set; }

        public bool IsUnspecified
        {
            get { return Values.Count == 0; }
        }

        public bool IsSelectAll
        {
            get { return false; }
        }

        public IList<IReportParameter> DependentParameters
        {
            get { return DepenedentParamsStub; }
        }

        #endregion

        #region Internal API

        /// <summary>
        /// This resets both sides of the parameter. A boolean is written as "false" or "0"
        /// depending on the default's form, and a string as an empty value between the recorded
        /// quotes, for example ''. A date's text is set to null.
        /// </summary>
        public void ClearValues()
        {
            _values.Clear();
            switch(DataType)
            {
                case ReportParameterType.Boolean:
                    _parameter.Value = ConvertValue(false);
                    break;
                case ReportParameterType.String:
                    _parameter.Value = ConvertValue("");
                    break;
                case ReportParameterType.DateTime:
                    _parameter.Value = null;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// MultiValue is always false, so a second AddValue throws unless ClearValues runs in
        /// between. This also applies when a default value already fills the list.
        /// </summary>
        public void AddValue(object value)
        {
            if(MultiValue == false && Values.Count > 0)
            {
                throw new InvalidOperationException("The multiple values are not supported.");
            }

            var parameterValue = new ReportParameterValue(null, value);
            // Validate and ConvertValue run before the list is changed, so a failed conversion
            // leaves both Values and the wrapped text unchanged. The list keeps the raw value, not
            // the converted one. For example, AddValue("true") on a boolean stores the string
            // "true".
            _parameter.Value = ConvertValue(Validate(parameterValue.Value));
            _values.Add(parameterValue);
        }

        private object Validate(object value)
        {
            switch(DataType)
            {
                case ReportParameterType.Boolean:
                    return Convert.ToBoolean(value);
                case ReportParameterType.String:
                    return Convert.ToString(value);
                case ReportParameterType.DateTime:
                    if(ReportParameterDomain == ReportParameterDomain.Range)
                    {
                        // With the Range domain, the text is first tried as a dynamic date
                        // relative to now. A null result falls back to Convert.ToDateTime with the
                        // invariant culture. A non-null DateTime? boxes as a plain DateTime, so
                        // ConvertValue's cast still works.
                        DateTime? dynamicValue = DynamicDateEvaluator.Evaluate(value.ToString(), DateTime.Now, DateDomain, CultureInfo.InvariantCulture);
                        if(dynamicValue != null)
                        {
                            return dynamicValue;
                        }
                    }
                    return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

#endregion

        #region Value conversion

        /// <summary>
        /// Both fields are set only by the constructor and only read by ConvertValue.
        /// </summary>
        readonly bool _useNumForBool;
        readonly string _strQuoteChar;

        /// <summary>
        /// This is the inverse of the constructor's parsing. Its casts assume the value already has
        /// the type of DataType, which Validate guarantees on the AddValue path.
        /// </summary>
        private string ConvertValue(object value)
        {
            switch(DataType)
            {
                case ReportParameterType.Boolean:
                    bool boolValue = (bool)value;
                    if(!_useNumForBool)
                    {
                        return (boolValue ? "true" : "false");
                    }

                    return (boolValue ? "1" : "0");
                case ReportParameterType.String:
                    string strValue = (string)value ?? String.Empty;
                    return _strQuoteChar + strValue + _strQuoteChar;
                case ReportParameterType.DateTime:
                    DateTime dtValue = (DateTime)value;
                    // The invariant culture matches the DateTime.Parse call in the constructor, so
                    // a written date parses back to the same value.
                    return dtValue.ToString(CultureInfo.InvariantCulture);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        #region ValueCollection

        /// <summary>
        /// An immutable label and value pair. Every instance here is created with a null label.
        /// </summary>
        private sealed class ReportParameterValue : IReportParameterValue
        {
            public ReportParameterValue(string label, object value)
            {
                Label = label;
                Value = value;
            }

            public string Label { get; private set; }

            public object Value { get; private set; }
        }

        public bool SelectAll => false;
        #endregion

    }
}
