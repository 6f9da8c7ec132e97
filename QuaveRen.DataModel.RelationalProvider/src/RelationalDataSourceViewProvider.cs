using System;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.RelationalProvider.Serialization;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticProvider.Compilation;
using IServiceProvider = QuaveRen.DataModel.SemanticModeling.Extensibility.IServiceProvider;

namespace QuaveRen.DataModel.RelationalProvider
{
    /// <summary>
    /// The data source view provider of relational databases: it reads and writes relational
    /// views, generates them and the semantic models over them, makes the bindings of models and
    /// compiles models against their views.
    /// </summary>
    public class RelationalDataSourceViewProvider : IDataSourceViewProvider
    {
        public IDataSourceViewReader CreateReader()
        {
            return new DataSourceViewReader();
        }

        public IDataSourceViewWriter CreateWriter()
        {
            return new DataSourceViewWriter();
        }

        /// <param name="provider">The name of the data provider ("SQLITE", "POSTGRESQL", ...).</param>
        public IDataSourceViewGenerator CreateDataSourceViewGenerator(string provider)
        {
            return new RelationalDataSourceViewGenerator(provider);
        }

        /// <summary>
        /// Creates a semantic model generator holding the default tools.
        /// </summary>
        public ISemanticModelGenerator CreateSemanticModelGenerator()
        {
            return new RelationalSemanticModelGenerator();
        }

        /// <summary>
        /// Creates a connection to the first data source of the view.
        /// </summary>
        public IDbConnection CreateConnection(DataSourceView dataSourceView)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            if (dataSourceView.DataSources.Count == 0)
            {
                throw new InvalidOperationException("The data source view has no data source.");
            }

            return DataSourceViewManager.FindDataSource(dataSourceView, dataSourceView.DataSources[0].Name).CreateConnection();
        }

        /// <summary>
        /// Building commands from semantic queries is the work of a semantic query compiler, which
        /// this provider does not hold.
        /// </summary>
        public IDbCommandBuilder CreateCommandBuilder(IServiceProvider serviceProvider, DataSourceView dataSourceView)
        {
            throw new NotSupportedException("The relational provider does not build commands from semantic queries.");
        }

        /// <summary>
        /// Makes the binding of a table, column or relation of a view (a relation takes its
        /// <see cref="RelationEnd"/> as first parameter, Source by default).
        /// </summary>
        public Binding CreateBinding(object unit, params object[] parameters)
        {
            var table = unit as Table;
            if (table != null)
            {
                return new TableBinding(table.Name);
            }

            var column = unit as Column;
            if (column != null)
            {
                return new ColumnBinding(column.Name);
            }

            var relation = unit as Relation;
            if (relation != null)
            {
                var relationEnd = parameters != null && parameters.Length > 0 && parameters[0] is RelationEnd ? (RelationEnd)parameters[0] : RelationEnd.Source;
                return new RelationBinding(relation.Name, relationEnd);
            }

            throw new NotSupportedException(string.Format("No binding can be made to a unit of type {0}.", unit == null ? "null" : unit.GetType().ToString()));
        }

        public Binding CreateTableBinding(string name, string schema)
        {
            return new TableBinding(new DbTableName(schema, name).ToString());
        }

        public Binding CreateColumnBinding(string name)
        {
            return new ColumnBinding(name);
        }

        public Binding CreateRelationBinding(string name, RelationEnd relationEnd)
        {
            return new RelationBinding(name, relationEnd);
        }

        /// <summary>
        /// Checks the model against its relational data source view: every binding must resolve
        /// and every expression must be complete.
        /// </summary>
        public CompilationResult Compile(SemanticModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            return new CompilationResult(new SemanticModelCompiler(model).Compile());
        }
    }
}
