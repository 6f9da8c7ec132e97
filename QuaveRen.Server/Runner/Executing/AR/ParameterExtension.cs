/*
 * Copies server task parameter settings onto the report's parameter wrappers, matching them by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal static class ParameterExtension
    {
        public static void SetParameters(this IEnumerable<ReportParameter> parameters, IEnumerable<Documents.ReportParameter> taskParameters)
        {
            // The task parameters are materialized once because they are searched for every report
            // parameter. The first task parameter with the same name wins, compared with
            // case-sensitive ordinal ==, and report parameters with no match keep their current
            // values.
            var pars = taskParameters.ToList();
            foreach (var parameter in parameters)
            {
                var taskParameter = pars.FirstOrDefault(x => x.Name == parameter.Name);
                if (taskParameter != null)
                {
                    // The domain is copied before the switch, so it is already set when a
                    // Configuration or unknown domain throws.
                    parameter.ReportParameterDomain = taskParameter.Domain;
                    IEnumerable<object> values;
                    switch (taskParameter.Domain)
                    {
                        case Documents.ReportParameterDomain.Query:
                        case Documents.ReportParameterDomain.UserInput:
                            values = taskParameter.Values;
                            break;
                        case Documents.ReportParameterDomain.Configuration:
                            throw new System.NotSupportedException();
                        default:
                            throw new System.ArgumentOutOfRangeException();
                    }

                    // Existing values are cleared and then replaced, so a task parameter with an
                    // empty value list leaves the report parameter with no values.
                    parameter.ClearValues();
                    foreach (var value in values)
                    {
                        parameter.AddValue(value);
                    }
                }
            }
        }

        /// <summary>
        /// A null value stays null. For a DateTime parameter, a string that DynamicDateEvaluator
        /// can resolve becomes a DateTime, evaluated against the current local time under the
        /// invariant culture. Anything else is returned as the original string.
        /// </summary>
        private static object Eval(ReportParameterType type, DateDomain dateDomain, string value)
        {
            if (value == null) return null;

            if (type == ReportParameterType.DateTime)
            {
                var date = DynamicDateEvaluator.Evaluate(value, DateTime.Now, dateDomain, CultureInfo.InvariantCulture);
                if (date != null)
                    return date.Value;
            }

            return value;
        }
    }
}
