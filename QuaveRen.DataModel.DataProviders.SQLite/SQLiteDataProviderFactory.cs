using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using System.Data.SQLite;

namespace QuaveRen.DataModel.DataProviders.SQLite
{
    /// <summary>Exposes provider specific definitions needed to manage a SQLite data source.</summary>
    public class SQLiteDataProviderFactory : DataProviderFactory
    {
        /// <summary>Gets the name of the data provider.</summary>
        public override string Name
        {
            // Identifies this provider among the data provider factories.
            get { return "SQLITE"; }
        }

        /// <summary>Creates a SQLiteSyntaxProvider class instance that exposes provider specific syntax definitions.</summary>
        /// <returns>A QuaveRen.DataModel.DataProviders.SQLite.SQLiteSyntaxProvider class instance that provides provider specific syntax definitions.</returns>
        public override SyntaxProvider CreateSyntaxProvider()
        {
            return new SqLiteSyntaxProvider();
        }

        /// <summary>Creates a SQLiteStatisticsProvider class instance that allows to generate collected bunch of statistic queries for a SQLite database.</summary>
        /// <returns>A QuaveRen.DataModel.DataProviders.SQLite.SQLiteStatisticsProvider class instance that provides statistic queries.</returns>
        public override StatisticsProvider CreateStatisticsProvider()
        {
            // The statistics provider is built on a fresh syntax provider from this factory, so
            // both emit the same SQLite dialect.
            return new SQLiteStatisticsProvider(CreateSyntaxProvider());
        }

        /// <summary>Creates a SQLiteSchemaProvider class instance that defines provider specific schema retrieval logic for SQLite.</summary>
        /// <returns>A QuaveRen.DataModel.DataProviders.SQLite.SQLiteSchemaProvider class instance that defines provider specific schema retrieval logic.</returns>
        public override SchemaProvider CreateSchemaProvider()
        {
            return new SQLiteSchemaProvider();
        }

        /// <summary>Creates an instance of the System.Data.Common.DbProviderFactory for a SQLite data source.</summary>
        /// <returns>A System.Data.Common.DbProviderFactory class instance for SQLite.</returns>
        public override DbProviderFactory CreateDbProviderFactory()
        {
            // Returns the shared System.Data.SQLite factory instance rather than creating a new
            // one, so connections and commands come from the ADO.NET provider.
            return SQLiteFactory.Instance;
        }
    }
}
