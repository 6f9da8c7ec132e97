/*
 * Copies values from task parameters onto the report's parameter wrappers by matching names. It
 * also holds a helper that turns a stored string into a date when the parameter type is DateTime.
 */
namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Runner.Executing.Parameters;

    using GrapeCity.QuaveRen.Extensibility.Rendering;

    /// <summary>Provides extension methods for report parameters.</summary>
    internal static class ParameterExtension
    {
        /// <summary>Sets parameters.</summary>
        /// <param name="parameters">List of report parameters.</param>
        /// <param name="taskParameters">List of task parameters.</param>
        public static void SetParameters(this IEnumerable<ReportParameter> parameters, IEnumerable<QuaveRen.Server.Documents.ReportParameter> taskParameters)
        {
            // The task list is built once because it is searched again for every report parameter.
            var @params = taskParameters.ToList();
            foreach (var parameter in parameters)
            {
                // Names are compared case-sensitively and the first match wins; report parameters
                // with no task counterpart keep their current values.
                var p = @params.FirstOrDefault(x => x.Name == parameter.Name);
                if (p == null)
                {
                    continue;
                }

                // The domain is assigned before the switch, so a System parameter already carries
                // it when NotSupportedException is thrown, and parameters handled earlier in the
                // loop stay updated.
                parameter.ReportParameterDomain = p.Domain;
                IEnumerable<object> values;
                switch (p.Domain)
                {
                    case ReportParameterDomain.ReportDefault:
                    case ReportParameterDomain.UserInput:
                        values = p.Values;
                        break;
                    case ReportParameterDomain.System:
                        throw new NotSupportedException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Existing values are replaced rather than merged, so an empty value list leaves
                // the parameter with none.
                parameter.ClearValues();
                foreach (var value in values)
                {
                    parameter.AddValue(value);
                }
            }
        }

        /// <summary>Evaluates value of the specified report parameter value.</summary>
        /// <param name="type">Type of parameter.</param>
        /// <param name="dateDomain">Date domain.</param>
        /// <param name="value">The value to evaluate.</param>
        /// <returns>Returns evaluated value.</returns>
        private static object Eval(ReportParameterType type, DateDomain dateDomain, string value)
        {
            // A null value stays null whatever the parameter type.
            if (value == null)
            {
                return null;
            }

            if (type == ReportParameterType.DateTime)
            {
                // Date strings are evaluated against the current local time with the invariant
                // culture; when no date results, the raw string is returned below, as it is for
                // every non-DateTime type.
                var result = DynamicDateEvaluator.Evaluate(value, DateTime.Now, dateDomain, CultureInfo.InvariantCulture);
                if (result.HasValue)
                {
                    return result.Value;
                }
            }

            return value;
        }
    }
}
