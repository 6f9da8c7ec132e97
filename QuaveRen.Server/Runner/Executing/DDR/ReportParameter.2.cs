/*
 * Adapts a rendering-engine Parameter to the server's IReportParameter shape. Most properties read
 * straight through to the wrapped parameter, so they reflect its current state. DateDomain and
 * AllowSelectAll are computed once in the constructor from the matching definition in the report.
 * List properties build fresh read-only wrappers on each read, Values can be overridden by a
 * caller-supplied list, and the two Convert overloads map the engine's enums onto the server's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using PageReport = GrapeCity.QuaveRen.PageReport;
using PageReportModel = GrapeCity.QuaveRen.PageReportModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed partial class ReportParameter : Executing.Parameters.IReportParameter
    {
        private readonly Parameter _parameter;
        private readonly PageReport _reportDefinition;
        /// <summary>
        /// Null until Values is assigned; while it is null, Values is derived from the wrapped
        /// parameter.
        /// </summary>
        private IList<Executing.Parameters.IReportParameterValue> _values;

        public ReportParameter(Parameter parameter, PageReport reportDefinition)
        {
            if (parameter is null)
                throw new ArgumentNullException(nameof(parameter));
            if (reportDefinition is null)
                throw new ArgumentNullException(nameof(reportDefinition));

            _parameter = parameter;
            _reportDefinition = reportDefinition;

            // Matched by exact, case-sensitive name; when no definition matches, null is passed on
            // to the two lookups below.
            var pageReportParameter = reportDefinition.Report.ReportParameters.Cast<PageReportModel.ReportParameter>()
                .FirstOrDefault(x => x.Name == parameter.Name);


            DateDomain = reportDefinition.GetPararameterDateDomain(pageReportParameter);
            AllowSelectAll = reportDefinition.IsSelectAllEnabled(pageReportParameter);
        }

        #region IReportParameter Members

        public Implementation.DateDomain DateDomain { get; private set; }

        public Parameters.ReportParameterType DataType
        {
            get { return Convert(_parameter.DataType); }
        }

        public Executing.Parameters.ReportParameterState State
        {
            get { return Convert(_parameter.State); }
        }

        public string Name
        {
            get { return _parameter.Name; }
        }

        public string Prompt
        {
            get { return _parameter.Prompt; }
        }

        public bool Hidden
        {
            get { return _parameter.Hidden; }
        }

        public bool Nullable
        {
            get { return _parameter.Nullable; }
        }

        public bool Multiline
        {
            get { return _parameter.Multiline; }
        }

        public bool MultiValue
        {
            get { return _parameter.MultiValue; }
        }

        public bool AllowBlank
        {
            get { return _parameter.AllowBlank; }
        }

        public bool AllowSelectAll { get; private set; }

        public bool DefinesValidValues
        {
            get { return _parameter.DefinesValidValues; }
        }

        public IList<Executing.Parameters.IReportParameterValue> ValidValues
        {
            get
            {
                // Each read builds a new read-only list, so changes to a returned list are
                // rejected and changes to the wrapped values show up on the next read.
                return new List<Executing.Parameters.IReportParameterValue>(_parameter.ValidValues.Cast<ParameterValue>().Select(
                    p => new ReportParameterValue(p.Label, p.Value))).
                    AsReadOnly();
            }
        }

        public IList<Executing.Parameters.IReportParameterValue> Values
        {
            get
            {
                // An assigned list is returned as it is, without the read-only wrapper; assigning
                // null switches back to the derived list.
                return _values ?? new List<Executing.Parameters.IReportParameterValue>(_parameter.Values.Cast<ParameterValue>().Select(
                    p => new ReportParameterValue(p.Label, p.Value)))
                    .AsReadOnly();
            }

            set => _values = value;
        }

        public IList<Executing.Parameters.IReportParameter> DependentParameters
        {
            get
            {
                // Every dependent is wrapped anew with the same report definition, repeating the
                // constructor's name lookup for each one.
                return new List<Executing.Parameters.IReportParameter>(_parameter.DependentParameters.Cast<Parameter>().Select(
                    x => new ReportParameter(x, _reportDefinition))).
                    AsReadOnly();
            }
        }

        /// <summary>
        /// IsSelectAll and IsUnspecified are plain flags set by callers, separate from SelectAll
        /// below, which reports whether the wrapped parameter has a select-all value.
        /// </summary>
        public bool IsSelectAll { get; set; }

        public bool IsUnspecified { get; set; }

        public bool SelectAll => _parameter.SelectAllValue != null;

        public void ResolveValues()
        {
            // Reads CurrentValue and discards it, so any effect comes from that getter alone.
            object x = _parameter.CurrentValue;
        }

        #endregion

        /// <summary>
        /// Maps type by type; any engine value not listed throws ArgumentOutOfRangeException.
        /// </summary>
        private static Parameters.ReportParameterType Convert(ParameterType parameterType)
        {
            switch (parameterType)
            {
                case ParameterType.Boolean:
                    return Parameters.ReportParameterType.Boolean;
                case ParameterType.DateTime:
                    return Parameters.ReportParameterType.DateTime;
                case ParameterType.Integer:
                    return Parameters.ReportParameterType.Integer;
                case ParameterType.Float:
                    return Parameters.ReportParameterType.Float;
                case ParameterType.String:
                    return Parameters.ReportParameterType.String;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Same one-to-one mapping for state; an unlisted state throws ArgumentOutOfRangeException.
        /// </summary>
        private static Parameters.ReportParameterState Convert(ParameterState state)
        {
            switch (state)
            {
                case ParameterState.HasValidValue:
                    return Parameters.ReportParameterState.HasValidValue;
                case ParameterState.MissingValidValue:
                    return Parameters.ReportParameterState.MissingValidValue;
                case ParameterState.HasOutstandingDependencies:
                    return Parameters.ReportParameterState.HasOutstandingDependencies;
                case ParameterState.DynamicValuesUnavailable:
                    return Parameters.ReportParameterState.DynamicValuesUnavailable;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
