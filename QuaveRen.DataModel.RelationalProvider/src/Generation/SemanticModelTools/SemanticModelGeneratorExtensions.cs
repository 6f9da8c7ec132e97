using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// Calls of a semantic model generator with units listed one by one.
    /// </summary>
    public static class SemanticModelGeneratorExtensions
    {
        public static SemanticModel GenerateUnits(this ISemanticModelGenerator generator, SemanticModel semanticModel, params ISemanticModelUnitDescription[] unitDescriptions)
        {
            return generator.GenerateUnits(semanticModel, (IEnumerable<ISemanticModelUnitDescription>)unitDescriptions);
        }
    }
}
