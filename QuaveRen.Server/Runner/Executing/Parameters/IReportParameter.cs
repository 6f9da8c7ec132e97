/*
 * Describes a report parameter's definition, its current state and values, and the label/value
 * pair used for each value. Valid values and chosen values share one pair type, and a parameter
 * can list other parameters under DependentParameters.
 */
using System.Collections.Generic;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing.Parameters
{
    internal interface IReportParameter
    {
        ReportParameterType DataType { get; }
        DateDomain DateDomain { get; }
        ReportParameterState State { get; }
        string Name { get; }
        string Prompt { get; }
        bool Hidden { get; }
        bool Nullable { get; }
        bool MultiValue { get; }
        bool Multiline { get; }
        bool AllowBlank { get; }
        bool AllowSelectAll { get; }
        bool DefinesValidValues { get; }
        IList<IReportParameterValue> ValidValues { get; }
        IList<IReportParameterValue> Values { get; }
        bool IsSelectAll { get; }
        bool IsUnspecified { get; }
        IList<IReportParameter> DependentParameters { get; }
        void ClearValues();
        /// <summary>
        /// AddValue takes an object rather than a typed value, so nothing in the signature ties the
        /// added value to DataType.
        /// </summary>
        void AddValue(object value);
        bool SelectAll { get; }
    }

    /// <summary>
    /// One label/value pair, used by both ValidValues and Values.
    /// </summary>
    internal interface IReportParameterValue
    {
        string Label { get; }
        object Value { get; }
    }
}
