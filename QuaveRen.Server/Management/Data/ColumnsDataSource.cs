/*
 * Lists the columns of a table bound in a relational data source view, reads column data, and adds
 * or removes columns in a semantic model's view. Stored procedure and logical tables take their
 * columns from the view's own definition. Other tables read theirs from the database schema.
 * Inserting a column runs a generator over the view and stores the returned view back into the
 * model. Each generator run or database read happens inside a
 * ConnectionStringFacility.ProcessConnectionStringTokens scope, and generated views are handed
 * back to that scope's state before it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeslaDb;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Servicing;
using Constraint = QuaveRen.DataModel.RelationalProvider.Definition.Constraint;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;
using Model = QuaveRen.DataModel.RelationalProvider.Definition;

namespace QuaveRen.Server.Management.Data
{
  /// <summary>
  /// Represents methods to manage columns.
  /// </summary>
  public static class ColumnsDataSource
  {
    /// <summary>
    /// Returns a list of column to be used in a SELECT statement - for a data source query.
    /// </summary>
    /// <param name="dsv">The dataSourceView.</param>
    /// <param name="binding">The binding.</param>
    /// <returns>The filtered list of columns.</returns>
    public static IEnumerable<ColumnContract> SelectColumns(DataSourceView dsv, string binding)
    {
      if (dsv == null)
        throw new ArgumentNullException("dsv");
      if (string.IsNullOrEmpty(binding))
        throw new ArgumentNullException("binding");
      // The cast fails for views that are not relational. An unknown binding yields an empty array
      // rather than an error.
      Table table = ((RelationalDataSourceView)dsv).Tables.Find(binding);
      if (table == null)
        return new ColumnContract[0];
      // These tables are described by the view itself, so their columns come from its definition.
      // Any column whose type is not Regular is flagged as an expression, and the result is sorted
      // by friendly name.
      if (table is StoredProcedureTable || table is LogicalTable)
        return table.Columns.Select(x => new ColumnContract
                                           {
                                             Name = x.FriendlyName,
                                             DbName = x.DbColumnName,
                                             IsExpression = x.ColumnType != Model.ColumnType.Regular
                                           }).OrderBy(x => x.Name);
      // Any other table is looked up in the database schema by its schema and table name.
      return GetDbColumns(dsv, table.DbTableName, new SchemaFilter(table.DbSchemaName, table.DbTableName));
    }

    /// <summary>
    /// Returns a list of column to be used in a SELECT statement - for a stored procedure.
    /// </summary>
    /// <param name="dsv">The dataSourceView.</param>
    /// <param name="binding">The binding.</param>
    /// <param name="parameters">Proc parameters</param>
    /// <returns>The filtered list of columns.</returns>
    public static IEnumerable<ColumnContract> SelectColumns(DataSourceView dsv, string binding, IEnumerable<ProcedureParameterDescription> parameters)
    {
      if (dsv == null)
        throw new ArgumentNullException("dsv");
      if (string.IsNullOrEmpty(binding))
        throw new ArgumentNullException("binding");
      if (parameters == null)
        throw new ArgumentNullException("parameters");
      var table = ((RelationalDataSourceView)dsv).Tables.Find(binding);
      if (table == null)
        return new ColumnContract[0];

      // Only the first data source is used, and First throws if the view has none.
      var dataSource = dsv.DataSources.First();

      // The generator runs on a fresh view with an empty DataSet that holds just this data source,
      // so the caller's dsv is left as it was.
      var dataSourceView = new RelationalDataSourceView(new System.Data.DataSet());
      dataSourceView.DataSources.Add(dataSource);

      using (var dsvState = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
      {
        // Each parameter the procedure declares takes its value from the caller's list, matched by
        // exact name, with the first match winning. A parameter with no match gets DBNull.Value,
        // and caller entries the procedure does not declare are dropped. For example, declared @a
        // and @b with caller @a=5 gives (@a, 5) and (@b, DBNull).
        var procParams = ProcedureDataSource.SelectProcedure(dsv, binding).Parameters
                        .Select(x =>
                          {
                            var param = parameters.FirstOrDefault(p => p.Name == x.Name);
                            return new ProcedureParameterDescription(x.Name, param != null ? param.Value : DBNull.Value);
                          });
        var procDescr = new ProcedureDescription(dataSource.Name, table.DbTableName, table.DbSchemaName, procParams);
        // The generated view replaces the local variable, so the recursive call below reads the
        // table the generator produced.
        dsvState.DataSourceView = dataSourceView = (RelationalDataSourceView)ServiceFactory.Get<IGeneratorFactory>()
                                                                                           .CreateDataSourceViewGenerator(dataSource, null)
                                                                                           .GenerateUnits(dataSourceView, procDescr);
      }
      // Recurses into the two-argument overload on the generated view. The binding is looked up
      // again there, and a missing table still yields an empty list.
      return SelectColumns(dataSourceView, binding);
    }

    /// <summary>
    /// Gets the column data.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="entityId">The entity's id.</param>
    /// <param name="isBinding">If set to <c>true</c> [is binding].</param>
    /// <param name="columnName">Name of the column.</param>
    /// <param name="sqlExpression">The SQL expression.</param>
    /// <param name="behavior">The behavior.</param>
    /// <returns></returns>
    public static IDataReader GetColumnData(SemanticModel model, string entityId, bool isBinding, string columnName, string sqlExpression, GetDataBehavior behavior)
    {
      if (model == null)
        throw new ArgumentNullException("model");
      if (string.IsNullOrEmpty(columnName))
        throw new ArgumentException("The column name should not be null or empty.", "columnName");
      if (string.IsNullOrEmpty(sqlExpression))
        throw new ArgumentException("The SQL expression is incorrect.", "sqlExpression");

      // Only the first data source is used. entityId must parse as a Guid, and the entity's
      // binding name selects the table.
      var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
      var dataSource = dataSourceView.DataSources[0];
      var entity = model.FindItem<Entity>(new Guid(entityId));
      var table = dataSourceView.Tables.Find(entity.Binding.Name);
      using (ConnectionStringFacility.ProcessConnectionStringTokens(model.DataSourceView))
      {
        // For a bound column the whole table's data is returned. columnName and sqlExpression are
        // then only checked for being non-empty.
        if (isBinding)
          return DataSourceViewManager.GetTableData(dataSourceView, table, null, behavior, model.GetCommandTimeout());
        // Otherwise a logical column with an empty description is built, and its expression is
        // evaluated against the table to read the values.
        ColumnDescription columns = new LogicalColumnDescription(dataSource.Name, table, columnName, sqlExpression,
                                                                 string.Empty);
        return columns.GetData(dataSourceView, behavior, model.GetCommandTimeout());
      }
    }

    /// <summary>
    /// Inserts the column into the table.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="entityId">The entity's id.</param>
    /// <param name="friendlyName">Name of the friendly.</param>
    /// <param name="expression">The expression.</param>
    /// <param name="isBinding">If set to <c>true</c> [is binding].</param>
    /// <param name="description">The column description.</param>
    /// <returns>Column id.</returns>
    public static string InsertColumn(SemanticModel model, string entityId, string friendlyName, string expression, bool isBinding, string description)
    {
      if (model == null)
        throw new ArgumentNullException("model");
      if (string.IsNullOrEmpty(friendlyName))
        throw new ArgumentException("The column name should not be null or empty.", "friendlyName");
      if (string.IsNullOrEmpty(expression))
        throw new ArgumentException("The SQL expression is incorrect.", "expression");

      var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
      var dataSource = dataSourceView.DataSources[0];
      var entity = model.FindItem<Entity>(new Guid(entityId));
      var table = dataSourceView.Tables.Find(entity.Binding.Name);
      // For a bound column the expression is the physical column name. The column is generated
      // only if the table lacks it, so repeating the call changes nothing and returns the same
      // name.
      if (isBinding)
      {
        if (table.Columns.Find(expression) == null)
        {
          ColumnDescription[] columns =
            {
                new ColumnDescription(dataSource.Name, table, expression, description)
              };
          // The generator is given the model's command timeout, and its result replaces the
          // model's view as well as the token scope's view.
          var generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), columns);
          using (var dsvState = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
            model.DataSourceView = dsvState.DataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, columns);
        }
        // The column name itself serves as the returned id, whether or not it was just added.
        return expression;
      }
      // A logical column is named after its friendly name unless the table already has a column
      // with that name. In that case a new Guid string keeps the names apart, e.g. an existing
      // "Total" leads to a Guid-named column whose friendly name is set to "Total" below.
      var columnName = table.Columns.Find(friendlyName) == null
                         ? friendlyName
                         : Guid.NewGuid().ToString();
      LogicalColumnDescription[] logicalColumns =
        {
            new LogicalColumnDescription(dataSource.Name, table, columnName, expression,
                                         description)
          };
      var logicalGenerator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), logicalColumns);
      // The generated view is kept only in the local variable and the token scope until the rename
      // below is done.
      using (var dsvState = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
        dsvState.DataSourceView = dataSourceView = (RelationalDataSourceView)logicalGenerator.GenerateUnits(dataSourceView, logicalColumns);

      // The ordinal comparison detects the Guid case. The table is looked up again in the
      // generated view, so the friendly name is set on the column that view holds.
      if (string.CompareOrdinal(columnName, friendlyName) != 0)
      {
        table = dataSourceView.Tables.Find(entity.Binding.Name);
        table.Columns.Find(columnName).FriendlyName = friendlyName;
      }

      // The model receives the view only after the rename, so it sees the friendly name.
      model.DataSourceView = dataSourceView;
      // The returned id is the stored column name, which is the Guid string when the friendly name
      // was taken.
      return columnName;
    }

    /// <summary>
    /// Deletes the column.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="entityId">The entity's id.</param>
    /// <param name="columnName">Name of the column.</param>
    public static void DeleteColumn(SemanticModel model, Guid entityId, string columnName)
    {
      if (model == null)
        throw new ArgumentNullException("model");
      if (string.IsNullOrEmpty(columnName))
        throw new ArgumentException("The column name should not be null or empty.", "columnName");

      var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
      var entity = model.FindItem<Entity>(entityId);
      // The table comes from the entity's binding name, as in the other methods.
      var table = dataSourceView.Tables.Find(entity.Binding.Name);
      var column = table.Columns.Find(columnName);
      // A column the table does not have is ignored without error.
      if (column != null)
      {
        // Unique constraints that are not primary keys and include the column are removed first.
        // The query is copied to a list so the removals do not alter the sequence being
        // enumerated.
        foreach (UniqueConstraint constraint in table.UniqueConstraints.Where(constraint => !constraint.IsPrimaryKey && constraint.Columns.Any(col => col.Equals(column))).ToList())
          table.Constraints.Remove(constraint);
        // The column is removed only if no primary key includes it. Otherwise it stays, although
        // its other unique constraints have already been dropped.
        if (table.UniqueConstraints.Count(constraint => constraint.IsPrimaryKey && constraint.Columns.Any(col => col.Equals(column))) == 0)
          table.Columns.Remove(column);
      }
    }

    /// <summary>
    /// tableName is passed apart from the filter because it is used to pick the exact match from
    /// the schema result.
    /// </summary>
    private static IEnumerable<ColumnContract> GetDbColumns(DataSourceView dataSourceView, string tableName, SchemaFilter filter)
    {
      // The schema filter can return several items, so the table name is matched exactly once
      // more. The tables are read with their columns (the providers leave them out for Table).
      var table = dataSourceView.GetSchema(SchemaType.Columns, filter).OfType<TableItem>().FirstOrDefault(x => x.Name == tableName);
      if (table == null)
        return new ColumnContract[0];
      // Schema columns carry one name, used for both Name and DbName, are never flagged as
      // expressions, and are sorted by name.
      return table.Columns.Select(x => new ColumnContract { Name = x.Name, DbName = x.Name, IsExpression = false}).OrderBy(x => x.Name);
    }
  }
}
