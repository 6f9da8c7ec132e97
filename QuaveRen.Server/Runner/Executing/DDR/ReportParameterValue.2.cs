/*
 * Immutable label and value pair that ReportParameter uses to expose each valid or current value.
 */
using QuaveRen.Server.Runner.Executing.Parameters;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  internal sealed class ReportParameterValue : IReportParameterValue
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
