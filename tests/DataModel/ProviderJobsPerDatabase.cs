/*
 * Subclasses of ProviderJobs for individual databases. Each one names a registered provider, a
 * connection string and a schema, and adds tests for behaviour that differs on that database:
 * column type mapping, composite foreign keys, indexes and date functions. The SQLite variant uses
 * a file in the system temp folder. The PostgreSQL and MySQL variants expect servers on local
 * ports 54329 and 33069. Open, Execute, Query and Factory are inherited from the base class, which
 * also reads these overrides.
 */
using System;
using System.IO;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using Xunit;

namespace QuaveRen.Tests.DataModel
{
    public class SQLiteProviderJobs : ProviderJobs
    {
        /// <summary>
        /// The file name is fixed, so every run reuses the same database file; tests therefore drop
        /// their tables before creating them.
        /// </summary>
        private static readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), "quaveren-datamodel-tests.db");

        protected override string ProviderName => "SQLITE";

        protected override string ConnectionString => "Data Source=" + DatabaseFile;

        protected override string SchemaName => "main";

        protected override bool FiltersBySchema => false;

        [Fact]
        public void MapsColumnTypes()
        {
            using (var connection = Open())
            {
                // Dropping first lets repeated runs against the kept file start from the same
                // table.
                Execute(connection, "DROP TABLE IF EXISTS dm_types", "CREATE TABLE dm_types (b TINYINT, d DATETIME, x BLOB)");
                var columns = connection.GetDataSourceSchema(SchemaType.TablesWithColumns, new SchemaFilter(SchemaName, "dm_types"))
                    .OfType<Table>().Single().Columns.ToDictionary(c => c.Name, c => c.DataType);
                // Bytes widen to the next signed type, so every value still fits.
                Assert.Equal(typeof(short), columns["b"]);
                // DATETIME maps to DateTime, and BLOB maps to byte[] on the next line.
                Assert.Equal(typeof(DateTime), columns["d"]);
                Assert.Equal(typeof(byte[]), columns["x"]);
            }
        }

        [Fact]
        public void DateDiffFunctionCountsWholeUnits()
        {
            // Building the syntax provider registers DATEDIFF for the connections opened after it.
            var functions = Factory.CreateSyntaxProvider().FunctionFormatter;
            // Each argument is wrapped in single quotes, so the formatter receives SQL string
            // literals.
            Func<string, string, string, string> dateDiff = (part, start, end) => functions.FormatDateDiff("'" + part + "'", "'" + start + "'", "'" + end + "'");
            using (var connection = Open())
            {
                // All cases go into one SELECT, whose single row is compared column by column. The
                // year from 2020-06-15 to 2021-06-14 is one day short, giving 0; "yy" to
                // 2021-06-15 gives 1. The months from March 31 back to January 31 give -2. January
                // 1 to August 1 spans seven months, which is 2 whole quarters. 12:00 to 11:00 two
                // days later is 47 hours, which is 1 day. SQLite returns integers as Int64, hence
                // the L suffixes.
                var row = Query(connection, "SELECT " + string.Join(", ",
                    dateDiff("year", "2020-06-15", "2021-06-14"),
                    dateDiff("yy", "2020-06-15", "2021-06-15"),
                    dateDiff("month", "2021-03-31", "2021-01-31"),
                    dateDiff("q", "2021-01-01", "2021-08-01"),
                    dateDiff("day", "2021-01-01 12:00", "2021-01-03 11:00"),
                    "DATEDIFF('day', NULL, '2021-01-01')",
                    dateDiff("fortnight", "2021-01-01", "2021-02-01"))).Single();
                // NULL arguments give NULL; so does an unknown date part, whose error
                // System.Data.SQLite keeps inside the function call.
                Assert.Equal(new object[] { 0L, 1L, -2L, 2L, 1L, DBNull.Value, DBNull.Value }, row);
            }
        }
    }

    public class PostgreSqlProviderJobs : ProviderJobs
    {
        protected override string ProviderName => "POSTGRESQL";

        protected override string ConnectionString => "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=quaveren";

        protected override string SchemaName => "public";

        /// <summary>
        /// Geometric values come back as DBNull, network addresses as text.
        /// </summary>
        protected override string SelectSql => "SELECT id, name, inet '10.1.2.3', point(1, 2) FROM dm_parent WHERE id = 1";

        protected override object[][] SelectedRows => new[] { new object[] { 1, "one", "10.1.2.3", DBNull.Value } };

        [Fact]
        public void MapsColumnTypes()
        {
            using (var connection = Open())
            {
                // The point column p is the one expected to be dropped from the mapped columns.
                Execute(connection, "DROP TABLE IF EXISTS dm_types", "CREATE TABLE dm_types (u uuid, t interval, b bytea, p point, n int)");
                var columns = connection.GetDataSourceSchema(SchemaType.TablesWithColumns, new SchemaFilter(SchemaName, "dm_types"))
                    .OfType<Table>().Single().Columns.ToDictionary(c => c.Name, c => c.DataType);
                // Object-typed columns are dropped except Guid, TimeSpan and byte[].
                Assert.Equal(new[] { "u", "t", "b", "n" }, columns.Keys);
                Assert.Equal(new[] { typeof(Guid), typeof(TimeSpan), typeof(byte[]), typeof(int) }, columns.Values);
            }
        }

        [Fact]
        public void PairsTheColumnsOfACompositeForeignKey()
        {
            using (var connection = Open())
            {
                // The child is dropped first because its foreign key references dm_pair.
                Execute(connection, "DROP TABLE IF EXISTS dm_pair_child", "DROP TABLE IF EXISTS dm_pair",
                    "CREATE TABLE dm_pair (a INT, b INT, PRIMARY KEY (a, b))",
                    "CREATE TABLE dm_pair_child (x INT, y INT, CONSTRAINT dm_pair_fk FOREIGN KEY (x, y) REFERENCES dm_pair (a, b))");
                // No filter is given, so the key is picked out by its constraint name.
                var key = connection.GetDataSourceSchema(SchemaType.ForeignKeys).OfType<ForeignKey>().Single(k => k.Name == "dm_pair_fk");
                // Each relation pairs a source column with its target. The pairs are sorted
                // because their order is not asserted.
                Assert.Equal(new[] { "x=a", "y=b" }, key.Relations.Select(r => r.Source.ColumnName + "=" + r.Target.ColumnName).OrderBy(n => n));
            }
        }

        /// <summary>
        /// The amount a date add adds may be a column, not only an integer literal; quarters are
        /// three months each.
        /// </summary>
        [Fact]
        public void DateAddTakesTheAmountFromAColumn()
        {
            var syntax = Factory.CreateSyntaxProvider();
            // The date literal comes from the provider's own formatter, so the expression is valid
            // for this database.
            var date = syntax.LiteralFormatter.Format(DataType.DateTime, new DateTime(2021, 3, 4)).Single();
            var sql = string.Format("SELECT {0}, {1} FROM dm_parent WHERE id = 2",
                syntax.FunctionFormatter.FormatDateAdd("'DAY'", "id", date), syntax.FunctionFormatter.FormatDateAdd("'QUARTER'", "id", date));
            using (var connection = Open())
            {
                // Row 2's id is the amount. DAY adds 2 days, giving March 6. QUARTER adds 2
                // quarters, which is six months, giving September 4.
                Assert.Equal(new[] { new DateTime(2021, 3, 6), new DateTime(2021, 9, 4) }, Query(connection, sql).Single().Select(Convert.ToDateTime));
            }
        }
    }

    public class MySqlProviderJobs : ProviderJobs
    {
        protected override string ProviderName => "MYSQL";

        protected override string ConnectionString => "Server=127.0.0.1;Port=33069;Uid=quaveren;Pwd=quaveren;Database=quaveren;SslMode=Disabled";

        protected override string SchemaName => "quaveren";

        [Fact]
        public void MapsColumnTypes()
        {
            using (var connection = Open())
            {
                // TINYINT (-128..127) and TINYINT UNSIGNED (0..255) both map to short, INT
                // UNSIGNED up to 4294967295 maps to long, and DATETIME maps to DateTime.
                Execute(connection, "DROP TABLE IF EXISTS dm_types", "CREATE TABLE dm_types (s TINYINT, b TINYINT UNSIGNED, u INT UNSIGNED, d DATETIME)");
                var columns = connection.GetDataSourceSchema(SchemaType.TablesWithColumns, new SchemaFilter(SchemaName, "dm_types"))
                    .OfType<Table>().Single().Columns.ToDictionary(c => c.Name, c => c.DataType);
                // Unsigned types widen to the next signed type, so every value still fits.
                Assert.Equal(new[] { typeof(short), typeof(short), typeof(long), typeof(DateTime) }, columns.Values);
            }
        }

        [Fact]
        public void KeepsIndexesOfEachTableAndKeysOfAFilteredTable()
        {
            using (var connection = Open())
            {
                // dm_parent and dm_child both have a primary key named PRIMARY.
                Assert.True(connection.GetDataSourceSchema(SchemaType.Indexes).OfType<Index>().Count(i => i.Name == "PRIMARY") >= 2);
                var keys = connection.GetDataSourceSchema(SchemaType.ForeignKeys, new SchemaFilter(SchemaName, "dm_child")).OfType<ForeignKey>();
                // With the filter set to dm_child, only that table's single foreign key is
                // returned.
                Assert.Equal("dm_fk", keys.Single().Name);
            }
        }
    }
}
