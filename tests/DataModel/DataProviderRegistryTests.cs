using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using Xunit;

namespace QuaveRen.Tests.DataModel
{
    public class DataProviderRegistryTests
    {
        /// <summary>
        /// The registry scans the DataProviders folder beside this assembly's folder (its default
        /// path "..\DataProviders") and registers every provider plug-in it finds there.
        /// </summary>
        [Fact]
        public void FindsEveryProviderInTheDataProvidersFolder()
        {
            var factories = DataProviderRegistry.GetRegisteredProviderFactories();

            Assert.Equal(new[] { "MYSQL", "ORACLE", "POSTGRESQL", "SQLCLIENT", "SQLITE" }, factories.Keys.OrderBy(k => k));
            Assert.Same(factories["SQLITE"], DataProviderRegistry.GetFactory("sqlite"));
            Assert.Throws<Exception>(() => DataProviderRegistry.GetFactory("DM_NO_SUCH_PROVIDER"));
        }

        /// <summary>
        /// A thread that comes while the first caller fills the registry finds it filled: the
        /// dictionary is published only when complete.
        /// </summary>
        [Fact]
        public void ACallDuringTheFirstFillFindsTheProvider()
        {
            var field = typeof(DataProviderRegistry).GetField("_registeredFactories", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, null);
            var first = Task.Run(() => DataProviderRegistry.GetFactory("SQLITE"));
            while (field.GetValue(null) == null && !first.IsCompleted) { }
            Assert.Same(DataProviderRegistry.GetFactory("SQLITE"), first.Result);
        }

        /// <summary>
        /// No Oracle or SQL Server runs here: their registered factories format literals only,
        /// never open a connection.
        /// </summary>
        [Fact]
        public void OracleAndSqlServerFormatLiteralsTheirWay()
        {
            var date = new DateTime(2021, 3, 4, 5, 6, 7, 998);
            Assert.Equal("to_timestamp('2021-03-04 05:06:07.998', 'YYYY-MM-DD HH24:MI:SS.FF3')",
                DataProviderRegistry.GetFactory("ORACLE").CreateSyntaxProvider().LiteralFormatter.Format(DataType.DateTime, date).Single());

            // SQL Server datetime steps are 1/300 s, so .998 is written as .997; integers out of
            // the int range get a cast.
            var sqlServer = DataProviderRegistry.GetFactory("SQLCLIENT").CreateSyntaxProvider().LiteralFormatter;
            Assert.Equal("'2021-03-04 05:06:07.997'", sqlServer.Format(DataType.DateTime, date).Single());
            Assert.Equal(new[] { "7", "CAST(3000000000 AS BIGINT)" }, sqlServer.Format(DataType.Integer, new object[] { 7, 3000000000L }));
        }

        /// <summary>
        /// Oracle's day of week counts from the Monday of the ISO week, which no NLS territory
        /// moves: Monday 1 to Sunday 7, as the other providers give.
        /// </summary>
        [Fact]
        public void OracleDayOfWeekDoesNotDependOnTheTerritory()
        {
            Assert.Equal("(TRUNC(d) - TRUNC(d, 'IW') + 1)",
                DataProviderRegistry.GetFactory("ORACLE").CreateSyntaxProvider().FunctionFormatter.FormatDayOfWeek("d"));
        }
    }
}
