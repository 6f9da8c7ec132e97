using System;
using System.Collections.Generic;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider
{
    /// <summary>
    /// Generates semantic models over relational data source views.
    /// </summary>
    public static class SemanticModelManager
    {
        /// <summary>
        /// Generates a model with an entity for each table of the view, using the default tools.
        /// </summary>
        /// <param name="configureTools">Changes the list of tools before they run (may be null).</param>
        public static SemanticModel Generate(DataSourceView dataSourceView, Action<ICollection<ISemanticModelGeneratorTool>> configureTools)
        {
            var generator = new RelationalDataSourceViewProvider().CreateSemanticModelGenerator();
            if (configureTools != null)
            {
                configureTools(generator.Tools);
            }

            return generator.Generate(dataSourceView);
        }
    }
}
