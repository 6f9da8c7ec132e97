/*
 * Reads stored procedures from a data source view and turns them into contracts, and adds
 * procedures and their result columns to a semantic model's relational view. Lookups go through
 * GetSchema with an optional schema and name filter, and Convert maps each Procedure into a
 * ProcedureContract whose parameters are marked supported or not. The insert methods cast the
 * model's view to RelationalDataSourceView and take its first data source. They regenerate the
 * view inside a connection-string token scope, look the item up again in the new view, and only
 * then store that view on the model. GetData builds a procedure description from a binding and
 * runs it against the model's view.
 */
namespace QuaveRen.Server.Management.Data
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using QuaveRen.DataModel.RelationalProvider.Definition;
    using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
    using QuaveRen.DataModel.SemanticModeling.Definition;
    using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
    using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
    using QuaveRen.Server.Management.Servicing;

    using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
    using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;

    internal static partial class ProcedureDataSource
    {
        #region Nested: ParameterComparer

        /// <summary>
        /// Treats two parameters as equal when name, CLR type and native type all match. Hashing on
        /// the name alone stays consistent with that, because equal parameters always share a name,
        /// and a null name hashes to 0.
        /// </summary>
        private class ParameterComparer : IEqualityComparer<ParameterComparer.Parameter>
        {
            #region Public Methods

            /// <summary>
            /// The same reference, including both null, is equal; exactly one null is not.
            /// </summary>
            public bool Equals(Parameter x, Parameter y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                {
                    return false;
                }

                return x.Name == y.Name && x.DataType == y.DataType && x.NativeType == y.NativeType;
            }

            public int GetHashCode(Parameter parameter)
            {
                if (ReferenceEquals(parameter, null))
                {
                    return 0;
                }

                return parameter.Name == null ? 0 : parameter.Name.GetHashCode();
            }

            #endregion

            #region Internal Static Methods

            /// <summary>
            /// Compares two parameter sets without regard to order: after the count check, the
            /// intersection under this comparer must keep every element of the first set. Intersect
            /// yields distinct items, so duplicates in the first set lower the count. For example,
            /// {a, a} against {a, b} has counts 2 and 2 but an intersection of {a}, so the result
            /// is false; {a, b} against {b, a} gives 2 and true. Null collections throw.
            /// </summary>
            internal static bool AreSame(ICollection<Parameter> collection1, ICollection<Parameter> collection2)
            {
                if (collection1.Count != collection2.Count)
                {
                    return false;
                }

                return collection1.Intersect(collection2, new ParameterComparer()).Count() == collection1.Count;
            }

            #endregion

            #region Nested: Parameter

            /// <summary>
            /// Key type for the comparer; all three properties take part in equality.
            /// </summary>
            internal class Parameter
            {
                #region Public Properties

                public string Name { get; set; }

                public Type DataType { get; set; }

                public string NativeType { get; set; }

                #endregion
            }

            #endregion
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Lists every procedure the view exposes, with no filter. Conversion is deferred, so each
        /// enumeration of the result builds new contracts and bindings.
        /// </summary>
        public static IEnumerable<ProcedureContract> SelectProcedures(DataSourceView dataSourceView)
        {
            IEnumerable<Procedure> schema = GetSchema(dataSourceView);

            return schema.Select(x => Convert(dataSourceView, x));
        }

        /// <summary>
        /// Returns null when no procedure matches the binding.
        /// </summary>
        public static ProcedureContract SelectProcedure(DataSourceView dataSourceView, string binding)
        {
            return FindProcedure(dataSourceView, binding);
        }

        public static ProcedureContract SelectProcedure(DataSourceView dataSourceView, string name, string schema)
        {
            return FindProcedure(dataSourceView, name, schema);
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Accepts Input and InputOutput, since both carry the Input bit. Output (2) and
        /// ReturnValue (6) have it clear; for example, 6 &amp; 1 is 0, so such a parameter is
        /// rejected. The CLR type must also be one of the scalar kinds below.
        /// </summary>
        private static bool IsSupportedParameter(Parameter parameter)
        {
            return (parameter.Mode & System.Data.ParameterDirection.Input) != 0 && IsSupportedParameterType(parameter.DataType);
        }

        private static bool IsSupportedParameterType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            // Only primitive numeric types, Boolean, Char, Decimal, DateTime and String pass.
            // Types that report TypeCode.Object, such as Guid, byte arrays or nullable value
            // types, fall to default and are unsupported, as do DBNull and Empty. An enum reports
            // its underlying integer code and passes.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                case TypeCode.DateTime:
                case TypeCode.String:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// DbTableName.ParseFromBinding splits the binding into table and schema names for the
        /// name-based lookup.
        /// </summary>
        private static ProcedureContract FindProcedure(DataSourceView dataSourceView, string binding)
        {
            DbTableName dbTableName = DbTableName.ParseFromBinding(binding);

            return FindProcedure(dataSourceView, dbTableName.TableName, dbTableName.SchemaName);
        }

        /// <summary>
        /// SchemaFilter takes the schema first and the name second. If several items match, only
        /// the first converted one is returned; if none match, the result is null.
        /// </summary>
        private static ProcedureContract FindProcedure(DataSourceView dataSourceView, string name, string schema)
        {
            IEnumerable<Procedure> schemaItems = GetSchema(
                dataSourceView,
                new SchemaFilter(schema, name));

            return schemaItems.Select(x => Convert(dataSourceView, x)).FirstOrDefault();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a stored procedure to the model's view, or updates it when the view already holds a
        /// table with that name and schema, and returns the binding to use from then on. Only the
        /// view's first data source is used, and a view that is not a RelationalDataSourceView
        /// makes the cast throw.
        /// </summary>
        public static string InsertProcedure(SemanticModel model, string name, string description, string binding, IEnumerable<ProcedureParameterDescription> parameters)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The table name cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(binding))
            {
                throw new ArgumentException("The procedure binding cannot be null or empty.");
            }

            RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
            DataSource dataSource = dataSourceView.DataSources[0];

            DbTableName dbTableName = DbTableName.ParseFromBinding(binding);
            string schema = dbTableName.SchemaName;
            string table = dbTableName.TableName;

            // Check if the procedure is already added to the DataSourceView.
            StoredProcedureTable procedure = (StoredProcedureTable)dataSourceView.Tables.Find(table, schema);
            // An existing entry keeps its binding: the parameters go to UpdateProcedure and the
            // caller's binding is returned as given, without regenerating the view. The cast above
            // throws if a table with that name exists but is not a stored procedure.
            if (procedure != null)
            {
                UpdateProcedure(model, procedure, parameters);

                return binding;
            }

            ProcedureDescription procedureDescription = new ProcedureDescription(dataSource.Name, table, schema, parameters);
            ProcedureDescription[] descriptions = { procedureDescription };
            // The generator gets just this one description, the data source and the model's
            // command timeout.
            IDataSourceViewGenerator generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), descriptions);

            using (var state = dataSourceView.ProcessConnectionStringTokens())
            {
                // The regenerated view is handed to the token scope before that scope is disposed,
                // so the scope ends on the new view rather than the one it was opened on.
                state.DataSourceView = dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, descriptions);
            }

            // Look the procedure up again, because the earlier lookup ran against the old view.
            // The friendly name is set on the new object, and the model switches to the new view
            // only after generation has succeeded, so an exception above leaves the model
            // unchanged.
            procedure = (StoredProcedureTable)dataSourceView.Tables.Find(table, schema);
            procedure.FriendlyName = name;
            model.DataSourceView = dataSourceView;

            IBindingFactory bindingFactory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView);

            // The returned binding is produced by the binding factory for the new view, not echoed
            // from the input.
            return bindingFactory.CreateBinding(procedure).Name;
        }

        /// <summary>
        /// Runs the procedure named by the binding with the given parameters against the first data
        /// source, using the model's command timeout; the view itself is not modified.
        /// </summary>
        public static QuaveRen.DataModel.SemanticModeling.Data.IDataReader GetData(SemanticModel model, string binding, IEnumerable<ProcedureParameterDescription> parameters, GetDataBehavior behavior)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (string.IsNullOrEmpty(binding))
            {
                throw new ArgumentException("The procedure binding cannot be null or empty.");
            }

            RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
            DataSource dataSource = dataSourceView.DataSources[0];
            DbTableName dbTableName = DbTableName.ParseFromBinding(binding);
            var description = new ProcedureDescription(dataSource.Name, dbTableName.TableName, dbTableName.SchemaName, parameters);

            // Tokens are processed on model.DataSourceView, the same object as the cast view
            // above.
            using (model.DataSourceView.ProcessConnectionStringTokens())
            {
                return description.GetData(dataSourceView, behavior, model.GetCommandTimeout());
            }
        }

        /// <summary>
        /// Adds one result column, identified by its binding, to a stored procedure in the model's
        /// view and returns the column's element name. The generator works from the procedure
        /// together with the given parameters.
        /// </summary>
        public static string InsertColumn(SemanticModel model, StoredProcedureTable procedure, IEnumerable<ProcedureParameterDescription> parameters, string binding)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (procedure == null)
            {
                throw new ArgumentNullException("procedure");
            }

            // An existing column short-circuits: its element name is returned and the view is not
            // regenerated.
            Column column = procedure.Columns.Find(binding);
            if (column != null)
            {
                return column.ElementName;
            }

            RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;

            var dataSources = dataSourceView.DataSources;
            DataSource dataSource = dataSources.First();
            using (var state = dataSourceView.ProcessConnectionStringTokens())
            {
                ProcedureColumnDescription description = new ProcedureColumnDescription(dataSource.Name, procedure, binding, parameters);
                ProcedureColumnDescription[] descriptions = { description };
                IDataSourceViewGenerator generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), descriptions);

                state.DataSourceView = dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, descriptions);
            }

            // The passed procedure belongs to the old view, so it is found again by database name
            // and schema in the regenerated one. If either the procedure or the new column is
            // missing, null is returned and the model keeps its previous view.
            procedure = dataSourceView.Tables.Find(procedure.DbTableName, procedure.DbSchemaName) as StoredProcedureTable;
            if (procedure != null && (column = procedure.Columns.Find(binding)) != null)
            {
                model.DataSourceView = dataSourceView;

                return column.ElementName;
            }

            return null;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Builds a relation description whose columns are mapped into the given view. It returns
        /// null if any column on either side can't be found there; otherwise it passes both lists
        /// together with the data source name, the name and the description.
        /// </summary>
        private static LogicalRelationDescription BuildRelationDescription(string dataSourceName, RelationalDataSourceView dataSourceView, string name, string description, IEnumerable<Column> sourceColumns, IEnumerable<Column> targetColumns)
        {
            Collection<Column> resolvedSourceColumns = ResolveColumns(dataSourceView, sourceColumns);
            Collection<Column> resolvedTargetColumns = ResolveColumns(dataSourceView, targetColumns);
            if (resolvedSourceColumns == null || resolvedTargetColumns == null)
            {
                return null;
            }

            return new LogicalRelationDescription(dataSourceName, "Sidewinder", resolvedSourceColumns, resolvedTargetColumns, name, description);
        }

        /// <summary>
        /// Maps columns onto the objects in this view that have the same database table, schema and
        /// column names, keeping input order. Any miss aborts with null, so the result is all or
        /// nothing; empty input gives an empty collection.
        /// </summary>
        private static Collection<Column> ResolveColumns(RelationalDataSourceView dataSourceView, IEnumerable<Column> oldColumns)
        {
            Collection<Column> newColumns = new Collection<Column>();
            foreach (Column oldColumn in oldColumns)
            {
                Table table = dataSourceView.Tables.Find(oldColumn.Table.DbTableName, oldColumn.Table.DbSchemaName);
                if (table == null)
                {
                    return null;
                }

                Column newColumn = table.Columns.Find(oldColumn.DbColumnName);
                if (newColumn == null)
                {
                    return null;
                }

                newColumns.Add(newColumn);
            }

            return newColumns;
        }

        /// <summary>
        /// Builds the contract for one procedure: a binding from the view's binding factory, the
        /// procedure name as the friendly name, and the type StoredProcedure.
        /// </summary>
        private static ProcedureContract Convert(DataSourceView dataSourceView, Procedure procedure)
        {
            if (procedure == null)
            {
                throw new ArgumentNullException("procedure");
            }

            ProcedureContract contract = new ProcedureContract
                                             {
                                                 Binding = CreateProcedureBinding(dataSourceView, procedure.Schema, procedure.Name),
                                                 FriendlyName = procedure.Name,
                                                 Type = TableType.StoredProcedure
                                             };

            // Make sure calculation models don't blow up because given stored procedure has no parameters.
            if (procedure.Parameters != null && procedure.Parameters.Any())
            {
                foreach (ParameterContract parameterContract in procedure.Parameters.Select(Convert))
                {
                    contract.Parameters.Add(parameterContract);
                }

                // Fills the outer template with the parameter names joined by ", ", where each
                // unsupported parameter is wrapped in its own template. A procedure without
                // parameters leaves Description unset.
                contract.Description = string.Format(
                    Resources.SR.ProcedureDataSource_ProcedureParametersTemplate,
                    string.Join(
                        ", ",
                        contract.Parameters.Select(x => x.IsSupported ? x.Name : string.Format(Resources.SR.ProcedureDataSource_NotSupportedProcedureParameterTemplate, x.Name)).ToArray()));
            }

            // A procedure is restricted when at least one parameter is unsupported; one with no
            // parameters is never restricted.
            contract.IsRestricted = contract.Parameters.Any(p => !p.IsSupported);
            return contract;
        }

        /// <summary>
        /// Copies the name, type and default flag; support combines direction and type through
        /// IsSupportedParameter.
        /// </summary>
        private static ParameterContract Convert(Parameter parameter)
        {
            return new ParameterContract
                       {
                           Name = parameter.Name, 
                           DataType = parameter.DataType, 
                           HasDefault = parameter.HasDefault, 
                           IsSupported = IsSupportedParameter(parameter)
                       };
        }

        /// <summary>
        /// A binding factory is obtained on every call, once for each converted procedure.
        /// </summary>
        private static string CreateProcedureBinding(DataSourceView dsv, string schema, string name)
        {
            IBindingFactory factory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dsv);

            return factory.CreateTableBinding(name, schema).Name;
        }

        /// <summary>
        /// A null filter returns all procedures, and OfType drops any schema item that is not a
        /// Procedure.
        /// </summary>
        private static IEnumerable<Procedure> GetSchema(DataSourceView dataSourceView, SchemaFilter filter = null)
        {
            return dataSourceView.GetSchema(QuaveRen.DataModel.SemanticModeling.Data.SchemaType.Procedure, filter).OfType<Procedure>();
        }

        #endregion
    }
}
