using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Data.SemanticModeling;
using QuaveRen.Server.Management.Servicing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Data
{
  /// <summary>
  ///   Provides methods to select, retrieve, insert, and delete a logical column.
  /// </summary>
  public static class ColumnsDataSource
  {
    /// <summary>Selects columns for table or stored procedure binding.</summary>
    /// <param name="dsv">Data Source View with binding.</param>
    /// <returns>The selected columns list.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///   <paramref name="dsv"/> is <c>null</c>.
    /// </exception>
    public static IEnumerable<ColumnContract> SelectColumns(DataSourceView dsv, string binding)
    {
      if (dsv == null)
      {
        throw new ArgumentNullException("dsv");
      }

      if (string.IsNullOrEmpty(binding))
      {
        throw new ArgumentNullException("binding");
      }

      var rdsv = (RelationalDataSourceView)dsv;
      var table = rdsv.Tables.Find(binding);
      if (table == null)
      {
        // An unknown binding gives an empty list, not an exception.
        return new ColumnContract[0];
      }

      // Get columns of the calculation and stored procedure tables.
      if (table is StoredProcedureTable || table is LogicalTable)
      {
        // Only RefName columns map straight to a database column; every other column type is
        // reported as an expression.
        return table.Columns
          .Select(x => new ColumnContract
          {
            Name = x.FriendlyName,
            DbName = x.DbColumnName,
            IsExpression = x.ColumnType != ColumnType.RefName
          })
          .OrderBy(x => x.Name);
      }

      // Get columns of the database table.
      return GetDbColumns(dsv, table.DbTableName, new SchemaFilter(table.DbSchemaName, table.DbTableName));
    }

    /// <summary>Selects columns for table or stored procedure binding and specified parameter list.</summary>
    /// <param name="dsv">Data Source View with binding.</param>
    /// <returns>The list of selected columns.</returns>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="dsv"/> is <c>null</c>.
    /// </exception>
    public static IEnumerable<ColumnContract> SelectColumns(DataSourceView dsv, string binding, IEnumerable<ProcedureParameterDescription> parameters)
    {
      if (dsv == null)
      {
        throw new ArgumentNullException("dsv");
      }

      if (string.IsNullOrEmpty(binding))
      {
        throw new ArgumentNullException("binding");
      }

      if (parameters == null)
      {
        throw new ArgumentNullException("parameters");
      }

      var rdsv = (RelationalDataSourceView)dsv;
      var table = rdsv.Tables.Find(binding);
      if (table == null)
      {
        return new ColumnContract[0];
      }
          
      var dataSource = dsv.DataSources.First();

      // We need deep copy of the Data Source View in order to properly close resources.

      var copy = new RelationalDataSourceView(new System.Data.DataSet());
      // The copy holds only the first data source, so generating procedure columns never changes
      // the caller's Data Source View.
      copy.DataSources.Add(dataSource);
      using (var tracker = ConnectionStringFacility.ProcessConnectionStringTokens(copy))
      {
        // Get logical columns of Stored Procedure table.
        
        var procedure = ProcedureDataSource.SelectProcedure(dsv, binding);
        // Each parameter the procedure declares takes the caller's value with the same name;
        // parameters the caller didn't supply are sent as DBNull, and extra caller entries are
        // ignored.
        var p = procedure.Parameters.Select(x =>
        {
          var pv = parameters.FirstOrDefault(_ => _.Name == x.Name);
          return new ProcedureParameterDescription(x.Name, pv != null ? pv.Value : DBNull.Value);
        });

        var description = new ProcedureDescription(dataSource.Name, table.DbTableName, table.DbSchemaName, p);
        var generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource);

        // The generator returns the view to use from here on; the tracker is pointed at it so the
        // resources it opened are closed when the using block ends.
        copy = (RelationalDataSourceView) generator.GenerateUnits(copy, description);
        tracker.DataSourceView = copy;
      }

      // The regenerated procedure table is a StoredProcedureTable, so this call lists its logical
      // columns rather than querying the database schema.
      return SelectColumns(copy, binding);
    }

    /// <summary>
    ///   Generates the definition of the specified unit and gets data from the database.
    /// </summary>
    /// <param name="model">Semantic model with generated Data Source View.</param>
    /// <param name="entityId">The unique identifier of the entity.</param>
    /// <param name="isBinding">The value indicating whether the column is a binding.</param>
    /// <param name="columnName">The unit name.</param>
    /// <param name="sqlExpression">
    ///   The SQL expression to generate a calculated column and this parameter
    ///   is not used for table binding.
    /// </param>
    /// <param name="behavior">The behavior to adjust command execution settings and query string.</param>
    /// <returns>
    ///   The <see cref="IDataReader"/> instance that contains the generated column data.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="columnName"/> is <c>null</c> or <c>Empty</c>.
    /// </exception>
    /// <exception cref="ArgumentException"><paramref name="sqlExpression"/> is not a valid SQL expression.</exception>
    public static IDataReader GetColumnData(SemanticModel model, string entityId, bool isBinding, string columnName,
      string sqlExpression, GetDataBehavior behavior)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      if (string.IsNullOrEmpty(columnName))
      {
        throw new ArgumentException("The column name should not be null or empty.", "columnName");
      }

      if (string.IsNullOrEmpty(sqlExpression))
      {
        throw new ArgumentException("The SQL expression is incorrect.", "sqlExpression");
      }

      var rdsv = (RelationalDataSourceView)model.DataSourceView;
      var ds = rdsv.DataSources[0];
      // entityId must be a Guid string; new Guid throws FormatException otherwise. A missing
      // entity or table leads to a NullReferenceException below.
      var entity = model.FindItem<Entity>(new Guid(entityId));
      var table = rdsv.Tables.Find(entity.Binding.Name);

      using (ConnectionStringFacility.ProcessConnectionStringTokens(model.DataSourceView))
      {
        // For a binding the whole table's data is returned and columnName and sqlExpression are
        // only checked for being non-empty.
        if (isBinding)
        {
          return rdsv.GetTableData(table, null, behavior, model.GetCommandTimeout());
        }

        // The column is described but not added to the view; it exists only to fetch the preview
        // data.
        var column = new LogicalColumnDescription(ds.Name, table, columnName, sqlExpression, string.Empty);
        return column.GetData(rdsv, behavior, model.GetCommandTimeout());
      }
    }

    /// <summary>Adds the new column to the specified entity.</summary>
    /// <param name="model">Semantic model with generated Data Source View.</param>
    /// <param name="entityId">The unique identifier of the entity.</param>
    /// <param name="friendlyName">The name of the calculated column and this parameter is not used for table binding.</param>
    /// <param name="expression">The SQL expression.</param>
    /// <param name="isBinding">The value indicating whether the column is a binding.</param>
    /// <param name="description">The description for inserted column.</param>
    /// <returns>The name of the added column definition.</returns>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="model"/> is <c>null</c>.
    /// </exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="friendlyName"/> is <c>null</c> or <c>Empty.</c>.
    /// </exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="expression"/> is <c>null</c>, <c>Empty</c> or <c>Column Exists</c>.
    /// </exception>
    public static string InsertColumn(SemanticModel model, string entityId, string friendlyName,
      string expression, bool isBinding, string description)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      if (string.IsNullOrEmpty(friendlyName))
      {
        throw new ArgumentException("The column name should not be null or empty.", "friendlyName");
      }

      if (string.IsNullOrEmpty(expression))
      {
        throw new ArgumentException("The SQL expression is incorrect.", "expression");
      }

      var rdsv = (RelationalDataSourceView)model.DataSourceView;
      var ds = rdsv.DataSources[0];
      var entity = model.FindItem<Entity>(new Guid(entityId));
      var table = rdsv.Tables.Find(entity.Binding.Name);
      // There is no need to generate an existing column.
      if (isBinding)
      {
        // For a binding, expression is the database column name; if the table already has it,
        // nothing is generated and the same name is returned.
        var column = table.Columns.Find(expression);
        if (column == null)
        {
          var desc = new ColumnDescription(ds.Name, table, expression, description);
          var descriptions = new[] { desc };
          var generator = ServiceFactory.Get<IGeneratorFactory>()
            .CreateDataSourceViewGenerator(ds, model.GetCommandTimeout(), descriptions);

          using (var tracker = ConnectionStringFacility.ProcessConnectionStringTokens(rdsv))
            model.DataSourceView = tracker.DataSourceView = generator.GenerateUnits(model.DataSourceView, descriptions);
        }

        return expression;
      }

      // A friendly name already used by the table is swapped for a fresh Guid string while
      // generating, so the generator never sees two columns with the same name.
      var inserted = table.Columns.Find(friendlyName) == null ? friendlyName : Guid.NewGuid().ToString();

      var columnDescription = new LogicalColumnDescription(
        ds.Name, table, inserted, expression, description);
      var descriptions_ = new[] { columnDescription };
      var generator_ = ServiceFactory.Get<IGeneratorFactory>()
        .CreateDataSourceViewGenerator(ds, model.GetCommandTimeout(), descriptions_);

      using (var tracker = ConnectionStringFacility.ProcessConnectionStringTokens(rdsv))
      {
        // Generation replaces rdsv, so the table found earlier is stale and has to be looked up
        // again before renaming.
        rdsv = (RelationalDataSourceView)generator_.GenerateUnits(rdsv, descriptions_);
        tracker.DataSourceView = rdsv;
      }

      // If the name of the column being inserted (friendlyName) already exists,
      // we should change it to some unique name (UNIQUEIDENTIFIER), and then rename the real name back.

      if (string.CompareOrdinal(inserted, friendlyName) != 0)
      {
        table = rdsv.Tables.Find(entity.Binding.Name);
        // The column keeps the Guid as its identifying name; only FriendlyName goes back to what
        // the caller asked for, so two columns can share a friendly name.
        table.Columns.Find(inserted).FriendlyName = friendlyName;
      }

      // Store updated Data Source View definition in the parameters storage.
      model.DataSourceView = rdsv;

      // Callers get the identifying name, which is the Guid string when the friendly name was
      // already taken.
      return inserted;
    }

    /// <summary>Deletes column and all constraints those reference to it.</summary>
    /// <param name="model">Semantic model with generated Data Source View.</param>
    /// <param name="entityId">The entity identifier.</param>
    /// <param name="columnName">The name of the column to be deleted.</param>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="model"/> is <c>null</c>.
    /// </exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="columnName"/> is <c>null</c> or <c>Empty</c>.
    /// </exception>
    public static void DeleteColumn(SemanticModel model, Guid entityId, string columnName)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      if (string.IsNullOrEmpty(columnName))
      {
        throw new ArgumentException("The column name should not be null or empty.", "columnName");
      }

      var rdsv = (RelationalDataSourceView)model.DataSourceView;
      var entity = model.FindItem<Entity>(entityId);
      var table = rdsv.Tables.Find(entity.Binding.Name);
      var column = table.Columns.Find(columnName);
      // An unknown column name is silently ignored.
      if (column != null)
      {
        // It's needed to remove constraints depended on the column
        var relatedConstraints = table.UniqueConstraints
          .Where(constraint => !constraint.IsPrimaryKey && constraint.Columns.Any(col => col.Equals(column)))
          .ToList();
        // Non-key unique constraints covering the column are dropped first so none of them is left
        // pointing at a removed column.
        foreach (var constr in relatedConstraints)
          table.Constraints.Remove(constr);

        // if the column isn't primary key, we can delete it
        if (table.UniqueConstraints.Count(constraint => constraint.IsPrimaryKey && constraint.Columns.Any(col => col.Equals(column))) == 0)
          table.Columns.Remove(column);
      }
    }

    private static IEnumerable<ColumnContract> GetDbColumns(DataSourceView dataSourceView, string tableName, SchemaFilter filter)
    {
      // Only the first schema item with a matching name is used; for a missing table the result is
      // an empty list.
      var table = dataSourceView.GetSchema(SchemaType.Schema, filter).OfType<TableItem>().FirstOrDefault(x => x.Name == tableName);
      if (table == null)
      {
        return new ColumnContract[0];
      }

      return table.Columns.Select(x => new ColumnContract
      {
        Name = x.Name,
        DbName = x.Name,
        IsExpression = false
      })
      .OrderBy(x => x.Name);
    }
  }

  /// <summary>
  ///   Represents a contract for the column data source.
  /// </summary>
  public class ColumnContract
  {
    /// <summary>Gets or sets the name of the column.</summary>
    public string Name { get; set; }

    /// <summary>Gets or sets the database name of the column.</summary>
    public string DbName { get; set; }
    /// <summary>Gets value indicating whether the column is expression.</summary>
    public bool IsExpression { get; internal set; }
  }
}
