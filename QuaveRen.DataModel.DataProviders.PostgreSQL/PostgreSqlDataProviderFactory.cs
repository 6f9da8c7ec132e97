/*
 * Exposes the PostgreSQL back end as a DataProviderFactory under the name "POSTGRESQL", building
 * its syntax, statistics and schema providers and wrapping Npgsql readers. Each Create call here
 * builds a new object, except CreateDbProviderFactory, which returns the shared
 * NpgsqlFactory.Instance.
 */
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using Npgsql;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    public class PostgreSqlDataProviderFactory : DataProviderFactory
    {
        public override string Name => "POSTGRESQL";

        public override SyntaxProvider CreateSyntaxProvider()
        {
            return new PostgreSqlSyntaxProvider();
        }

        public override StatisticsProvider CreateStatisticsProvider()
        {
            return new PostgreSqlStatisticsProvider(CreateSyntaxProvider());
        }

        public override SchemaProvider CreateSchemaProvider()
        {
            return new PostgreSqlSchemaProvider();
        }

        public override DbProviderFactory CreateDbProviderFactory()
        {
            return NpgsqlFactory.Instance;
        }

        public override IDataReader CreateDataReader(System.Data.IDataReader nativeReader)
        {
            // The wrapper gets its own schema provider, which its GetSchema and any nested GetData
            // readers then reuse.
            return new PostgreSqlDataReader(nativeReader, CreateSchemaProvider());
        }
    }
}
