using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Transactions;
using System.Xml.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Share;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using Xunit;

namespace QuaveRen.Tests.Screens
{
    /// <summary>
    /// The rules the admin screens rest on: the binding the site talks to the controller with, and
    /// the audit database's schema check.
    /// </summary>
    [Collection("Controller")]
    public class ScreenRulesTests
    {
        private readonly ControllerFixture _controller;

        public ScreenRulesTests(ControllerFixture controller)
        {
            _controller = controller;
        }

        /// <summary>Whether opening a channel of the binding to the controller leaves a transaction on the thread.</summary>
        private static bool LeavesATransaction(Binding binding)
        {
            var left = false;
            TestThreads.Run(() =>
            {
                var factory = new ChannelFactory<IControllerServiceChannel>(binding, new EndpointAddress(ControllerFixture.ControllerAddress));
                var channel = factory.CreateChannel();
                try
                {
                    channel.Open();
                    left = Transaction.Current != null;
                }
                finally
                {
                    channel.Abort();
                    factory.Abort();
                }
            });
            return left;
        }

        [Fact]
        public void TheSiteTalksToTheControllerWithABindingThatLeavesNoTransactionBehind()
        {
            // Mono: a netTcpBinding channel leaves Transaction.Current set on the thread that opens
            // it, and the request's database connections (the audit database) enlist in it for good.
            Assert.True(LeavesATransaction(new NetTcpBinding(SecurityMode.None)));
            Assert.False(LeavesATransaction(new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement())));

            var config = XDocument.Load(Path.Combine(CoreTestHelpers.RepositoryRoot(), "site", "web.config"));
            var endpoints = config.Descendants("client").Elements("endpoint")
                .Where(x => ((string)x.Attribute("address")).StartsWith("net.tcp:", StringComparison.Ordinal)).ToList();
            Assert.NotEmpty(endpoints);
            Assert.All(endpoints, x => Assert.Equal("customBinding", (string)x.Attribute("binding")));
        }

        [Fact]
        public void TheAuditSchemaCheckNamesWhatIsMissingOrTooSmallAndAcceptsColumnsWithoutASize()
        {
            const string database = "screens_audit_rules";
            const string server = "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=";
            Execute(server + "quaveren", "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)", "CREATE DATABASE " + database);

            var schema = AuditDatabaseSchemaFactory.CreateSchema("POSTGRESQL");
            using (var connection = new RelationalDataSource("audit", "POSTGRESQL", server + database).CreateConnection())
            {
                connection.Open();
                // An empty database: only missing tables, which the screen offers to create.
                var errors = schema.Validate(connection).ToList();
                Assert.Equal(4, errors.Count);
                Assert.All(errors, x => Assert.IsType<AuditDatabaseSchema.MissingTableValidationError>(x));

                // Created: nothing to report, although PostgreSQL gives TIMESTAMP columns no size.
                schema.Apply(connection);
                Assert.Empty(schema.Validate(connection));
            }

            // A column too small, one of another type and one missing are each named.
            Execute(server + database,
                "ALTER TABLE \"RequestInfo\" ALTER COLUMN \"ActionType\" TYPE VARCHAR(10)",
                "ALTER TABLE \"ServiceRecord\" ALTER COLUMN \"Details\" TYPE INTEGER USING 0",
                "ALTER TABLE \"SemanticAttribute\" DROP COLUMN \"Name\"",
                // Wider than asked and without a size at all are both fine.
                "ALTER TABLE \"RequestInfo\" ALTER COLUMN \"User\" TYPE VARCHAR(400)",
                "ALTER TABLE \"RequestInfo\" ALTER COLUMN \"Email\" TYPE VARCHAR");
            using (var connection = new RelationalDataSource("audit", "POSTGRESQL", server + database).CreateConnection())
            {
                connection.Open();
                var errors = schema.Validate(connection).ToList();
                Assert.Equal(3, errors.Count);
                var size = Assert.IsType<AuditDatabaseSchema.ColumnSizeMistmatchValidationError>(errors.Single(x => x is AuditDatabaseSchema.ColumnSizeMistmatchValidationError));
                Assert.Equal(new object[] { "RequestInfo", "ActionType", 30, 10 }, new object[] { size.TableName, size.ColumnName, size.ExpectedSize, size.ActualSize });
                var type = Assert.IsType<AuditDatabaseSchema.ColumnDataTypeMistmatchValidationError>(errors.Single(x => x is AuditDatabaseSchema.ColumnDataTypeMistmatchValidationError));
                Assert.Equal(new object[] { "ServiceRecord", "Details", typeof(string) }, new object[] { type.TableName, type.ColumnName, type.ExpectedType });
                var missing = Assert.IsType<AuditDatabaseSchema.MissingColumnValidationError>(errors.Single(x => x is AuditDatabaseSchema.MissingColumnValidationError));
                Assert.Equal(new object[] { "SemanticAttribute", "Name" }, new object[] { missing.TableName, missing.ColumnName });
            }
            Execute(server + "quaveren", "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
        }

        private static void Execute(string connectionString, params string[] statements)
        {
            using (var connection = new Npgsql.NpgsqlConnection(connectionString))
            {
                connection.Open();
                foreach (var statement in statements)
                    using (var command = new Npgsql.NpgsqlCommand(statement, connection))
                        command.ExecuteNonQuery();
            }
        }
    }
}
