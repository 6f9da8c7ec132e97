namespace QuaveRen.Server.Runner.Executing.Parameters
{
    using System.Collections.Generic;
    using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

    internal static class ParameterSorting
    {
        /// <summary>
        /// Depth-first: a parameter's DependentParameters are pushed before it, so it sits above
        /// them. A name is added to the set before its dependents are visited and a name already in
        /// the set is skipped, so each parameter is pushed once, even where dependencies form a cycle.
        /// </summary>
        private static void SortParameters(ParameterCollection reportParameters,
            Stack<Parameter> sortedParameters,
            HashSet<string> hashParameters)
        {
            foreach (Parameter reportParameter in reportParameters)
            {
                if (!hashParameters.Contains(reportParameter.Name))
                {
                    hashParameters.Add(reportParameter.Name);
                    SortParameters(reportParameter.DependentParameters, sortedParameters, hashParameters);
                    sortedParameters.Push(reportParameter);
                }
            }
        }

        internal static IEnumerable<Parameter> SortParameters(this ParameterCollection parameters)
        {
            //topological sorting. The parameter follows his dependent parameter (depth-first search)
            var storageParameters = new Stack<Parameter>(); //Final container
            var forCyclicalClearance = new HashSet<string>(); //Hash for clearing loops. Each parameter pass once
            SortParameters(parameters, storageParameters, forCyclicalClearance);
            // A stack enumerates the last pushed first, so each parameter comes before its
            // DependentParameters.
            return storageParameters;
        }
    }
}
