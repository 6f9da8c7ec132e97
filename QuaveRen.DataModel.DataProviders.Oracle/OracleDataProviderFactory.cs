/*
 * Supplies the Oracle versions of everything the data model asks a provider for: SQL syntax,
 * statistics, schema reading, the System.Data.OracleClient ADO.NET factory and a reader wrapper.
 * Each Create call builds a new object, and the statistics provider gets its own new syntax
 * provider.
 */
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	public class OracleDataProviderFactory : DataProviderFactory
	{
		public override string Name
		{
			get { return "ORACLE"; }
		}

		public override SyntaxProvider CreateSyntaxProvider()
		{
			return new OracleSyntaxProvider();
		}

		public override StatisticsProvider CreateStatisticsProvider()
		{
			return new OracleStatisticsProvider(CreateSyntaxProvider());
		}

		public override SchemaProvider CreateSchemaProvider()
		{
			return new OracleSchemaProvider();
		}

		public override DbProviderFactory CreateDbProviderFactory()
		{
			return OracleClientFactory.Instance;
		}

		public override QuaveRen.DataModel.SemanticModeling.Data.IDataReader CreateDataReader(System.Data.IDataReader nativeReader)
		{
			// The native reader must be a System.Data.OracleClient reader, or this cast throws
			// InvalidCastException. The wrapper gets a new schema provider.
			return new OracleDataReader((System.Data.OracleClient.OracleDataReader)nativeReader, CreateSchemaProvider());
		}
	}
}
