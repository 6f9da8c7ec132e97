/*
 * Describes a fixed audit-log schema of four tables as in-memory contracts and reconciles a
 * database connection against it. Validate compares the contracts with the live column schema and
 * returns typed errors. Apply issues CREATE TABLE only for tables that are absent, and Cleanup
 * deletes rows older than a date and then orphaned attribute rows. Dialect differences are split
 * two ways: the SyntaxProvider supplies identifier quoting and parameter syntax, while each
 * subclass supplies native type names. AuditDatabaseSchemaFactory picks the subclass from a
 * provider name and passes in that provider's SyntaxProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.Server.Share
{
	/// <summary>
	/// Base for the dialect-specific schemas; subclasses only supply the three native type names,
	/// while table layout, validation, creation and cleanup live here.
	/// </summary>
	internal abstract class AuditDatabaseSchema
	{
		/// <summary>
		/// These four names are matched case-insensitively against the database in Validate and
		/// Apply, but exactly in Cleanup, so a Tables list that lacks any of them makes Cleanup
		/// throw from First.
		/// </summary>
		private const string RequestInfoTableName = "RequestInfo";
		private const string OperationInfoTableName = "OperationInfo";
		private const string ServiceRecordTableName = "ServiceRecord";
		private const string SemanticAttributeTableName = "SemanticAttribute";

		/// <summary>
		/// Shared by Validate, Apply and Cleanup; built per instance in the constructor and
		/// replaceable through Tables.
		/// </summary>
		private IEnumerable<TableContract> _tables;

		protected AuditDatabaseSchema(SyntaxProvider syntaxProvider)
		{
			// Rejected up front because every generated statement depends on it for quoting
			// identifiers and referencing parameters.
			if (syntaxProvider == null)
			{
				throw new ArgumentNullException("syntaxProvider");
			}

			SyntaxProvider = syntaxProvider;

			// Each table keys on RequestID, which CleanupByReference uses as the join column.
			// Every string column carries a Size because TableApply appends it as the length; the
			// DateTime columns leave Size at 0, which Validate's size test can never flag. No
			// column is typed int, so IntNativeType is not reached by these default contracts.
			_tables = new List<TableContract>()
				{
					new TableContract()
						{
							// SemanticAttribute has no Date column, so Cleanup removes its rows by
							// their link to RequestInfo instead of by date.
							TableName = RequestInfoTableName,
							Columns = new ColumnContract[]
								{
									new ColumnContract() { Name = "RequestID", Type = typeof(string), Size = 50, IsPrimaryKey = true },
									new ColumnContract() { Name = "ActionType", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "Date", Type = typeof(DateTime) },
									new ColumnContract() { Name = "RequestSource", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "Link", Type = typeof(string), Size = 500 },
									new ColumnContract() { Name = "ClientIP", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "ServerIP", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "User", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "Email", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "UserContext", Type = typeof(string), Size = 2000 },
									new ColumnContract() { Name = "Details", Type = typeof(string), Size = 2000 }
								}
						},
					new TableContract()
						{
							TableName = OperationInfoTableName,
							Columns = new ColumnContract[]
								{
									new ColumnContract() { Name = "RequestID", Type = typeof(string), Size = 50, IsPrimaryKey = true },
									new ColumnContract() { Name = "ActionType", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "Date", Type = typeof(DateTime) },
									new ColumnContract() { Name = "ResourceType", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "ResourceName", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "ResourceID", Type = typeof(string), Size = 50 },
									new ColumnContract() { Name = "ModelID", Type = typeof(string), Size = 50 },
									new ColumnContract() { Name = "ModelName", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "ModelVersion", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "Parameters", Type = typeof(string), Size = 2000 },
									new ColumnContract() { Name = "RenderingFormat", Type = typeof(string), Size = 10 },
									new ColumnContract() { Name = "Details", Type = typeof(string), Size = 2000 }
								}
						},
					new TableContract()
						{
							TableName = SemanticAttributeTableName,
							Columns = new ColumnContract[]
								{
									new ColumnContract() { Name = "RequestID", Type = typeof(string), Size = 50, IsPrimaryKey = true },
									new ColumnContract() { Name = "Name", Type = typeof(string), Size = 200 },
									new ColumnContract() { Name = "EntityName", Type = typeof(string), Size = 200 }
								}
						},
					new TableContract()
						{
							TableName = ServiceRecordTableName,
							Columns = new ColumnContract[]
								{
									new ColumnContract() { Name = "RequestID", Type = typeof(string), Size = 50, IsPrimaryKey = true },
									new ColumnContract() { Name = "ActionType", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "Date", Type = typeof(DateTime) },
									new ColumnContract() { Name = "RequestSource", Type = typeof(string), Size = 30 },
									new ColumnContract() { Name = "User", Type = typeof(string), Size = 100 },
									new ColumnContract() { Name = "Details", Type = typeof(string), Size = 2000 }
								}
						}
				};
		}

		/// <summary>
		/// Replacing the list changes what all three operations act on.
		/// </summary>
		internal IEnumerable<TableContract> Tables
		{
			get { return _tables; }
			set { _tables = value; }
		}

		/// <summary>
		/// Only int, DateTime and string map to native names; GetDbType throws
		/// NotSupportedException for any other column type.
		/// </summary>
		protected abstract string IntNativeType { get; }
		protected abstract string DateNativeType { get; }
		protected abstract string StringNativeType { get; }
		protected SyntaxProvider SyntaxProvider { get; private set; }

		#region Validation

		/// <summary>
		/// Returns an empty list when the database matches. Each missing table adds one error and
		/// skips its columns; each column adds at most one error, checked in the order missing,
		/// type mismatch, too small. Extra tables or columns in the database are ignored.
		/// </summary>
		public IEnumerable<AuditSchemaValidationError> Validate(IDbConnection connection)
		{
			var errors = new List<AuditSchemaValidationError>();

			// Column-level schema is read here, unlike Apply, because each table's column list is
			// needed.
			var actualTables = connection.GetDataSourceSchema(SchemaType.Columns).Cast<TableItem>().ToList();

			foreach (var table in _tables)
			{
				var actualTable = actualTables.FirstOrDefault(t => String.Equals(t.Name, table.TableName, StringComparison.InvariantCultureIgnoreCase));

				if (actualTable == null)
				{
					errors.Add(new MissingTableValidationError(table.TableName));
					continue;
				}

				foreach (var column in table.Columns)
				{
					var actualColumn = actualTable.Columns.FirstOrDefault(c => String.Equals(c.Name, column.Name, StringComparison.InvariantCultureIgnoreCase));
					if (actualColumn == null)
					{
						errors.Add(new MissingColumnValidationError(table.TableName, column.Name));
						continue;
					}

					// The contract's CLR type must equal the reported DataType exactly; a
					// compatible but different type still counts as a mismatch.
					if (column.Type != actualColumn.DataType)
					{
						errors.Add(new ColumnDataTypeMistmatchValidationError(table.TableName, column.Name, column.Type, actualColumn.DataType));
						continue;
					}

					// Only a column narrower than the contract is an error; a wider one passes.
					// For example, contract Link 500 against an actual size of 255 gives an error
					// with ExpectedSize 500 and ActualSize 255.
					if (column.Size > actualColumn.Size)
					{
						errors.Add(new ColumnSizeMistmatchValidationError(table.TableName, column.Name, column.Size, actualColumn.Size));
						continue;
					}
				}
			}

			return errors;
		}

		internal class TableContract
		{
			public string TableName { get; set; }
			public IEnumerable<ColumnContract> Columns { get; set; }
		}

		internal class ColumnContract
		{
			public string Name { get; set; }
			public Type Type { get; set; }
			public int Size { get; set; }
			public bool IsPrimaryKey { get; set; }
		}

		/// <summary>
		/// Carries no data itself; callers tell errors apart by their concrete type.
		/// </summary>
		internal abstract class AuditSchemaValidationError
		{
			protected AuditSchemaValidationError()
			{
			}
		}

		internal class MissingTableValidationError : AuditSchemaValidationError
		{
			public MissingTableValidationError(string tableName)
			{
				TableName = tableName;
			}

			public string TableName { get; private set; }
		}

		/// <summary>
		/// Holds the table and column names shared by the three column-level error kinds.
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

		internal class MissingColumnValidationError : ColumnValidationError
		{
			public MissingColumnValidationError(string tableName, string columnName)
				: base(tableName, columnName)
			{
			}
		}

		internal class ColumnDataTypeMistmatchValidationError : ColumnValidationError
		{
			public ColumnDataTypeMistmatchValidationError(string tableName, string columnName, Type expectedType, Type actualType)
				: base(tableName, columnName)
			{
				ExpectedType = expectedType;
				ActualType = actualType;
			}
			
			public Type ExpectedType { get; private set; }

			public Type ActualType { get; private set; }
		}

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

		#region Apply

		/// <summary>
		/// Only creates tables that do not exist; an existing table with missing or mismatched
		/// columns is left as is, which Validate can report.
		/// </summary>
		public void Apply(IDbConnection connection)
		{
			var actualTables = connection.GetDataSourceSchema(SchemaType.Tables).Cast<TableItem>().ToList();

			foreach (var table in _tables)
			{
				var actualTable = actualTables.FirstOrDefault(t => String.Equals(t.Name, table.TableName, StringComparison.InvariantCultureIgnoreCase));

				if (actualTable == null)
				{
					TableApply(connection, table);
				}
			}
		}

		/// <summary>
		/// Builds one CREATE TABLE statement from the contract. With a quoting format of [{0}] and
		/// the SQL Server types, RequestInfo starts as CREATE TABLE [RequestInfo] ([RequestID]
		/// NVARCHAR(50),[ActionType] NVARCHAR(30),[Date] DATETIME,... and closes with a single
		/// parenthesis.
		/// </summary>
		private void TableApply(IDbConnection connection, TableContract table)
		{
			var sb = new StringBuilder();

			sb.AppendFormat("CREATE TABLE {0} (", GetDbName(table.TableName));

			for (int i = 0; i < table.Columns.Count(); i++)
			{
				var item = table.Columns.ElementAt(i);
				sb.AppendFormat("{0} {1}", GetDbName(item.Name), GetDbType(item.Type));

				// Lengths are written only for strings, so DateTime and int columns get the bare
				// native type.
				if (item.Type == typeof(string))
				{
					sb.AppendFormat("({0})", item.Size.ToString());
				}

				// The comma goes between columns only, never after the last one.
				if (i < table.Columns.Count() - 1)
				{
					sb.Append(",");
				}
			}

			sb.Append(")");

			using (var command = connection.CreateCommand())
			{
				command.CommandText = sb.ToString();
				command.CommandType = CommandType.Text;

				// The statement runs through ExecuteReader, and the reader is disposed right away
				// since no rows are read.
				var reader = command.ExecuteReader();
				reader.Dispose();
			}
		}

		#endregion

		#region Cleanup

		/// <summary>
		/// The three date-based deletes must come before CleanupByReference, so that attribute rows
		/// whose RequestInfo row was just deleted are also removed in the same call.
		/// </summary>
		public void Cleanup(IDbConnection connection, DateTime expirationDate)
		{
			var requestInfoTable = _tables.First(x => x.TableName == RequestInfoTableName);
			var operationInfoTable = _tables.First(x => x.TableName == OperationInfoTableName);
			var serviceRecordTable = _tables.First(x => x.TableName == ServiceRecordTableName);
			var semanticAttributeTable = _tables.First(x => x.TableName == SemanticAttributeTableName);

			CleanupByDate(connection, expirationDate, requestInfoTable);
			CleanupByDate(connection, expirationDate, operationInfoTable);
			CleanupByDate(connection, expirationDate, serviceRecordTable);

			CleanupByReference(connection, semanticAttributeTable, requestInfoTable);
		}
		
		/// <summary>
		/// Deletes rows whose Date is strictly earlier than expirationDate; a row dated exactly at
		/// expirationDate stays.
		/// </summary>
		private void CleanupByDate(IDbConnection connection, DateTime expirationDate, TableContract table)
		{
			using (var command = connection.CreateCommand())
			{
				// The same string serves as the placeholder in the SQL and as the parameter name;
				// for a format of @{0} both become @expirationDate.
				var dateParameterRef = string.Format(SyntaxProvider.ParameterReferenceFormat, "expirationDate");

				command.CommandType = CommandType.Text;
				command.CommandText = string.Format(
					"DELETE FROM {0} WHERE {1} < {2}",
					GetDbName(table.TableName),
					GetDbName("Date"),
					dateParameterRef);

				var dateParameter = command.CreateParameter();
				dateParameter.Name = dateParameterRef;
				dateParameter.Value = expirationDate;

				command.Parameters.Add(dateParameter);
				var reader = command.ExecuteReader();
				reader.Dispose();
			}
		}

		/// <summary>
		/// Deletes rows of table whose key has no match in referencedTable, joining each table's
		/// first IsPrimaryKey column; for SemanticAttribute that is RequestID against
		/// RequestInfo.RequestID. First throws if either contract has no key column.
		/// </summary>
		private void CleanupByReference(IDbConnection connection, TableContract table, TableContract referencedTable)
		{
			using (var command = connection.CreateCommand())
			{
				command.CommandText = string.Format("DELETE FROM {0} WHERE NOT EXISTS(SELECT * FROM {1} WHERE {1}.{2} = {0}.{3})",
					GetDbName(table.TableName),
					GetDbName(referencedTable.TableName),
					GetDbName(referencedTable.Columns.First(c => c.IsPrimaryKey).Name),
					GetDbName(table.Columns.First(c => c.IsPrimaryKey).Name));

				var reader = command.ExecuteReader();
				reader.Dispose();
			}
		}

		#endregion

		/// <summary>
		/// Wraps a name in the provider's delimited-identifier format, so reserved words such as
		/// User and Date can be used as column names.
		/// </summary>
		private string GetDbName(string identifier)
		{
			return string.Format(SyntaxProvider.DelimitedIdentifierFormat, identifier);
		}

		private string GetDbType(Type type)
		{
			if (type == typeof(string)) { return StringNativeType; }
			if (type == typeof(int)) { return IntNativeType; }
			if (type == typeof(DateTime)) { return DateNativeType; }

			throw new NotSupportedException("Mapping for provided type is not supported.");
		}
	}

	/// <summary>
	/// Writes strings as NVARCHAR(n), dates as DATETIME and ints as INT.
	/// </summary>
	internal class MsSqlAuditDatabaseSchema : AuditDatabaseSchema
	{
		public MsSqlAuditDatabaseSchema(SyntaxProvider syntaxProvider)
			: base(syntaxProvider)
		{
		}

		protected override string IntNativeType
		{
			get { return "INT"; }
		}

		protected override string DateNativeType
		{
			get { return "DATETIME"; }
		}

		protected override string StringNativeType
		{
			get { return "NVARCHAR"; }
		}
	}

	/// <summary>
	/// Same as the SQL Server mapping except that ints are written as INTEGER.
	/// </summary>
	internal class MySqlAuditDatabaseSchema : AuditDatabaseSchema
	{
		public MySqlAuditDatabaseSchema(SyntaxProvider syntaxProvider)
			: base(syntaxProvider)
		{
		}

		protected override string IntNativeType
		{
			get { return "INTEGER"; }
		}

		protected override string DateNativeType
		{
			get { return "DATETIME"; }
		}

		protected override string StringNativeType
		{
			get { return "NVARCHAR"; }
		}
	}

	/// <summary>
	/// Writes strings as NVARCHAR2(n) and dates as TIMESTAMP.
	/// </summary>
	internal class OracleAuditDatabaseSchema : AuditDatabaseSchema
	{
		public OracleAuditDatabaseSchema(SyntaxProvider syntaxProvider)
			: base(syntaxProvider)
		{
		}

		protected override string IntNativeType
		{
			get { return "INT"; }
		}

		protected override string DateNativeType
		{
			get { return "TIMESTAMP"; }
		}

		protected override string StringNativeType
		{
			get { return "NVARCHAR2"; }
		}
	}

	/// <summary>
	/// Writes strings as VARCHAR(n), dates as TIMESTAMP and ints as INTEGER.
	/// </summary>
	internal class PostgreAuditDatabaseSchema : AuditDatabaseSchema
	{
		public PostgreAuditDatabaseSchema(SyntaxProvider syntaxProvider)
			: base(syntaxProvider)
		{
		}

		protected override string IntNativeType
		{
			get { return "INTEGER"; }
		}

		protected override string DateNativeType
		{
			get { return "TIMESTAMP"; }
		}

		protected override string StringNativeType
		{
			get { return "VARCHAR"; }
		}
	}

	/// <summary>
	/// Uses the same type names as the PostgreSQL mapping.
	/// </summary>
	internal class CtreeAuditDatabaseSchema : AuditDatabaseSchema
	{
		public CtreeAuditDatabaseSchema(SyntaxProvider syntaxProvider)
			: base(syntaxProvider)
		{
		}

		protected override string IntNativeType
		{
			get { return "INTEGER"; }
		}

		protected override string DateNativeType
		{
			get { return "TIMESTAMP"; }
		}

		protected override string StringNativeType
		{
			get { return "VARCHAR"; }
		}
	}

	internal static class AuditDatabaseSchemaFactory
	{
		/// <summary>
		/// The provider must be both registered and one of the five exact upper-case keys; a
		/// registered but unlisted name throws NotSupportedException, and a lower-case spelling
		/// does not match any case.
		/// </summary>
		public static AuditDatabaseSchema CreateSchema(string providerName)
		{
			var factory = DataProviderRegistry.GetFactory(providerName);

			if (factory == null)
			{
				throw new Exception("Data provider is not registred.");
			}

			var syntaxProvider = factory.CreateSyntaxProvider();

			switch (providerName)
			{
				case "SQLCLIENT":
					return new MsSqlAuditDatabaseSchema(syntaxProvider);
				case "MYSQL":
					return new MySqlAuditDatabaseSchema(syntaxProvider);
				case "ORACLE":
					return new OracleAuditDatabaseSchema(syntaxProvider);
				case "POSTGRESQL":
					return new PostgreAuditDatabaseSchema(syntaxProvider);
				case "CTREE":
					return new CtreeAuditDatabaseSchema(syntaxProvider);
				default:
					throw new NotSupportedException(string.Format("Audit schema for provider '{0}' is not supported.", providerName));
			}
		}
	}
}
