/*
 * Shared formatter base for parameterized tasks. While reading, it restores the parameter list
 * from a JSON property. It also offers a helper that turns a report task's parameters into a JSON
 * string for accession codes.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
	internal abstract class TaskWithParametersFormatter<TParametersTask> : TaskDefinitionFormatter<TParametersTask>
		where TParametersTask : TaskWithParameters, new()
	{
		protected const string ParametersProperty = "Parameters";

		protected override void SetProperties(TParametersTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);
			string parametersValue;
			if (properties.TryGetValue(ParametersProperty, out parametersValue))
			{
				// AddRange appends to the collection the task constructor created; a missing key
				// leaves it unchanged.
				task.Parameters.AddRange(parametersValue.ConvertJsonToParameters());
			}
		}

		protected static string GetParametersAccessionCode(ReportTask task)
		{
			// Sorting by name makes the result independent of parameter order. Dynamic parameters
			// are replaced by Values-domain copies holding their evaluated values, so the result
			// depends on when it is computed.
			var parameters = task.Parameters
				.OrderBy(x => x.Name)
				.Select(x =>
					{
						if (x.Domain == ReportParameterDomain.Dynamic)
						{
							var values = x.Values
								.Select(v => EvalDynamicValue(v, System.Globalization.CultureInfo.InvariantCulture))
								.ToArray();
							return new ReportParameter(x.Name, ReportParameterDomain.Values, values);
						}

						return x;
					});
			return JsonConvert.SerializeObject(parameters);
		}

		private static string EvalDynamicValue(string value, System.Globalization.CultureInfo culture)
		{
			// The value is evaluated against DateTime.Now with the culture passed in; when the
			// evaluator returns null, the original text is kept.
			return DynamicDateEvaluator.EvaluateAsString(value, System.DateTime.Now, DateDomain.DateTime, culture) ?? value;
		}
	}
}
