/*
 * Abstract xUnit suite that checks one data provider's jobs, with subclasses supplying the
 * provider name, connection string and schema. Every test gets the provider's factory from
 * DataProviderRegistry.GetFactory and opens a connection with Open. Each test then checks one job:
 * connecting, querying through the wrapper command and reader, reading schema items, counting and
 * sampling rows, formatting dialect SQL, or narrowing schema reads with a filter. xUnit builds a
 * fresh instance for each test, so the constructor reruns SetupSql every time and each test starts
 * from the same three parent rows. Set-up statements go to the native connection through Execute,
 * while test queries go through the wrapper via Query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using Xunit;

namespace QuaveRen.Tests.DataModel
{
    /// <summary>
    /// The jobs of a data provider, each reached through DataProviderRegistry.GetFactory as the
    /// server reaches it, against the provider's server on 127.0.0.1 (tests/services start).
    /// </summary>
    public abstract class ProviderJobs
    {
        /// <summary>
        /// Key passed to DataProviderRegistry.GetFactory; the Factory property looks it up again on
        /// every access.
        /// </summary>
        protected abstract string ProviderName { get; }

        /// <summary>
        /// Passed unchanged to the factory's CreateConnection by Open.
        /// </summary>
        protected abstract string ConnectionString { get; }

        /// <summary>
        /// The schema the test tables are in.
        /// </summary>
        protected abstract string SchemaName { get; }

        /// <summary>
        /// False where the database has no schemas to filter by (SQLite).
        /// </summary>
        protected virtual bool FiltersBySchema => true;

        /// <summary>
        /// Drops come first and run in dependency order: the view before the table it selects from,
        /// and the child before the parent its foreign key references. The tests look these object
        /// names and the three inserted rows up directly, so an override must create the same
        /// objects and data.
        /// </summary>
        protected virtual IEnumerable<string> SetupSql => new[]
        {
            "DROP VIEW IF EXISTS dm_view",
            "DROP TABLE IF EXISTS dm_child",
            "DROP TABLE IF EXISTS dm_parent",
            "CREATE TABLE dm_parent (id INT PRIMARY KEY, name VARCHAR(20))",
            "CREATE TABLE dm_child (id INT PRIMARY KEY, parent_id INT, CONSTRAINT dm_fk FOREIGN KEY (parent_id) REFERENCES dm_parent (id))",
            "CREATE INDEX dm_child_ix ON dm_child (parent_id)",
            "CREATE VIEW dm_view AS SELECT id, name FROM dm_parent",
            "INSERT INTO dm_parent VALUES (1, 'one'), (2, 'two'), (3, 'three')"
        };

        /// <summary>
        /// What RunsCommandAndReadsRows selects and, row by row, expects back.
        /// </summary>
        protected virtual string SelectSql => "SELECT id, name FROM dm_parent ORDER BY id";

        /// <summary>
        /// Expected in the order SelectSql sorts by id; the numbers are compared after Normalize,
        /// so a provider returning long or short ids still matches 1, 2, 3.
        /// </summary>
        protected virtual object[][] SelectedRows => new[] { new object[] { 1, "one" }, new object[] { 2, "two" }, new object[] { 3, "three" } };

        /// <summary>
        /// Not cached: every use calls GetFactory again, so a test that creates several providers
        /// asks the registry each time.
        /// </summary>
        protected DataProviderFactory Factory => DataProviderRegistry.GetFactory(ProviderName);

        /// <summary>
        /// Runs once per test instance on a connection of its own, which is disposed before the
        /// test opens its connection.
        /// </summary>
        protected ProviderJobs()
        {
            using (var connection = Open())
            {
                // ToArray turns the sequence into the params array Execute takes.
                Execute(connection, SetupSql.ToArray());
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the provider's connection is not an
        /// IRelationalDbConnection. The returned connection is already open, and the caller owns
        /// and disposes it.
        /// </summary>
        protected IRelationalDbConnection Open()
        {
            var connection = (IRelationalDbConnection)Factory.CreateConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Runs set-up statements on the native connection (the wrapper has no ExecuteNonQuery).
        /// </summary>
        protected static void Execute(IRelationalDbConnection connection, params string[] statements)
        {
            // Each statement gets its own command, disposed after it runs, so a failing statement
            // stops the loop with later statements not run.
            foreach (var sql in statements)
            {
                using (var command = connection.UnderlayingConnection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs a query through the wrapper command and reader, as the server does.
        /// </summary>
        protected static List<object[]> Query(IDbConnection connection, string sql, string parameterName = null, object parameterValue = null)
        {
            // A parameter is added only when parameterName is not null; a name with a null value
            // still adds a parameter whose Value is null. All rows are read into memory before the
            // reader and command are disposed.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (parameterName != null)
                {
                    var parameter = command.CreateParameter();
                    parameter.Name = parameterName;
                    parameter.Value = parameterValue;
                    command.Parameters.Add(parameter);
                }
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        // One array per row holding GetValue for each column index, e.g.
                        // FieldCount 2 gives { GetValue(0), GetValue(1) }.
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
                    }
                    return rows;
                }
            }
        }

        /// <summary>
        /// Widens int, short and long to long, so 1 and 1L compare equal in Assert.Equal; strings,
        /// decimals and other types pass through unchanged, e.g. "one" stays "one".
        /// </summary>
        private static object Normalize(object value)
        {
            return value is int || value is long || value is short ? Convert.ToInt64(value) : value;
        }

        [Fact]
        public void OpensConnection()
        {
            using (var connection = Open())
            {
                // Both the reported state and a non-empty server version must come from the opened
                // wrapper.
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.False(string.IsNullOrEmpty(connection.ServerVersion));
            }
        }

        [Fact]
        public void RunsCommandAndReadsRows()
        {
            using (var connection = Open())
            {
                var rows = Query(connection, SelectSql);
                // Assert.Equal on nested sequences compares element by element, so both the row
                // count and every normalized value must match.
                Assert.Equal(SelectedRows.Select(r => r.Select(Normalize)), rows.Select(r => r.Select(Normalize)));
            }
        }

        [Fact]
        public void ReadsSchema()
        {
            using (var connection = Open())
            {
                // The Tables schema returns tables and views alike as TableItem; the IsType checks
                // tell a Table from a View.
                var names = connection.GetDataSourceSchema(SchemaType.Tables).OfType<TableItem>().ToList();
                Assert.IsType<Table>(names.Single(t => t.Name == "dm_parent"));
                Assert.IsType<View>(names.Single(t => t.Name == "dm_view"));

                var tables = connection.GetDataSourceSchema(SchemaType.TablesWithColumns).OfType<TableItem>().ToList();
                // The column order matters: id must come before name.
                Assert.Equal(new[] { "id", "name" }, tables.Single(t => t.Name == "dm_parent").Columns.Select(c => c.Name));

                // Single requires exactly one index of that name, and it must cover only parent_id
                // and not be a primary key.
                var index = connection.GetDataSourceSchema(SchemaType.Indexes).OfType<Index>().Single(i => i.Name == "dm_child_ix");
                Assert.Equal("parent_id", index.Columns.Single().Name);
                Assert.False(index.IsPrimaryKey);

                // Which end is Source differs from provider to provider.
                var relation = connection.GetDataSourceSchema(SchemaType.ForeignKeys).OfType<ForeignKey>()
                    .SelectMany(k => k.Relations).Single(r => r.Source.TableName == "dm_child" || r.Target.TableName == "dm_child");
                // Sorting the two "table.column" names makes the comparison hold whichever end the
                // provider reports as Source.
                Assert.Equal(new[] { "dm_child.parent_id", "dm_parent.id" },
                    new[] { relation.Source, relation.Target }.Select(c => c.TableName + "." + c.ColumnName).OrderBy(n => n));
            }
        }

        [Fact]
        public void CountsRowsAndSamples()
        {
            var statistics = Factory.CreateStatisticsProvider();
            var syntax = Factory.CreateSyntaxProvider();
            using (var connection = Open())
            {
                // GetTableRowCount returns an unsigned long, hence 3UL for the three inserted
                // rows.
                Assert.Equal(3UL, statistics.GetTableRowCount(connection, SchemaName, "dm_parent"));

                var table = string.Format(syntax.DelimitedIdentifierFormat, "dm_parent");
                // The sample fragment goes after FROM with alias "s": asking for 2 rows must count
                // 2, and -1 must cover all 3. Convert.ToInt64 absorbs each provider's own COUNT
                // result type.
                var sample = statistics.GetSampleFormat(connection.ServerVersion, table, "s", TableType.Table, 2);
                Assert.Equal(2L, Convert.ToInt64(Query(connection, "SELECT COUNT(*) FROM " + sample).Single()[0]));
                var all = statistics.GetSampleFormat(connection.ServerVersion, table, "s", TableType.Table, -1);
                Assert.Equal(3L, Convert.ToInt64(Query(connection, "SELECT COUNT(*) FROM " + all).Single()[0]));
            }
        }

        [Fact]
        public void FormatsAndRunsDialectSql()
        {
            var syntax = Factory.CreateSyntaxProvider();
            var functions = syntax.FunctionFormatter;
            // Format returns a sequence of literals; Single requires exactly one for a scalar
            // value.
            Func<DataType, object, string> literal = (type, value) => syntax.LiteralFormatter.Format(type, value).Single();
            Func<string, string> identifier = name => string.Format(syntax.DelimitedIdentifierFormat, name);
            // The same reference text is used inside the SQL and as the parameter name passed to
            // Query.
            var parameter = string.Format(syntax.ParameterReferenceFormat, "p");

            // Traced: 'one' concatenated with the literal "'s" and upper-cased gives "ONE'S",
            // which checks quote escaping; the year of the 2021 literal gives 2021; parameter p=5
            // plus 2 gives 7, aliased with a delimited name containing a space; id = 1 and TRUE =
            // TRUE leave one row.
            var sql = string.Format("SELECT {0}, {1}, {2} AS {3} FROM {4} WHERE {5} AND {6}",
                functions.FormatUpper(functions.FormatConcat(identifier("name"), literal(DataType.String, "'s"))),
                functions.FormatYear(literal(DataType.DateTime, new DateTime(2021, 3, 4, 5, 6, 7))),
                functions.FormatAdd(parameter, literal(DataType.Integer, 2)),
                identifier("Sum Of"),
                identifier("dm_parent"),
                functions.FormatEqualTo(identifier("id"), literal(DataType.Integer, 1)),
                functions.FormatEqualTo(syntax.TrueConstant, syntax.TrueConstant));

            using (var connection = Open())
            {
                var row = Query(connection, sql, parameter, 5).Single();
                Assert.Equal("ONE'S", row[0]);
                // Converted because providers return the year and the sum as different numeric
                // types.
                Assert.Equal(2021, Convert.ToInt32(row[1]));
                Assert.Equal(7, Convert.ToInt32(row[2]));
            }
        }

        [Fact]
        public void TruncAndDateDiffDropFractionsAndNestInExpressions()
        {
            var syntax = Factory.CreateSyntaxProvider();
            var functions = syntax.FunctionFormatter;
            // The date part goes in as a quoted string such as 'DAY', and both dates are formatted
            // as DateTime literals.
            Func<string, DateTime, DateTime, string> dateDiff = (part, start, end) => functions.FormatDateDiff("'" + part + "'",
                syntax.LiteralFormatter.Format(DataType.DateTime, start).Single(), syntax.LiteralFormatter.Format(DataType.DateTime, end).Single());
            DateTime january = new DateTime(2021, 1, 1), may = new DateTime(2021, 5, 1), later = new DateTime(2021, 5, 12, 13, 15, 0);
            // Trunc of 300.75 to 0 and 1 places gives 300 and 300.7; the last column multiplies a
            // MONTH difference of 4 by 2, giving 8, which shows that a date difference can nest
            // inside arithmetic.
            var sql = "SELECT " + string.Join(", ", functions.FormatTrunc("300.75", "0"), functions.FormatTrunc("300.75", "1"),
                dateDiff("DAY", may, later), dateDiff("WEEK", may, later), dateDiff("QUARTER", january, may),
                functions.FormatMultiply("2", dateDiff("MONTH", january, may)));

            // Every column is converted to decimal, so integer and decimal results from different
            // providers compare alike.
            using (var connection = Open())
            {
                // 11.55 days, 1.65 weeks and 4 months (1.33 quarters) count whole units only.
                Assert.Equal(new[] { 300m, 300.7m, 11m, 1m, 1m, 8m }, Query(connection, sql).Single().Select(Convert.ToDecimal));
            }
        }

        [Fact]
        public void LiteralsReadBackUnchanged()
        {
            // Quotes, backslashes and backticks are escaped the provider's way; bytes and dates
            // use its literal forms.
            var literals = Factory.CreateSyntaxProvider().LiteralFormatter;
            // Mixes a single quote, a backslash, backticks and double quotes in one value.
            var text = "O'Brien \\ `x` \"y\"";
            // Includes 0 and 255, the two ends of the byte range.
            var bytes = new byte[] { 0, 10, 255 };
            // The 890 milliseconds must survive the literal and the read back.
            var date = new DateTime(2021, 3, 4, 5, 6, 7, 890);
            // The test expects six columns: the array {4, 5} formats as two literals, and the null
            // string as one literal read back as DBNull.
            var sql = "SELECT " + string.Join(", ", literals.Format(DataType.String, text)
                .Concat(literals.Format(DataType.Binary, bytes))
                .Concat(literals.Format(DataType.DateTime, date))
                .Concat(literals.Format(DataType.Integer, new[] { 4, 5 }))
                .Concat(literals.Format(DataType.String, null)));

            using (var connection = Open())
            {
                var row = Query(connection, sql).Single();
                Assert.Equal(text, row[0]);
                Assert.Equal(bytes, row[1]);
                Assert.Equal(date, Convert.ToDateTime(row[2]));
                Assert.Equal(new[] { 4L, 5L }, new[] { row[3], row[4] }.Select(Convert.ToInt64));
                Assert.Equal(DBNull.Value, row[5]);
            }
        }

        [Fact]
        public void SchemaFilterNarrowsTheSchema()
        {
            using (var connection = Open())
            {
                // The filter takes a schema and a table name; Single requires that only dm_child
                // comes back.
                var filtered = connection.GetDataSourceSchema(SchemaType.Tables, new SchemaFilter(SchemaName, "dm_child"));
                Assert.Equal("dm_child", filtered.OfType<TableItem>().Single().Name);
                var indexes = connection.GetDataSourceSchema(SchemaType.Indexes, new SchemaFilter(SchemaName, "dm_child")).OfType<Index>();
                Assert.Contains(indexes, i => i.Name == "dm_child_ix");
                // No returned index may cover a column named name, which exists only in dm_parent.
                Assert.DoesNotContain(indexes, i => i.Columns.Any(c => c.Name == "name"));
                // Where this is false the unknown-schema check is skipped; otherwise a schema that
                // does not exist must give an empty result.
                if (FiltersBySchema)
                {
                    Assert.Empty(connection.GetDataSourceSchema(SchemaType.Tables, new SchemaFilter("dm_no_such_schema", null)));
                }
            }
        }
    }
}
