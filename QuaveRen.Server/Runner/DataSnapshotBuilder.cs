using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using EngineDataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// The half of the data snapshot builder that types the given parameter values.
    /// </summary>
    internal sealed partial class DataSnapshotBuilder
    {
        /// <summary>
        /// Converts the value (each value of a list) to the data type the report declares for the
        /// parameter; a parameter the report does not declare, or a null value, stays as given.
        /// </summary>
        private EngineDataParameter ParseValue(EngineDataParameter parameter, GrapeCity.QuaveRen.PageReportModel.ReportParameter definition)
        {
            if (definition == null || parameter.Value == null)
            {
                return parameter;
            }

            var values = parameter.Value as IEnumerable;
            if (values != null && !(parameter.Value is string))
            {
                return new EngineDataParameter(parameter.Name, values.Cast<object>().Select(v => ParseValue(v, definition.DataType)).ToArray());
            }

            return new EngineDataParameter(parameter.Name, ParseValue(parameter.Value, definition.DataType));
        }

        private object ParseValue(object value, ReportParameterDataType dataType)
        {
            if (value == null)
            {
                return null;
            }

            switch (dataType)
            {
                case ReportParameterDataType.DateTime:
                    return value is DateTime ? value : ConvertToDate(value);
                case ReportParameterDataType.Integer:
                    return Convert.ToInt64(value.ToString(), CultureInfo.InvariantCulture);
                case ReportParameterDataType.Float:
                    return Convert.ToDouble(value.ToString(), CultureInfo.InvariantCulture);
                case ReportParameterDataType.Boolean:
                    return Convert.ToBoolean(value.ToString(), CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
