/*
 * Base class for a database plug-in. Subclasses supply a name and the provider-specific syntax,
 * statistics, schema and ADO.NET factories. The virtual methods wrap ADO.NET connections,
 * parameters and readers in this library's own types, and pass this factory along so that commands
 * and readers can call back into it.
 */
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public abstract class DataProviderFactory
  {
    public abstract string Name { get; }

    public abstract SyntaxProvider CreateSyntaxProvider();

    public abstract StatisticsProvider CreateStatisticsProvider();

    public abstract SchemaProvider CreateSchemaProvider();

    public abstract DbProviderFactory CreateDbProviderFactory();

    public virtual IDbConnection CreateConnection(string connectionString)
    {
      var connection = CreateDbProviderFactory().CreateConnection();
      // Throws when the ADO.NET factory yields no connection object.
      if (connection == null) { throw new System.InvalidOperationException(); }
      connection.ConnectionString = connectionString;
      return new DbConnection(connection, this);
    }

    public virtual IRelationalDataParameter CreateParameter()
    {
      DbParameter parameter = CreateDbProviderFactory().CreateParameter();
      return new DataParameter(parameter);
    }

    public virtual IDataReader CreateDataReader(System.Data.IDataReader nativeReader)
    {
      return new DataReader(nativeReader, CreateSchemaProvider());
    }
  }
}
