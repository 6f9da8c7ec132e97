/*
 * Adapts a section report Parameter of Boolean, String or Date type to IReportParameter, and holds
 * at most one value. The constructor derives a typed default from the DefaultValue text and
 * remembers how that text was written. It records whether a boolean was numeric and which quote
 * character wrapped a string. ConvertValue reuses that format whenever AddValue or ClearValues
 * writes back into the Parameter, so the report sees text in the same style as its default. Most
 * interface members return constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal sealed class ReportParameter : IReportParameter
	{
		/// <summary>
		/// These shared empty read-only lists are what ValidValues and DependentParameters return.
		/// </summary>
		private static readonly IList<IReportParameterValue> AvailableValuesStub = new List<IReportParameterValue>().AsReadOnly();
		private static readonly IList<IReportParameter> DepenedentParamsStub = new List<IReportParameter>().AsReadOnly();

		private readonly Parameter _parameter;
		private readonly bool _useNumForBool;
		private readonly string _strQuoteChar;

		private readonly List<IReportParameterValue> _values = new List<IReportParameterValue>();

		public ReportParameter(Parameter parameter)
		{
			if (parameter == null)
				throw new ArgumentNullException("parameter");
			_parameter = parameter;

			var defValue = parameter.DefaultValue;
			var hasDefValue = !string.IsNullOrEmpty(defValue);

			object value;
			switch (parameter.Type)
			{
				case Parameter.DataType.Boolean:
					DataType = ReportParameterType.Boolean;
					value = false;
					if (hasDefValue)
					{
						// A default of "1" gives true written as "1"/"0". A default of "True"
						// gives true through its first letter 't' and is written as
						// "true"/"false". A default of "yes" gives false.
						_useNumForBool = defValue == "0" || defValue == "1";
						value = defValue == "1" || (defValue.ToLowerInvariant()[0] == 't');
					}
					break;
				case Parameter.DataType.String:
					DataType = ReportParameterType.String;
					_strQuoteChar = string.Empty;
					value = string.Empty;
					if (hasDefValue)
					{
						var str = defValue.Trim();
						// After trimming, a leading quote is removed and remembered, and any
						// trailing quote is dropped. For example 'abc' becomes abc and is written
						// back as 'abc'. A mismatched "abc' is also stripped, and the opening
						// quote is then used on both sides.
						if(str.StartsWith("\"") || str.StartsWith("'"))
						{
							_strQuoteChar = str.Substring(0, 1);
							str = str.Substring(1);
							if(str.EndsWith("\"") || str.EndsWith("'"))
								str = str.Substring(0, str.Length-1);
							
						}
						value = str;
					}
					break;
				case Parameter.DataType.Date:
					DataType = ReportParameterType.DateTime;
					// An unparsable default leaves the current time in place without any error.
					// Either value is then copied into an empty Parameter.Value.
					value = DateTime.Now;
					if (hasDefValue)
					{
						try
						{
							value = DateTime.Parse(defValue, CultureInfo.InvariantCulture);
						}
						catch { }
					}
					// Sync designer and runtime value
					if(string.IsNullOrEmpty(_parameter.Value))
						_parameter.Value = ConvertValue(value);
					break;
				default:
					// Any other parameter type makes construction fail, and with it the whole
					// parameter list that Render builds.
					throw new ArgumentOutOfRangeException();
			}
			// Only a non-empty default becomes a value. Otherwise IsUnspecified is true, even
			// though a Date parameter has already had its Value set.
			if (hasDefValue)
				_values.Add(new ReportParameterValue(null, value));
		}

		public ReportParameterType DataType { get; private set; }
		public DateDomain DateDomain { get { return DateDomain.Future; } }
		public ReportParameterState State { get { return ReportParameterState.HasValidValue; } }
		public string Name
		{ 
			get
			{
				return _parameter.Key;
			}
		}
		public string Prompt
		{
			get
			{
				if (!string.IsNullOrEmpty(_parameter.Prompt))
					return _parameter.Prompt;
				return _parameter.Key ?? string.Empty;
			}
		}
		public bool Hidden { get { return !_parameter.PromptUser; } }
		public bool Nullable { get { return false; } }
		public bool Multiline { get { return false; } }
		public bool MultiValue { get { return false; } }
		/// <summary>
		/// Blank values are allowed only for strings.
		/// </summary>
		public bool AllowBlank { get { return DataType == ReportParameterType.String; } }
		public bool AllowSelectAll { get { return false; } }
		public bool DefinesValidValues { get{return false;} }
		public IList<IReportParameterValue> ValidValues
		{
			get { return AvailableValuesStub; }
		}
		/// <summary>
		/// Each call returns a new read-only wrapper over the same list.
		/// </summary>
		public IList<IReportParameterValue> Values { get { return _values.AsReadOnly(); } }
		public ReportParameterDomain ReportParameterDomain { get; set; }

		public bool IsUnspecified
		{
			get { return Values.Count == 0; }
		}
		public bool IsSelectAll { get { return false; } }
		public IList<IReportParameter> DependentParameters
		{
			get { return DepenedentParamsStub; }
		}

		/// <summary>
		/// A boolean resets to false in its remembered format, a string resets to an empty quoted
		/// string such as '', and a date resets to null.
		/// </summary>
		public void ClearValues()
		{
			_values.Clear();
			
			switch (DataType)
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
		/// A second value throws until ClearValues is called. Validation runs before either the
		/// Parameter or the list is changed, so a failed conversion leaves both untouched.
		/// </summary>
		public void AddValue(object value)
		{
			if (!MultiValue && Values.Count > 0)
				throw new InvalidOperationException("The multiple values are not supported.");
			var element = new ReportParameterValue(default(string), value);
			_parameter.Value = ConvertValue(Validate(element.Value));
			_values.Add(element);
		}

		private object Validate(object value)
		{
			switch (DataType)
			{
				case ReportParameterType.Boolean:
					return Convert.ToBoolean(value);
				case ReportParameterType.String:
					return Convert.ToString(value);
				case ReportParameterType.DateTime:
				{
					// In the Dynamic domain the text is first evaluated as a date expression
					// relative to now within the Future domain. A null result falls back to
					// parsing it as an invariant-culture date.
					if(ReportParameterDomain == ReportParameterDomain.Dynamic)
					{
						var dynamicDateValue = DynamicDateEvaluator.Evaluate(value.ToString(), DateTime.Now, DateDomain, CultureInfo.InvariantCulture);
						if (dynamicDateValue != null)
							return dynamicDateValue;
					}
					return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
				}
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// The casts require the value to already match DataType, which Validate or the constructor
		/// ensures.
		/// </summary>
		private string ConvertValue(object value)
		{
			switch (DataType)
			{
				case ReportParameterType.Boolean:
					var boolVal = (bool) value;
					if (!_useNumForBool)
					return boolVal ? "true" : "false";

					return boolVal ? "1" : "0";
				case ReportParameterType.String:
					string strVal = (string) value ?? string.Empty;
					return _strQuoteChar + strVal + _strQuoteChar;
				case ReportParameterType.DateTime:
					return ((DateTime) value).ToString(CultureInfo.InvariantCulture);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public bool SelectAll { get { return false; } }

		/// <summary>
		/// Label is null for every value this class creates.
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
	}
}
