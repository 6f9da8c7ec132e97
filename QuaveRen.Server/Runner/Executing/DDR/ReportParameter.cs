/*
 * Adapts an expression-model report parameter to the IReportParameter interface used by the
 * runner. The constructor finds the page report's parameter definition with the same name and
 * computes the date domain and select-all permission once. Most other properties read through to
 * the wrapped parameter on every access. Value lists and dependents are rebuilt as new read-only
 * lists on each get, and the two Convert helpers translate the model's enums into the runner's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using ReportParameterType = QuaveRen.Server.Runner.Executing.Parameters.ReportParameterType;
using ReportParameterState = QuaveRen.Server.Runner.Executing.Parameters.ReportParameterState;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  internal sealed class ReportParameter : IReportParameter
  {
    /// <summary>
    /// Wrapped model parameter; every pass-through property reads it live rather than copying
    /// values at construction.
    /// </summary>
    private readonly GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter _parameter;
    /// <summary>
    /// Kept so DependentParameters can wrap each dependent against the same report definition.
    /// </summary>
    private readonly PageReport _reportDefinition;
    /// <summary>
    /// Override list set through Values; while it is null, Values falls back to the wrapped
    /// parameter's own values.
    /// </summary>
    private IList<IReportParameterValue> _values;

    public ReportParameter(GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter parameter, PageReport reportDefinition)
    {
      if (parameter == null)
      {
        throw new ArgumentNullException("parameter");
      }
      if (reportDefinition == null)
      {
        throw new ArgumentNullException("reportDefinition");
      }
      _parameter = parameter;
      _reportDefinition = reportDefinition;

      //Parameter definition
      GrapeCity.QuaveRen.PageReportModel.ReportParameter reportParametersDefenition = reportDefinition.Report.ReportParameters.Cast<GrapeCity.QuaveRen.PageReportModel.ReportParameter>().FirstOrDefault(x => x.Name == parameter.Name);

      // The definition is matched by exact, case-sensitive name; FirstOrDefault gives null when no
      // definition has that name, and that null is passed on to both calls.
      DateDomain = reportDefinition.GetPararameterDateDomain(reportParametersDefenition);

      AllowSelectAll = reportDefinition.IsSelectAllEnabled(reportParametersDefenition);
    }

    /// <summary>
    /// Computed once in the constructor, so it does not follow later changes to the report
    /// definition.
    /// </summary>
    public DateDomain DateDomain { get; private set; }

    public ReportParameterType DataType
    {
      get { return Convert(_parameter.DataType); }
    }

    public ReportParameterState State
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

    /// <summary>
    /// Fixed at construction from the report definition, unlike SelectAll, which reads the wrapped
    /// parameter on each access.
    /// </summary>
    public bool AllowSelectAll { get; private set; }

    public bool DefinesValidValues
    {
      get { return _parameter.DefinesValidValues; }
    }

    /// <summary>
    /// Each get builds a fresh read-only list of label/value pairs, so callers cannot change the
    /// wrapped parameter's valid values through it.
    /// </summary>
    public IList<IReportParameterValue> ValidValues
    {
      get
      {
        return
          new List<IReportParameterValue>(
            _parameter.ValidValues.Cast<ParameterValue>()
                      .Select(p => new ReportParameterValue(p.Label, p.Value))).AsReadOnly();
      }
    }

    /// <summary>
    /// Returns the override list exactly as given when one was set, otherwise a new read-only copy
    /// of the wrapped values; setting null restores that fallback.
    /// </summary>
    public IList<IReportParameterValue> Values
    {
      get
      {
        return
          _values ??
          new List<IReportParameterValue>(
            _parameter.Values.Cast<ParameterValue>().Select(p => new ReportParameterValue(p.Label, p.Value)))
            .AsReadOnly();
      }
      set { _values = value; }
    }

    /// <summary>
    /// Each get creates new wrappers, and each one reruns the constructor's definition lookup, so
    /// repeated reads return distinct objects.
    /// </summary>
    public IList<IReportParameter> DependentParameters
    {
      get
      {
        return
          new List<IReportParameter>(
            _parameter.DependentParameters.Cast<GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter>()
                      .Select(x => new ReportParameter(x, _reportDefinition))).AsReadOnly();
      }
    }

    /// <summary>
    /// Plain settable flags kept on this wrapper only; nothing here reads them or passes them to
    /// the wrapped parameter.
    /// </summary>
    public bool IsSelectAll { get; set; }

    public bool IsUnspecified { get; set; }

    /// <summary>
    /// True whenever the wrapped parameter has a non-null SelectAllValue.
    /// </summary>
    public bool SelectAll { get { return null != _parameter.SelectAllValue; } }

    public void ResolveValues()
    {
      object currentValue = _parameter.CurrentValue;
    }

    public void ClearValues()
    {
      throw new NotImplementedException();
    }

    public void AddValue(object value)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Maps the model's type enum one-to-one onto the runner's; any other value throws
    /// ArgumentOutOfRangeException, so DataType throws for a type not listed here.
    /// </summary>
    private static ReportParameterType Convert(
      GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType parameterType)
    {
      switch (parameterType)
      {
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType.Boolean:
          return ReportParameterType.Boolean;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType.DateTime:
          return ReportParameterType.DateTime;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType.Integer:
          return ReportParameterType.Integer;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType.Float:
          return ReportParameterType.Float;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterType.String:
          return ReportParameterType.String;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Same one-to-one mapping for parameter state; an unlisted state makes the State getter throw.
    /// </summary>
    private static ReportParameterState Convert(
      GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterState state)
    {
      switch (state)
      {
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterState.HasValidValue:
          return ReportParameterState.HasValidValue;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterState.MissingValidValue:
          return ReportParameterState.MissingValidValue;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterState.HasOutstandingDependencies:
          return ReportParameterState.HasOutstandingDependencies;
        case GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterState.DynamicValuesUnavailable:
          return ReportParameterState.DynamicValuesUnavailable;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }
  }
}
