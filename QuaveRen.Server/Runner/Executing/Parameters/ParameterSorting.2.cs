/*
 * Orders report parameters by a depth-first walk over their dependents, visiting each name once,
 * and returns them as a stack so each parameter is listed before the dependents first reached from
 * it.
 */
using System.Collections.Generic;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

namespace QuaveRen.Server.Runner.Executing.Parameters
{
  internal static class ParameterSorting
  {
    /// <summary>
    /// Each parameter is pushed only after its dependents, so enumerating the stack from the top
    /// gives it first; for example, A with dependent B pushes B, then A, and yields A, B.
    /// </summary>
    private static void SortParameters(ParameterCollection reportParameters,
        Stack<global::GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter> sortedParameters,
        HashSet<string> hashParameters)
    {
      foreach (global::GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter parameter in reportParameters)
      {
        // Names already reached are skipped, so a parameter reached through several paths, or
        // again through a cycle of dependencies, is emitted once.
        if (!hashParameters.Contains(parameter.Name))
        {
          hashParameters.Add(parameter.Name);
          SortParameters(parameter.DependentParameters, sortedParameters, hashParameters);
          sortedParameters.Push(parameter);
        }
      }
    }
    /// <summary>
    /// Top-level parameters without dependents come out in reverse order: [A, B] pushes A, then B,
    /// and yields B, A. Names match exactly, so of two parameters sharing a name only the first
    /// reached is returned.
    /// </summary>
    internal static IEnumerable<global::GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter> SortParameters(ParameterCollection parameters)
    {
      Stack<global::GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter> stackParameters = new Stack<global::GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter>();
      SortParameters(parameters, stackParameters, new HashSet<string>());
      return stackParameters;
    }
  }
}
