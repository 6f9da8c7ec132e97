/*
 * Seeds the tables the model-screen tests use and builds a model file from them. CreateTables
 * drops and recreates three small tables, with two rows each, in both a PostgreSQL and a MariaDB
 * database. It does this at most once per process, under a lock. ModelFile calls CreateTables
 * first, so the tables exist before it generates a semantic model from two of the PostgreSQL
 * tables. It returns that model both as saved bytes and as an object.
 */
using System.IO;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.Tests.Models
{
    /// <summary>
    /// The tables of the model screens' tests (mt_customer, mt_order with a foreign key, mt_product)
    /// in the test PostgreSQL and MariaDB databases, and model files generated from them.
    /// </summary>
    internal static class ModelData
    {
        /// <summary>
        /// These strings carry no provider prefix; where a data source needs one, callers prepend
        /// "provider=POSTGRESQL;".
        /// </summary>
        public const string PostgreSql = "server=127.0.0.1;port=54329;database=quaveren;user id=quaveren;password=quaveren;";
        public const string MariaDb = "data source=127.0.0.1;port=33069;database=quaveren;user id=quaveren;password=quaveren;";

        /// <summary>
        /// Sync guards _created, so test classes running at once cannot drop tables while another
        /// class is still filling them.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _created;

        public static void CreateTables()
        {
            lock (Sync)
            {
                if (_created)
                    return;
                // PostgreSQL first, then MariaDB. _created is set only after both succeed, so if
                // either throws the next call redoes both.
                Execute("POSTGRESQL", PostgreSql, "public");
                Execute("MYSQL", MariaDb, "quaveren");
                _created = true;
            }
        }

        private static void Execute(string provider, string connectionString, string schema)
        {
            // Looks up the provider's factory by name and casts the connection, so the underlying
            // ADO.NET connection can run plain SQL.
            using (var connection = (IRelationalDbConnection)DataProviderRegistry.GetFactory(provider).CreateConnection(connectionString))
            {
                connection.Open();
                // Order matters. mt_order is dropped before mt_customer because its foreign key
                // references mt_customer, and customers are inserted before the orders that point
                // at them.
                foreach (var sql in new[]
                {
                    "drop table if exists mt_order", "drop table if exists mt_customer", "drop table if exists mt_product",
                    "create table mt_customer (id integer primary key, name varchar(50) not null, city varchar(40))",
                    "create table mt_order (id integer primary key, customer_id integer not null references mt_customer(id), product_id integer, amount decimal(10,2), ordered date)",
                    "create table mt_product (id integer primary key, title varchar(40), price decimal(8,2))",
                    "insert into mt_customer values (1, 'Ann', 'Oslo'), (2, 'Bob', 'Rome')",
                    "insert into mt_order values (1, 1, 1, 10.5, '2024-01-02'), (2, 2, 2, 7.25, '2024-03-04')",
                    "insert into mt_product values (1, 'Pen', 1.5), (2, 'Book', 12)"
                })
                {
                    // Each statement runs as its own command with no result read.
                    using (var command = connection.UnderlayingConnection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>A model of mt_customer and mt_order of PostgreSQL, as a model file.</summary>
        public static byte[] ModelFile(out SemanticModel model)
        {
            CreateTables();
            // Only mt_customer and mt_order go into the view, so the model holds those two
            // entities and their relation. mt_product stays out, so the editor tests can add it as
            // a new entity.
            var view = DataSourceViewManager.GenerateDataSourceView(new RelationalDataSource("DataSource", "POSTGRESQL", "provider=POSTGRESQL;" + PostgreSql),
                null, true, true, "public.mt_customer", "public.mt_order");
            // The generated model is handed back through the out parameter, so tests can compare
            // its Id with what the store holds.
            model = SemanticModelManager.Generate(view, null);
            using (var stream = new MemoryStream())
            {
                // Saved to memory so the bytes can be uploaded like a .datamodel file.
                new SemanticModelDefinition(model).Save(stream);
                return stream.ToArray();
            }
        }
    }
}
