/*
 * Adds rule tests to the SQLite class, so they run on its per-process database file and start from
 * the constructor's customer and order tables. They check four things: table names and bindings
 * print and parse to the same text; regenerating a view keeps a friendly name and an added column;
 * a many-to-many finder hides a link table; and generating units for one column adds a new
 * attribute without touching the existing ones.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Runner.Executing.SemanticModeling;
using Xunit;

namespace QuaveRen.Tests.Relational
{
    /// <summary>
    /// The rules the jobs rest on: table names and bindings, regenerating a view, generating
    /// units of a model.
    /// </summary>
    public partial class SQLiteRelationalJobs
    {
        [Fact]
        public void TableNamesAndBindingsShareOneTextForm()
        {
            var provider = new RelationalDataSourceViewProvider();
            Assert.Equal("dbo.Orders", provider.CreateTableBinding("Orders", "dbo").Name);
            Assert.Equal("Orders", provider.CreateTableBinding("Orders", null).Name);
            // Dots and brackets in schema or table, and an empty schema, must parse back to an
            // equal name and print the same as a binding built from the parsed parts.
            foreach (var name in new[] { new DbTableName("my.schema", "a]b"), new DbTableName("x", "[odd].name"), new DbTableName("", "v1.2") })
            {
                var parsed = DbTableName.ParseFromBinding(name.ToString());
                Assert.Equal(name, parsed);
                Assert.Equal(name.ToString(), provider.CreateTableBinding(parsed.TableName, parsed.SchemaName).Name);
            }

            // A schema containing a dot is bracketed, while the "]" inside the table name stays as
            // it is.
            Assert.Equal("[my.schema].a]b", new DbTableName("my.schema", "a]b").ToString());
        }

        [Fact]
        public void RegenerationKeepsWhatTheViewAddedToATable()
        {
            var view = GenerateView();
            var order = view.Tables.Find("rp_order");
            order.FriendlyName = "Orders";
            var generator = new RelationalDataSourceViewProvider().CreateDataSourceViewGenerator(ProviderName);
            // double_amount is computed as amount * 2 on rp_order before regenerating.
            generator.GenerateUnits(view, new LogicalColumnDescription("DataSource", order, "double_amount", "amount * 2", "Twice"));

            // Regenerate replaces the table object but keeps the friendly name and the added
            // column, and repoints the relation at the new table and its customer_id column.
            generator.Regenerate(view);

            var regenerated = view.Tables.Find("rp_order");
            Assert.NotSame(order, regenerated);
            Assert.Equal("Orders", regenerated.FriendlyName);
            Assert.Same(regenerated, view.Relations.Single().SourceTable);
            Assert.Same(regenerated.Columns.Find("customer_id"), view.Relations.Single().SourceColumns.Single());
            var rows = new List<decimal>();
            using (var reader = view.GetTableData(regenerated, null, GetDataBehavior.Sample, null))
            {
                while (reader.Read())
                {
                    rows.Add(System.Convert.ToDecimal(reader.GetValue(reader.GetOrdinal("double_amount"))));
                }
            }

            // Each amount doubled, in row order: 10.50 gives 21, 20.25 gives 40.5, 7.00 gives 14.
            Assert.Equal(new[] { 21m, 40.5m, 14m }, rows);
        }

        /// <summary>
        /// As the runner generates a model: a link table whose columns all belong to foreign keys
        /// is hidden and collapsed in the roles through it.
        /// </summary>
        [Fact]
        public void GenerationHidesAManyToManyLinkTable()
        {
            // Both columns of rp_link reference other tables and together form its key; the next
            // test's constructor drops it again.
            Execute(new[] { "CREATE TABLE rp_link (customer_id INT NOT NULL REFERENCES rp_customer (id), order_id INT NOT NULL REFERENCES rp_order (id), PRIMARY KEY (customer_id, order_id))" });
            var view = DataSourceViewManager.GenerateDataSourceView(new RelationalDataSource("DataSource", ProviderName, ConnectionString), null,
                update: true, loadRelations: true, unitNames: new[] { "rp_customer", "rp_order", "rp_link" });

            // The finder joins the generation rules through the callback; without it no entity
            // would be hidden.
            var model = SemanticModelManager.Generate(view, x => x.Add(new ManyToManyTableFinder()));

            var link = model.Entities.Single(x => x.Binding.Name == "rp_link");
            Assert.True(link.Hidden);
            Assert.Equal(true, link.CustomProperties.Find("CollapseInRoles").Value);
            // rp_link is the only entity hidden.
            Assert.DoesNotContain(model.Entities, x => x.Hidden && x != link);
        }

        [Fact]
        public void GeneratingUnitsLeavesTheRestOfTheModelAlone()
        {
            var model = SemanticModelManager.Generate(GenerateView(), null);
            var orders = model.Entities.Single(x => x.Name == "Rp Order");
            var ordered = orders.Attributes.Single(x => x.Name == "Ordered");
            ordered.Variations.Clear();
            var provider = new RelationalDataSourceViewProvider();

            // The existing attribute's variations were cleared first, so it shows whether
            // GenerateUnits touched it. Instead, a new attribute named "Ordered 2" is added on the
            // same column, with five variations of its own named after it.
            provider.CreateSemanticModelGenerator().GenerateUnits(model, new AttributeDescription(orders, provider.CreateColumnBinding("ordered")));

            Assert.Empty(ordered.Variations);
            var added = orders.Attributes.Single(x => x.Name == "Ordered 2");
            Assert.Equal("ordered", added.Binding.Name);
            Assert.Equal(new[] { "Ordered 2 Year", "Ordered 2 Quarter", "Ordered 2 Month", "Ordered 2 Month Name", "Ordered 2 Date" }, added.Variations.Select(x => x.Name));
        }
    }
}
