using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools
{
    /// <summary>
    /// Reads the database schema behind a data source view.
    /// </summary>
    public static class DataSourceViewExtensions
    {
        /// <summary>
        /// Reads schema items of the first data source of the view; the list is read at once and
        /// the connection closed.
        /// </summary>
        public static IEnumerable<SchemaItem> GetSchema(this DataSourceView dataSourceView, SchemaType schemaType, ISchemaFilter filter)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            if (dataSourceView.DataSources.Count == 0)
            {
                throw new InvalidOperationException("The data source view has no data source.");
            }

            using (var connection = dataSourceView.DataSources[0].CreateConnection())
            {
                connection.Open();
                return (filter == null ? connection.GetDataSourceSchema(schemaType) : connection.GetDataSourceSchema(schemaType, filter)).ToList();
            }
        }
    }
}
