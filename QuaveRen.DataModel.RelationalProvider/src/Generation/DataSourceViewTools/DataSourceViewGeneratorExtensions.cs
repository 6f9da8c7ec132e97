using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools
{
    /// <summary>
    /// Calls of a data source view generator with units listed one by one.
    /// </summary>
    public static class DataSourceViewGeneratorExtensions
    {
        public static DataSourceView GenerateUnits(this IDataSourceViewGenerator generator, DataSourceView dataSourceView, params IDataSourceViewUnitDescription[] unitDescriptions)
        {
            return generator.GenerateUnits(dataSourceView, (IEnumerable<IDataSourceViewUnitDescription>)unitDescriptions);
        }
    }
}
