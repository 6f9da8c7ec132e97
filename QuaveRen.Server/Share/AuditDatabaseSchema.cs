/*
 * Keeps one in-code description of the four audit tables and uses it three ways: Validate compares
 * it with the columns a connection reports and collects every mismatch, Apply issues CREATE TABLE
 * for each table the connection lacks, and Cleanup deletes expired rows by date and then orphaned
 * SemanticAttribute rows by key. All SQL is built as text, with identifiers quoted and parameters
 * named through the SyntaxProvider given to the constructor. Each dialect subclass only supplies
 * the native names for string, integer and date columns. The factory at the end picks that
 * subclass from a registered provider name and passes it that provider's syntax provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.Server.Share
{
    /// <summary>
    /// Describes the four audit tables once and checks, creates and prunes them through the
    /// dialect-specific type names a subclass supplies.
    /// </summary>
    internal abstract class AuditDatabaseSchema
    {
        #region Fields

        /// <summary>
        /// These names serve both as the table names written into generated SQL and as the keys
        /// Cleanup looks up with ==. That lookup is case-sensitive, while Validate and Apply match
        /// database names case-insensitively.
        /// </summary>
        private const string RequestInfoTableName = "RequestInfo";
        private const string OperationInfoTableName = "OperationInfo";
        private const string ServiceRecordTableName = "ServiceRecord";
        private const string SemanticAttributeTableName = "SemanticAttribute";

        /// <summary>
        /// Every table declares exactly one primary-key column, RequestID; CleanupByReference looks
        /// it up with First and throws if a replacement set drops it.
        /// </summary>
        private IEnumerable<TableContract> _tables;

        #endregion

        #region Contracts

        /// <summary>
        /// Columns are enumerated in their stored order, so that order becomes the column order of
        /// the generated CREATE TABLE statement.
        /// </summary>
        internal class TableContract
        {
            public string TableName { get; set; }
            public IEnumerable<ColumnContract> Columns { get; set; }
        }

        /// <summary>
        /// Size is appended only for string columns when a table is created, but Validate compares
        /// it for every column; DateTime columns keep the default 0, so for any non-negative
        /// reported size 0 &gt; size never holds and no size error arises.
        /// </summary>
        internal class ColumnContract
        {
            public string Name { get; set; }
            public Type Type { get; set; }
            public int Size { get; set; }
            /// <summary>
            /// Read only by CleanupByReference to choose the join column; TableApply writes no key
            /// constraint, so the created table has none.
            /// </summary>
            public bool IsPrimaryKey { get; set; }
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// The syntax provider supplies the parameter and quoted-identifier formats used in every
        /// generated statement, so it must not be null.
        /// </summary>
        protected AuditDatabaseSchema(SyntaxProvider syntaxProvider)
        {
            // Checked here because every later SQL string is formatted through this provider and
            // would otherwise fail only on first use.
            if (syntaxProvider == null)
                throw new ArgumentNullException("syntaxProvider");

            SyntaxProvider = syntaxProvider;

            // The list order is the order in which Validate reports errors and Apply creates
            // tables; Cleanup finds tables by name, so its behaviour does not depend on this
            // order.
            _tables = new List<TableContract>
            {
                new TableContract
                {
                    TableName = RequestInfoTableName,
                    Columns = new[]
                    {
                        new ColumnContract
                        {
                            Name = "RequestID",
                            Type = typeof (string),
                            Size = 50,
                            IsPrimaryKey = true
                        },
                        new ColumnContract {Name = "ActionType", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "Date", Type = typeof (DateTime)},
                        new ColumnContract {Name = "RequestSource", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "Link", Type = typeof (string), Size = 500},
                        new ColumnContract {Name = "ClientIP", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "ServerIP", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "User", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "Email", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "UserContext", Type = typeof (string), Size = 2000},
                        new ColumnContract {Name = "Details", Type = typeof (string), Size = 2000},
                    }
                },
                new TableContract
                {
                    TableName = OperationInfoTableName,
                    Columns = new[]
                    {
                        new ColumnContract
                        {
                            Name = "RequestID",
                            Type = typeof (string),
                            Size = 50,
                            IsPrimaryKey = true
                        },
                        new ColumnContract {Name = "ActionType", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "Date", Type = typeof (DateTime)},
                        new ColumnContract {Name = "ResourceType", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "ResourceName", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "ResourceID", Type = typeof (string), Size = 50},
                        new ColumnContract {Name = "ModelID", Type = typeof (string), Size = 50},
                        new ColumnContract {Name = "ModelName", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "ModelVersion", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "Parameters", Type = typeof (string), Size = 2000},
                        new ColumnContract {Name = "RenderingFormat", Type = typeof (string), Size = 10},
                        new ColumnContract {Name = "Details", Type = typeof (string), Size = 2000},
                    }
                },
                new TableContract
                {
                    TableName = SemanticAttributeTableName,
                    Columns = new[]
                    {
                        new ColumnContract
                        {
                            // SemanticAttribute has no Date column, so it is pruned by matching
                            // RequestID against RequestInfo rather than by age.
                            Name = "RequestID",
                            Type = typeof (string),
                            Size = 50,
                            IsPrimaryKey = true
                        },
                        new ColumnContract {Name = "Name", Type = typeof (string), Size = 200},
                        new ColumnContract {Name = "EntityName", Type = typeof (string), Size = 200},
                    }
                },
                new TableContract
                {
                    TableName = ServiceRecordTableName,
                    Columns = new[]
                    {
                        new ColumnContract
                        {
                            Name = "RequestID",
                            Type = typeof (string),
                            Size = 50,
                            IsPrimaryKey = true
                        },
                        new ColumnContract {Name = "ActionType", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "Date", Type = typeof (DateTime)},
                        new ColumnContract {Name = "RequestSource", Type = typeof (string), Size = 30},
                        new ColumnContract {Name = "User", Type = typeof (string), Size = 100},
                        new ColumnContract {Name = "Details", Type = typeof (string), Size = 2000}
                    }
                }
            };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns every mismatch rather than stopping at the first; an empty list means the
        /// database meets the contract. Table and column names match case-insensitively.
        /// </summary>
        public IEnumerable<AuditSchemaValidationError> Validate(IDbConnection connection)
        {
            var errors = new List<AuditSchemaValidationError>();

            // Column-level schema is requested because each returned table item must carry its
            // columns for the per-column checks below.
            var schemaTables = connection.GetDataSourceSchema(SchemaType.Columns)
                .Cast<TableItem>()
                .ToList();

            foreach (var table in _tables)
            {
                // FirstOrDefault takes the first case-insensitive match, so if the database
                // reports two names differing only in case, the later one is ignored.
                var schemaTable = schemaTables
                    .FirstOrDefault(t => string.Equals(t.Name, table.TableName, StringComparison.InvariantCultureIgnoreCase));

                if (schemaTable == null)
                {
                    // A missing table yields one error and its columns are not checked, so a fresh
                    // database gives exactly one MissingTableValidationError per contract table.
                    errors.Add(new MissingTableValidationError(table.TableName));
                }
                else
                {
                    foreach (var column in table.Columns)
                    {
                        var schemaColumn = schemaTable.Columns
                            .FirstOrDefault(c => string.Equals(c.Name, column.Name, StringComparison.InvariantCultureIgnoreCase));

                        if (schemaColumn == null)
                        {
                            errors.Add(new MissingColumnValidationError(table.TableName, column.Name));
                        }
                        else if (column.Type != schemaColumn.DataType)
                        {
                            errors.Add(new ColumnDataTypeMistmatchValidationError(table.TableName, column.Name, column.Type,
                                schemaColumn.DataType));
                        }
                        else if (schemaColumn.Size >= 0 && column.Size > schemaColumn.Size)
                        {
                            errors.Add(new ColumnSizeMistmatchValidationError(table.TableName, column.Name, column.Size,
                                schemaColumn.Size));
                        }
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Only creates tables that are absent. An existing table with missing or undersized
        /// columns is left as it is; Validate reports those.
        /// </summary>
        public void Apply(IDbConnection connection)
        {
            // Only table names are needed to decide what to create, so the lighter table-level
            // schema is enough here.
            var tables = connection.GetDataSourceSchema(SchemaType.Tables)
                .Cast<TableItem>()
                .ToList();

            foreach (var table in _tables)
            {
                var schemaTable = tables
                    .FirstOrDefault(t => string.Equals(t.Name, table.TableName, StringComparison.InvariantCultureIgnoreCase));

                if (schemaTable == null)
                    TableApply(connection, table);
            }
        }

        /// <summary>
        /// Builds a single CREATE TABLE statement, for example "CREATE TABLE [X] ([RequestID]
        /// NVARCHAR(50),[Date] DATETIME)" under square-bracket quoting. Only string columns get a
        /// length suffix.
        /// </summary>
        private void TableApply(IDbConnection connection, TableContract table)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("CREATE TABLE {0} (", GetDbName(table.TableName));
            // Count() and ElementAt(i) are called on each pass; with the array-backed Columns set
            // in the constructor both resolve by index.
            for (int i = 0; i < table.Columns.Count(); ++i)
            {
                var item = table.Columns.ElementAt(i);

                // For RequestInfo under the MsSql dialect the first pass appends "[RequestID]
                // NVARCHAR" and the length step below completes it to "[RequestID] NVARCHAR(50)";
                // a DateTime column such as Date gets "[Date] DATETIME" with no length.
                sb.AppendFormat("{0} {1}", GetDbName(item.Name), GetDbType(item.Type));

                if (item.Type == typeof (string))
                    sb.AppendFormat("({0})", item.Size.ToString());

                // Adds a comma after every column except the last, so the list has no trailing
                // separator.
                if (i < table.Columns.Count() - 1)
                    sb.Append(",");
            }
            sb.Append(")");

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sb.ToString();
                cmd.CommandType = CommandType.Text;

                // The statement is run through ExecuteReader and the reader is disposed at once by
                // the empty using block; no rows are read.
                using (cmd.ExecuteReader())
                {
                }
            }
        }

        /// <summary>
        /// The three dated tables are pruned first so that the reference pass then removes
        /// SemanticAttribute rows whose RequestInfo row is already gone. Reversing the order would
        /// leave those rows until the next run.
        /// </summary>
        public void Cleanup(IDbConnection connection, DateTime expirationDate)
        {
            // First throws if Tables has been replaced with a set lacking any of these four names.
            var requestInfoTable = _tables.First(x => x.TableName == RequestInfoTableName);
            var operationInfoTable = _tables.First(x => x.TableName == OperationInfoTableName);
            var serviceRecordTable = _tables.First(x => x.TableName == ServiceRecordTableName);
            var semanticAttributeTable = _tables.First(x => x.TableName == SemanticAttributeTableName);

            // Each date-based delete runs as a separate command; a failure in one of these calls
            // stops the method before the remaining deletes and the reference pass.
            CleanupByDate(connection, expirationDate, requestInfoTable);
            CleanupByDate(connection, expirationDate, operationInfoTable);
            CleanupByDate(connection, expirationDate, serviceRecordTable);

            // SemanticAttribute rows are matched on RequestID against RequestInfo, so attributes
            // tied to OperationInfo or ServiceRecord rows alone do not keep them.
            CleanupByReference(connection, semanticAttributeTable, requestInfoTable);
        }

        /// <summary>
        /// Deletes rows dated strictly before expirationDate; a row stamped exactly at that moment
        /// is kept. The date is bound as a parameter, not inlined.
        /// </summary>
        private void CleanupByDate(IDbConnection connection, DateTime expirationDate, TableContract table)
        {
            using (var cmd = connection.CreateCommand())
            {
                // The parameter name must follow the provider's format, such as "@expirationDate",
                // so the name in the SQL text matches the bound parameter.
                var expirationDateParameterName = string.Format(SyntaxProvider.ParameterReferenceFormat, "expirationDate");

                cmd.CommandType = CommandType.Text;
                // With square-bracket quoting and "@" parameters this becomes "DELETE FROM
                // [RequestInfo] WHERE [Date] < @expirationDate". The column name is fixed as Date,
                // so this is applied only to the three tables that have one.
                cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} < {2}",
                    GetDbName(table.TableName),
                    GetDbName("Date"),
                    expirationDateParameterName
                );

                var expirationDateParameter = cmd.CreateParameter();
                // The parameter is given the same formatted name that appears in the SQL text,
                // which is how the command links the placeholder to this value.
                expirationDateParameter.Name = expirationDateParameterName;
                expirationDateParameter.Value = expirationDate;

                cmd.Parameters.Add(expirationDateParameter);

                using (cmd.ExecuteReader())
                {
                }
            }
        }

        /// <summary>
        /// Deletes rows of table whose key has no matching key in referencedTable, comparing the
        /// primary-key columns of both tables.
        /// </summary>
        private void CleanupByReference(IDbConnection connection, TableContract table, TableContract referencedTable)
        {
            using (var cmd = connection.CreateCommand())
            {
                // For the default contracts this yields "DELETE FROM [SemanticAttribute] WHERE NOT
                // EXISTS(SELECT * FROM [RequestInfo] WHERE [RequestInfo].[RequestID] =
                // [SemanticAttribute].[RequestID])". Both sides are qualified with their table
                // names because both key columns are called RequestID; unqualified, the inner
                // comparison would resolve to RequestInfo's own column.
                cmd.CommandText = string.Format("DELETE FROM {0} WHERE NOT EXISTS(SELECT * FROM {1} WHERE {1}.{2} = {0}.{3})",
                    GetDbName(table.TableName),
                    GetDbName(referencedTable.TableName),
                    GetDbName(referencedTable.Columns.First(c => c.IsPrimaryKey).Name),
                    GetDbName(table.Columns.First(c => c.IsPrimaryKey).Name)
                    );

                using (cmd.ExecuteReader())
                {
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Assigned once in the constructor and never changed, so every statement the instance
        /// builds uses the same quoting and parameter formats.
        /// </summary>
        protected SyntaxProvider SyntaxProvider { get; private set; }

        /// <summary>
        /// Replacing this set changes which tables Validate, Apply and Cleanup act on.
        /// </summary>
        internal IEnumerable<TableContract> Tables
        {
            get { return _tables; }
            // The given collection is stored as it is, not copied, so later changes to a mutable
            // collection passed in are seen by every following call.
            set { _tables = value; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Quotes an identifier in the provider's style so names such as User and Date are
        /// accepted.
        /// </summary>
        private string GetDbName(string identifier)
        {
            // DelimitedIdentifierFormat is a composite format with one placeholder; under
            // square-bracket quoting "User" becomes "[User]".
            return string.Format(SyntaxProvider.DelimitedIdentifierFormat, identifier);
        }

        /// <summary>
        /// Only string, int and DateTime map to native types; any other column type makes Apply
        /// throw NotSupportedException.
        /// </summary>
        private string GetDbType(Type type)
        {
            // Checks run in order and compare exact types, so a nullable or derived type matches
            // none of them and reaches the exception.
            if (type == typeof (string))
                return StringNativeType;
            // The default contracts contain only string and DateTime columns, so this branch is
            // reached only through a replaced Tables set.
            if (type == typeof (int))
                return IntNativeType;
            if (type == typeof (DateTime))
                return DateNativeType;

            throw new NotSupportedException("Mapping for provided type is not supported.");
        }

        #endregion

        #region DatabaseSpecific Properties

        /// <summary>
        /// Each dialect supplies its own type names. String types take a length in parentheses from
        /// TableApply.
        /// </summary>
        protected abstract string IntNativeType { get; }
        /// <summary>
        /// Used for every DateTime column; it takes no length suffix in the generated statement.
        /// </summary>
        protected abstract string DateNativeType { get; }
        /// <summary>
        /// Returned without a length; TableApply appends the column's Size, as in "(2000)" for
        /// Details.
        /// </summary>
        protected abstract string StringNativeType { get; }

        #endregion

        #region Validation Error Entities

        /// <summary>
        /// The constructor is protected, so only the nested error types can be created; callers
        /// tell errors apart by their concrete type.
        /// </summary>
        internal abstract class AuditSchemaValidationError
        {
            protected AuditSchemaValidationError()
            {
            }
        }

        /// <summary>
        /// Raised when no database table matches the contract name case-insensitively.
        /// </summary>
        internal class MissingTableValidationError : AuditSchemaValidationError
        {
            public MissingTableValidationError(string tableName)
            {
                TableName = tableName;
            }

            public string TableName { get; private set; }
        }

        /// <summary>
        /// Shared base for the three per-column errors, holding the contract's table and column
        /// names rather than the spelling the database reports.
        /// </summary>
        internal abstract class ColumnValidationError : AuditSchemaValidationError
        {
            protected ColumnValidationError(string tableName, string columnName)
            {
                TableName = tableName;
                ColumnName = columnName;
            }

            public string TableName { get; private set; }
            public string ColumnName { get; private set; }
        }

        /// <summary>
        /// Raised when the table exists but no column matches the contract name case-insensitively.
        /// </summary>
        internal class MissingColumnValidationError : ColumnValidationError
        {
            public MissingColumnValidationError(string tableName, string columnName)
                : base(tableName, columnName)
            {
            }
        }

        /// <summary>
        /// ExpectedType is the contract's CLR type and ActualType the DataType the schema reported
        /// for the matched column.
        /// </summary>
        internal class ColumnDataTypeMistmatchValidationError : ColumnValidationError
        {
            public ColumnDataTypeMistmatchValidationError(string tableName, string columnName, Type expectedType,
                Type actualType)
                : base(tableName, columnName)
            {
                ExpectedType = expectedType;
                ActualType = actualType;
            }

            public Type ExpectedType { get; private set; }
            public Type ActualType { get; private set; }
        }

        /// <summary>
        /// ExpectedSize is the contract size and ActualSize the reported one; it is only created
        /// when the expected size is larger.
        /// </summary>
        internal class ColumnSizeMistmatchValidationError : ColumnValidationError
        {
            public ColumnSizeMistmatchValidationError(string tableName, string columnName, int expectedSize, int actualSize)
                : base(tableName, columnName)
            {
                ExpectedSize = expectedSize;
                ActualSize = actualSize;
            }

            public int ExpectedSize { get; private set; }
            public int ActualSize { get; private set; }
        }

        #endregion

    }

    /// <summary>
    /// Produces, for example, "[Link] NVARCHAR(500)" and "[Date] DATETIME" when TableApply builds
    /// RequestInfo.
    /// </summary>
    internal class MsSqlAuditDatabaseSchema : AuditDatabaseSchema
    {
        public MsSqlAuditDatabaseSchema(SyntaxProvider syntaxProvider):base(syntaxProvider)
        {
        }

        protected override string IntNativeType { get { return "INT"; } }
        protected override string DateNativeType { get { return "DATETIME"; } }
        protected override string StringNativeType { get { return "NVARCHAR"; } }
    }

    /// <summary>
    /// Uses the same string and date names as the MsSql dialect and differs from it only in the
    /// integer name.
    /// </summary>
    internal class MySqlAuditDatabaseSchema : AuditDatabaseSchema
    {
        public MySqlAuditDatabaseSchema(SyntaxProvider syntaxProvider):base(syntaxProvider)
        {
        }

        protected override string IntNativeType { get { return "INTEGER"; } }
        protected override string DateNativeType { get { return "DATETIME"; } }
        protected override string StringNativeType { get { return "NVARCHAR"; } }
    }

    /// <summary>
    /// Uses NVARCHAR2 for strings and TIMESTAMP for dates, so Link becomes "NVARCHAR2(500)".
    /// </summary>
    internal class OracleAuditDatabaseSchema : AuditDatabaseSchema
    {
        public OracleAuditDatabaseSchema(SyntaxProvider syntaxProvider):base(syntaxProvider)
        {
        }

        protected override string IntNativeType { get { return "INT"; } }
        protected override string DateNativeType { get { return "TIMESTAMP"; } }
        protected override string StringNativeType { get { return "NVARCHAR2"; } }
    }

    /// <summary>
    /// Uses VARCHAR for strings and TIMESTAMP for dates, so Details becomes "VARCHAR(2000)".
    /// </summary>
    internal class PostgreAuditDatabaseSchema : AuditDatabaseSchema
    {
        public PostgreAuditDatabaseSchema(SyntaxProvider syntaxProvider):base(syntaxProvider)
        {
        }

        protected override string IntNativeType { get { return "INTEGER"; } }
        protected override string DateNativeType { get { return "TIMESTAMP"; } }
        protected override string StringNativeType { get { return "VARCHAR"; } }
    }

    /// <summary>
    /// Returns the same three type names as the Postgre dialect.
    /// </summary>
    internal class CtreeAuditDatabaseSchema : AuditDatabaseSchema
    {
        public CtreeAuditDatabaseSchema(SyntaxProvider syntaxProvider):base(syntaxProvider)
        {
        }

        protected override string IntNativeType { get { return "INTEGER"; } }
        protected override string DateNativeType { get { return "TIMESTAMP"; } }
        protected override string StringNativeType { get { return "VARCHAR"; } }
    }

    /// <summary>
    /// Picks the dialect by exact, case-sensitive provider name after the provider has been
    /// confirmed as registered.
    /// </summary>
    internal static class AuditDatabaseSchemaFactory
    {
        public static AuditDatabaseSchema CreateSchema(string providerName)
        {
            // The registry is queried with the name exactly as given; the switch below uses that
            // same string.
            var factory = DataProviderRegistry.GetFactory(providerName);
            // A provider that is not registered fails here, before the name switch, so it never
            // reaches NotSupportedException.
            if (factory == null)
                throw new Exception("Data provider is not registred.");

            // The syntax provider comes from the registered factory, so quoting and parameter
            // formats follow the provider while native type names follow the subclass chosen
            // below.
            var provider = factory.CreateSyntaxProvider();

            // A registered name that is not one of these five labels, including one spelled in
            // another case, reaches the default branch.
            switch (providerName)
            {
                case "SQLCLIENT":
                    return new MsSqlAuditDatabaseSchema(provider);
                case "MYSQL":
                    return new MySqlAuditDatabaseSchema(provider);
                case "ORACLE":
                    return new OracleAuditDatabaseSchema(provider);
                case "POSTGRESQL":
                    return new PostgreAuditDatabaseSchema(provider);
                case "CTREE":
                    return new CtreeAuditDatabaseSchema(provider);
                default:
                    throw new NotSupportedException(string.Format("Audit schema for provider '{0}' is not supported.",
                        providerName));
            }
        }
    }
}
