/*
 * Tests the relational provider end to end against a live database: the constructor rebuilds a
 * customer table and an order table holding three rows each, and the tests turn them into a data
 * source view and a semantic model, then check the columns, keys, relation, statistics and
 * generated names. Subclasses supply the provider name, connection string and schema. Their schema
 * statements run before the table statements in the constructor and after the test in Dispose.
 * Execute opens its own connection on each call. GenerateView reads back only the two tables the
 * constructor made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using Xunit;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Tests.Relational
{
    /// <summary>
    /// The jobs of the relational provider against a live database reached through the data
    /// provider registry: a customer table and an order table with a foreign key to it.
    /// </summary>
    public abstract class RelationalJobs : IDisposable
    {
        protected abstract string ProviderName { get; }

        protected abstract string ConnectionString { get; }

        /// <summary>
        /// The schema of the test tables; one per test process, so that test runs side by side
        /// do not meet.
        /// </summary>
        protected abstract string SchemaName { get; }

        /// <summary>
        /// Empty by default, so a subclass that needs no schema of its own runs only the table
        /// statements.
        /// </summary>
        protected virtual string[] CreateSchemaSql => new string[0];

        /// <summary>
        /// With the empty default nothing is dropped after a test; the tables stay behind until the
        /// next constructor drops and remakes them.
        /// </summary>
        protected virtual string[] DropSchemaSql => new string[0];

        protected RelationalJobs()
        {
            // xUnit builds a new instance for each test, so every test starts from the same three
            // customers and three orders. The drops run child first: rp_link (which a SQLite test
            // creates referencing both tables), then rp_order (which references rp_customer), so
            // no table is dropped while another still refers to it. Reading the overridden
            // properties from this base constructor works because every override shown computes
            // its value without instance fields.
            Execute(CreateSchemaSql.Concat(new[]
            {
                "DROP TABLE IF EXISTS " + Name("rp_link"),
                "DROP TABLE IF EXISTS " + Name("rp_order"),
                "DROP TABLE IF EXISTS " + Name("rp_customer"),
                "CREATE TABLE " + Name("rp_customer") + " (id INT PRIMARY KEY, name VARCHAR(40) NOT NULL, city VARCHAR(20))",
                "CREATE TABLE " + Name("rp_order") + " (id INT PRIMARY KEY, customer_id INT NOT NULL, ordered TIMESTAMP, amount DECIMAL(10,2), " +
                    "CONSTRAINT rp_order_customer FOREIGN KEY (customer_id) REFERENCES " + Name("rp_customer") + " (id))",
                "INSERT INTO " + Name("rp_customer") + " VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Oslo'), (3, 'Cy', NULL)",
                "INSERT INTO " + Name("rp_order") + " VALUES (1, 1, '2021-03-04 10:00:00', 10.50), (2, 1, '2021-04-05 11:00:00', 20.25), (3, 2, '2021-05-06 12:00:00', 7.00)"
            }));
        }

        public void Dispose()
        {
            // For the PostgreSQL subclass this drops the whole schema together with its tables.
            Execute(DropSchemaSql);
        }

        /// <summary>
        /// Gives the table name qualified by SchemaName in DbTableName's text form, the form used
        /// below as view unit names.
        /// </summary>
        protected string Name(string table)
        {
            return new DbTableName(SchemaName, table).ToString();
        }

        protected void Execute(IEnumerable<string> statements)
        {
            // A fresh connection for each call, disposed by the using block; each statement goes
            // as raw command text through the underlying ADO.NET connection.
            using (var connection = (IRelationalDbConnection)DataProviderRegistry.GetFactory(ProviderName).CreateConnection(ConnectionString))
            {
                connection.Open();
                // Statements run in the given order with no transaction around them; an exception
                // from one stops the loop, and the later statements never run.
                foreach (var sql in statements)
                {
                    using (var command = connection.UnderlayingConnection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        protected RelationalDataSourceView GenerateView()
        {
            var dataSource = new RelationalDataSource("DataSource", ProviderName, ConnectionString);
            // unitNames limits the view to the two constructor tables, which the Tables.Count
            // check below relies on; loadRelations turns the foreign key into a view relation.
            return DataSourceViewManager.GenerateDataSourceView(dataSource, null, update: true, loadRelations: true,
                unitNames: new[] { Name("rp_customer"), Name("rp_order") });
        }

        [Fact]
        public void GeneratesViewAndModelFromDatabase()
        {
            var view = GenerateView();

            // Find takes the bare table name plus the schema, so the PostgreSQL schema is matched
            // here, while SQLite passes an empty one.
            var customer = view.Tables.Find("rp_customer", SchemaName);
            var order = view.Tables.Find("rp_order", SchemaName);
            Assert.Equal(2, view.Tables.Count);
            // Columns keep their declared order; TIMESTAMP comes back as DateTime and
            // DECIMAL(10,2) as decimal.
            Assert.Equal(new[] { "id", "customer_id", "ordered", "amount" }, order.Columns.Select(x => x.Name));
            Assert.Equal(typeof(DateTime), order.Columns.Find("ordered").Type);
            Assert.Equal(typeof(decimal), order.Columns.Find("amount").Type);
            Assert.Equal("id", customer.PrimaryKey.Columns.Single().Name);
            var foreignKey = order.ForeignKeyConstraints.Single();
            // The foreign key points at the very primary key object of rp_customer, hence
            // Assert.Same rather than Equal.
            Assert.Same(customer.PrimaryKey, foreignKey.UniqueConstraint);
            var relation = view.Relations.Single();
            Assert.Same(order.Columns.Find("customer_id"), relation.SourceColumns.Single());
            Assert.Same(customer.Columns.Find("id"), relation.DestinationColumns.Single());
            // The statistics follow from the rows: 3 rows; Ann, Bob and Cy are all distinct, so
            // name uniqueness is 1; city holds Oslo twice and one NULL, so its distinct count is
            // 1, with the NULL not counted; the name width is 3, the length of Ann and Bob.
            Assert.Equal(3UL, customer.StatisticalProperties[TableStatisticsProvider.RowCount]);
            Assert.Equal(1d, customer.Columns.Find("name").StatisticalProperties[ColumnUniquenessStatisticsProvider.Uniqueness]);
            Assert.Equal(1UL, customer.Columns.Find("city").StatisticalProperties[ColumnUniquenessStatisticsProvider.DistinctCount]);
            Assert.Equal(3, customer.Columns.Find("name").StatisticalProperties[ColumnWidthStatisticsProvider.Width]);

            var model = SemanticModelManager.Generate(view, null);

            // Entities are matched to tables through their binding name, which equals the view
            // table's name.
            var customers = model.Entities.Single(x => x.Binding.Name == customer.Name);
            var orders = model.Entities.Single(x => x.Binding.Name == order.Name);
            // Names come from the table and column names with underscores as spaces and each word
            // capitalized, so rp_customer gives Rp Customer; the trailing "#Rp Orders" attribute
            // is named from "#" and the plural of the entity name.
            Assert.Equal(new[] { "Rp Customer", "Rp Order" }, new[] { customers.Name, orders.Name });
            Assert.Equal(new[] { "Id", "Customer Id", "Ordered", "Amount", "#Rp Orders" }, orders.Attributes.Select(x => x.Name));
            // The key column Id and the foreign key column Customer Id are hidden.
            Assert.True(orders.Attributes[0].Hidden && orders.Attributes[1].Hidden);
            Assert.Equal("N2", orders.Attributes.Single(x => x.Name == "Amount").Format);
            // RelationalRules lists these five variations by name: Year, Quarter, Month, Month
            // Name and Date.
            Assert.Equal(5, orders.Attributes.Single(x => x.Name == "Ordered").Variations.Count);
            Assert.Equal("Id", orders.IdentifyingAttributes.Single().Attribute.Name);
            var toCustomer = orders.Roles.Single();
            // customer_id is NOT NULL, so each order has exactly one customer (One), while a
            // customer may have none or many orders (OptionalMany). The one-side role takes the
            // entity name and the many-side role takes its plural.
            Assert.Equal(Cardinality.One, toCustomer.Cardinality);
            Assert.Same(customers, toCustomer.RelatedEntity);
            Assert.Equal("Rp Customer", toCustomer.Name);
            Assert.Equal(Cardinality.OptionalMany, customers.Roles.Single().Cardinality);
            Assert.Equal("Rp Orders", customers.Roles.Single().Name);
        }
    }

    public partial class SQLiteRelationalJobs : RelationalJobs
    {
        /// <summary>
        /// Static and named by process id: every test in one process shares this file, and
        /// processes running side by side use different files.
        /// </summary>
        private static readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), "quaveren-relational-tests-" + Process.GetCurrentProcess().Id + ".db");

        protected override string ProviderName => "SQLITE";

        protected override string ConnectionString => "Data Source=" + DatabaseFile;

        /// <summary>
        /// An empty schema, so the tests in this class find tables by bare names such as rp_order.
        /// </summary>
        protected override string SchemaName => "";

        [Fact]
        public void SavesAndLoadsModelWithItsView()
        {
            var view = GenerateView();
            var generator = new RelationalDataSourceViewProvider().CreateDataSourceViewGenerator(ProviderName);
            // Adds big_orders, a logical table defined by a query over rp_order, so the saved view
            // also holds a query-backed table.
            generator.GenerateUnits(view, new LogicalTableDescription("DataSource", "big_orders", "", "SELECT * FROM rp_order WHERE amount > 10", "Large orders"));
            var model = SemanticModelManager.Generate(view, null);
            var customers = model.Entities.Single(x => x.Name == "Rp Customer");
            // A hand-added parameter, to check that entity parameters survive saving and loading.
            customers.Parameters.Add(new EntityParameter { Name = "City", Type = DataType.String, Prompt = "City?" });
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), "quaveren-relational-model-" + Process.GetCurrentProcess().Id + ".xml"));
            new SemanticModelDefinition(model).Save(file);
            // Perspectives are made only by reading them (their constructors are internal).
            File.WriteAllText(file.FullName, File.ReadAllText(file.FullName).Replace("</Entities>",
                "</Entities><Perspectives><Perspective ID=\"G" + Guid.NewGuid() + "\"><Name>Sales</Name><ModelItems><ModelItemID>G" + customers.Id + "</ModelItemID></ModelItems></Perspective></Perspectives>"));

            // Reading the file rebuilds both the model and its data source view, including the
            // spliced perspective.
            var loaded = new SemanticModelDefinition(file).Model;

            var loadedView = (RelationalDataSourceView)loaded.DataSourceView;
            Assert.Equal(ConnectionString, loadedView.DataSources.Single().ConnectionString);
            // Tables are compared by name and by each column's name and type, in order, big_orders
            // included.
            Assert.Equal(view.Tables.Select(x => x.Name + ":" + string.Join(",", x.Columns.Select(c => c.Name + " " + c.Type.Name))),
                loadedView.Tables.Select(x => x.Name + ":" + string.Join(",", x.Columns.Select(c => c.Name + " " + c.Type.Name))));
            Assert.Equal("SELECT * FROM rp_order WHERE amount > 10", ((LogicalTable)loadedView.Tables.Find("big_orders")).QueryText);
            var order = loadedView.Tables.Find("rp_order");
            // After loading, the foreign key, the relation and the statistics are tied to the
            // loaded table objects.
            Assert.Same(loadedView.Tables.Find("rp_customer").PrimaryKey, order.ForeignKeyConstraints.Single().UniqueConstraint);
            Assert.Same(order, loadedView.Relations.Single().SourceTable);
            Assert.Equal(3UL, order.StatisticalProperties[TableStatisticsProvider.RowCount]);
            Assert.Equal(model.Entities.Select(x => x.Name + ":" + string.Join(",", x.Fields.Select(f => f.Name))),
                loaded.Entities.Select(x => x.Name + ":" + string.Join(",", x.Fields.Select(f => f.Name))));
            var loadedCustomers = loaded.Entities.Single(x => x.Name == "Rp Customer");
            Assert.Equal("Rp Order", loadedCustomers.Roles.Single().RelatedEntity.Name);
            // The perspective's ModelItemID resolves to the loaded customer entity itself.
            Assert.Same(loadedCustomers, loaded.Perspectives.Single().Items.Single().Item);
            Assert.Equal("City?", loadedCustomers.Parameters.Single().Prompt);
            // Saving the loaded model, then loading and saving that again, must give identical
            // text: once the model has been read, its written form is stable.
            new SemanticModelDefinition(loaded).Save(file);
            var written = File.ReadAllText(file.FullName);
            new SemanticModelDefinition(new SemanticModelDefinition(file).Model).Save(file);
            Assert.Equal(written, File.ReadAllText(file.FullName));

            // A relation naming a table the view lacks is refused with the reader's message.
            File.WriteAllText(file.FullName, written.Replace("DestinationTable=\"rp_customer\"", "DestinationTable=\"rp_nowhere\""));
            // The SerializationException wraps the reader's error, so the message is checked on
            // InnerException, by its start only.
            var error = Assert.Throws<SerializationException>(() => new SemanticModelDefinition(file));
            Assert.StartsWith("The data source view has no table 'rp_nowhere'.", error.InnerException.Message);
        }

        [Fact]
        public void CompilesModelAndReportsUnresolvedBindings()
        {
            // A freshly generated model compiles with no errors, and compiling the same model a
            // second time still gives none.
            var model = SemanticModelManager.Generate(GenerateView(), null);
            var provider = new RelationalDataSourceViewProvider();
            Assert.True(provider.Compile(model).IsSuccessful);
            Assert.Empty(provider.Compile(model).Errors);

            var orders = model.Entities.Single(x => x.Name == "Rp Order");
            var customers = model.Entities.Single(x => x.Name == "Rp Customer");
            // Three bindings are broken: the order entity names a missing table, City names a
            // missing column, and the customer role keeps its relation name but is set to the
            // Target end.
            orders.Binding = new TableBinding("rp_nowhere");
            customers.Attributes.Single(x => x.Name == "City").Binding = new ColumnBinding("town");
            var role = customers.Roles.Single();
            role.Binding = provider.CreateRelationBinding(role.Binding.Name, RelationEnd.Target);

            var result = provider.Compile(model);

            Assert.False(result.IsSuccessful);
            // The assertion fixes this order: attribute, then role, then entity. The Replace makes
            // the first expected text "Invalid attribute binding. (Rp Customer.City: Column
            // 'town')".
            Assert.Equal(new[]
            {
                "Invalid entity binding. (Rp Customer.City: Column 'town')".Replace("entity", "attribute"),
                "Invalid role binding. (Rp Customer.Rp Orders: Relation '" + role.Binding.Name + "')",
                "Invalid entity binding. (Rp Order: Table 'rp_nowhere')",
            }, result.Errors.Select(x => x.Message));
            Assert.All(result.Errors, x => Assert.Equal(ErrorLevel.Error, x.Level));
        }
    }

    public class PostgreSqlRelationalJobs : RelationalJobs
    {
        /// <summary>
        /// This class runs only the base class's test; the other tests belong to the SQLite class.
        /// </summary>
        protected override string ProviderName => "POSTGRESQL";

        protected override string ConnectionString => "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=quaveren";

        /// <summary>
        /// The process id in the schema name keeps test runs side by side apart.
        /// </summary>
        protected override string SchemaName => "rp_" + Process.GetCurrentProcess().Id;

        /// <summary>
        /// The schema is dropped with CASCADE and then made again before every test, so tables left
        /// by an earlier failed run go with it.
        /// </summary>
        protected override string[] CreateSchemaSql => new[] { "DROP SCHEMA IF EXISTS " + SchemaName + " CASCADE", "CREATE SCHEMA " + SchemaName };

        protected override string[] DropSchemaSql => new[] { "DROP SCHEMA " + SchemaName + " CASCADE" };
    }
}
