/*
 * Moves report parameter values between task requests and the runtime parameter model. Parse fills
 * a runtime parameter from a task parameter according to its domain. Strings are converted by the
 * declared data type with invariant culture; in the preview domain, dynamic date evaluation is
 * tried first. Convert goes back from runtime values to a task parameter. Contains checks a value
 * against a collection, treating null and DBNull as equal.
 */
using System;
using System.Globalization;
using System.Data;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal static class ParameterExtension
	{
 		/// <summary>
 		/// Initialize report runtime parameter.
		/// </summary>
 		/// <param name="runtimeParameter">
		/// Runtime parameter.
		/// </param>
		/// <param name="rdlParameter">
		/// Report definition parameter.
		/// </param>
		/// <param name="taskParameter">
		/// Task parameter.
		/// </param>
		public static void Parse(this Parameter runtimeParameter, GrapeCity.QuaveRen.PageReportModel.ReportParameter rdlParameter, ReportParameter taskParameter, CultureInfo culture, DateDomain dateDomain)
		{
			// Missing task input leaves the runtime parameter's current values in place.
			if (taskParameter == null || taskParameter.Values == null)
			{
				return;
			}

			ParameterValue[] parameterValues;
			switch (taskParameter.Domain)
			{
				case ReportParameterDomain.None:
					parameterValues
						= taskParameter.Values.Select(value => new ParameterValue { Value = Parse(runtimeParameter.DataType, value) })
							.ToArray();
					break;
				case ReportParameterDomain.Preview:
					parameterValues
						= taskParameter.Values.Select(value => new ParameterValue { Value = Eval(runtimeParameter.DataType, value, culture, dateDomain) })
							.ToArray();
					break;
				case ReportParameterDomain.ValidValues:
					// Without a dataset reference the literal "(select all)" marker is stored as
					// the single value. Otherwise the definition's select-all value is parsed, or,
					// when it is absent, every runtime valid value is copied.
					if (rdlParameter.ValidValues.DataSetReference == null)
					{
						parameterValues = new[]
						{
							new ParameterValue
							{
								Value = "(select all)"
							},
						};
					}
					else if (rdlParameter.SelectAllValue != null)
					{
						parameterValues = new[]
						{
							new ParameterValue
							{
								Value = Parse(runtimeParameter.DataType, (string)rdlParameter.SelectAllValue)
							},
						};
					}
					else
					{
						parameterValues = runtimeParameter.ValidValues
							.Cast<ParameterValue>()
							.Select(value => new ParameterValue { Value = value.Value })
							.ToArray();
					}
					break;
				default:
					throw new NotSupportedException("The specified parameter domain not supported.");
			}

			// An empty result keeps the existing values, so a task parameter with no values does
			// not clear defaults.
			if (parameterValues.Any())
			{
				runtimeParameter.Values.Clear();
				runtimeParameter.Values.AddRange(parameterValues);
			}
		}

		/// <summary>
		/// Converts runtime parameter to report parameter.
		/// </summary>
		public static ReportParameter Convert(this Parameter parameter, ReportParameterDomain domain)
		{
			if (parameter == null) throw new ArgumentNullException("parameter");
			switch (domain)
			{
				case ReportParameterDomain.None:
				case ReportParameterDomain.Preview:
					// Only labels are carried back, one string per value.
					return new ReportParameter(parameter.Name, parameter.Values.Cast<ParameterValue>().Select(x => x.Label).ToArray());
				case ReportParameterDomain.ValidValues:
					// The valid-values domain sends no values, only the name and domain.
					return new ReportParameter(parameter.Name,  domain);
				default:
					throw new NotSupportedException("The specified parameter domain not supported.");
			}
		}

		private static object Parse(ParameterType type, string value)
		{
			if (value == null)
			{
				return null;
			}

			object result = value;

			try
			{
				// Types not listed, such as strings, return the input string unchanged; for
				// Integer, "42" becomes 42.
				switch (type)
                {
					case ParameterType.Boolean:
						result = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
						break;
					case ParameterType.DateTime:
						result = System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
						break;
					case ParameterType.Integer:
						result = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
						break;
					case ParameterType.Float:
						result = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
						break;
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				// Format errors and overflows, such as an integer above int.MaxValue,
				// keep the raw string.
				Diagnostics.DiagContext.Runner.TraceError($"Cannot convert {value} value to {type} type.");
			}

			return result;
		}

		private static object Eval(ParameterType type, string value, CultureInfo culture, DateDomain dateDomain)
		{
			if (value == null)
			{
				return null;
			}

			// Only DateTime values are tried as dynamic dates, against the local current time;
			// when evaluation yields no value the text falls back to plain parsing.
			if (type == ParameterType.DateTime)
			{
				var dynamicDate = DynamicDateEvaluator.Evaluate(
					value,
					DateTime.Now,
					dateDomain,
					culture);
				if (dynamicDate.HasValue)
				{
					return dynamicDate.Value;
				}
			}

			return Parse(type, value);
		}

		internal static bool Contains(this ParameterValueCollection values, object value)
		{
			return values.Cast<ParameterValue>().Any(parameterValue =>
			{
				// The condition is false only when one side is DBNull and the other null, and that
				// pair counts as a match. Every other pair uses object.Equals, so a boxed int 5
				// does not equal a long 5.
				if ((parameterValue.Value != DBNull.Value || value != null) &&
				    (parameterValue.Value != null || value != DBNull.Value))
				{
					return Equals(parameterValue.Value, value);
				}
				return true;
			});
		}
	}
}
