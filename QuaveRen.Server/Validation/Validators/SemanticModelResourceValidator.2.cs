/*
 * Checks a semantic model resource stream in stages and gathers every message into one
 * ValidationResult. ValidateSemanticModelLoading first parses the stream with XML schema
 * validation and fills a SemanticModelDefinition. If a model came out, Validate runs five nested
 * ISemanticModelValidator classes in a fixed order: compilation, user-context functions,
 * collapse-in-roles settings, and then stored procedures and tables checked against the live
 * database schema. The two database validators briefly swap the first data source's connection
 * string and open connections through the shared OpenDbConnectionSafe helper. A fatal result from
 * any stage stops the stages after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.DataModel.SemanticProvider.Compilation;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Validation.Servicing;
using DataSource = QuaveRen.DataModel.SemanticModeling.Definition.DataSource;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using QuaveRen.Server.Services;
using QuaveRen.Server.Validation.Utilities;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Validation.Validators
{
	/// <summary>
	/// Represents validator for semantic model resources.
	/// </summary>
	internal sealed class SemanticModelResourceValidator : IResourceValidator
	{
		/// <summary>
		/// May be null; every validator that takes it checks for null before use, so a missing
		/// service only narrows what can be checked.
		/// </summary>
		private readonly IUserKeysResolver _userKeysResolver;
		/// <summary>
		/// Supplies binding names; the database validators build both sides of each name comparison
		/// with it, so model and database names are normalized the same way.
		/// </summary>
		private readonly IBindingFactory _bindingFactory;

		/// <summary>
		/// Creates and initializes an instance of <see cref="SemanticModelResourceValidator"/> class.
		/// </summary>
		/// <param name="site">The <see cref="IServiceProvider"/>.</param>
		public SemanticModelResourceValidator(IServiceProvider site)
		{
			if (site == null)
			{
				throw new ArgumentNullException("site");
			}

			// No null check: a missing IUserKeysResolver is allowed and handled downstream.
			_userKeysResolver = site.Get<IUserKeysResolver>();
			// Falls back to a RelationalDataSourceViewProvider when the service provider has no
			// IBindingFactory, so the validators that reject a null factory always get one.
			_bindingFactory = site.Get<IBindingFactory>() ?? new RelationalDataSourceViewProvider();
		}

		/// <summary>
		/// Validates the semantic model resource file.
		/// </summary>
		/// <param name="stream">The semantic model stream to validate.</param>
		public ValidationResult Validate(Stream stream)
		{
			SemanticModelDefinition modelDef;
			// modelDef is never null after this call, because the loader creates it before
			// parsing, so only its Model needs checking.
			var loadResult = ValidateSemanticModelLoading(stream, out modelDef);
			if (modelDef.Model != null)
			{
				// Order matters: the cheap in-memory checks run before the two validators that
				// open database connections, so a model that fails to compile never touches the
				// database.
				var validators = new List<ISemanticModelValidator>
				{
					new ModelCompilingValidator(),
					new UserContextFunctionsValidator(_userKeysResolver),
					new CollapseInRolesValidator(),
					new StoredProceduresSchemaValidator(_userKeysResolver, _bindingFactory),
					new TablesSchemaValidator(_userKeysResolver, _bindingFactory),
				};

				foreach (var validator in validators)
				{
					loadResult.MergeWith(validator.Validate(modelDef.Model));
					// Checked after every merge, so the first validator to report a fatal problem
					// ends the run, while non-fatal errors and warnings let later validators
					// continue.
					if (loadResult.HasFatalErrors)
					{
						break;
					}
				}
			}
			else
			{
				// A load that produced no model, such as after a SerializationException that was
				// reported only as an ordinary error, becomes fatal here.
				loadResult.HasFatalErrors = true;
			}

			return loadResult;
		}

		#region Semantic Model Validation

		/// <summary>
		/// Compiles the model with a fresh RelationalDataSourceViewProvider and turns the
		/// compiler's messages into validation messages.
		/// </summary>
		internal class ModelCompilingValidator : ISemanticModelValidator
		{
			public ValidationResult Validate(SemanticModel model)
			{
				if (model == null)
				{
					throw new ArgumentNullException("model");
				}

				var result = new ValidationResult();

				try
				{
					var provider = new RelationalDataSourceViewProvider();
					var compilationResult = provider.Compile(model);
					if (!compilationResult.IsSuccessful)
					{
						// Any unsuccessful compilation is fatal, even when every reported message
						// is only a warning.
						result.HasFatalErrors = true;
						foreach (var error in compilationResult.Errors)
						{
							// Each message records its level through the format string;
							// warning-level messages go to Warnings and all other levels go to
							// Errors.
							string message = string.Format(CultureInfo.CurrentCulture, SR.ModelValidator_CompilationErrorFormat, error.Level, error.Message);
							if (error.Level == ErrorLevel.Warning)
							{
								Trace.TraceWarning("Validation Error: {0}", message);
								result.Warnings.Add(message);
							}
							else
							{
								Trace.TraceError("Validation Error: {0}", message);
								result.Errors.Add(message);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Exceptions are stored with ToString, so the stack trace reaches the result,
					// not just the message.
					Trace.TraceError("Validation Error: {0}", ex.ToString());
					result.HasFatalErrors = true;
					result.Errors.Add(ex.ToString());
				}

				return result;
			}
		}

		/// <summary>
		/// Checks that GetUserValue and GetUserValues calls in entity security filters ask only for
		/// keys the resolver knows.
		/// </summary>
		internal class UserContextFunctionsValidator : ISemanticModelValidator
		{
			private readonly IUserKeysResolver _userKeysResolver;

			public UserContextFunctionsValidator(IUserKeysResolver userKeysResolver)
			{
				_userKeysResolver = userKeysResolver;
			}

			public ValidationResult Validate(SemanticModel model)
			{
				var result = new ValidationResult();
				// keys is null either when there is no resolver or when the resolver returns null;
				// both cases are treated the same way.
				var keys = _userKeysResolver != null ? _userKeysResolver.GetUserContextKeys() : null;
				var allKeys = keys != null ? keys.ToList() : null;
				var invalidKeys = new List<string>();
				foreach (var function in GetUserContextFunctions(model))
				{
					// Only reported when at least one user-context function exists, so a model
					// without such calls passes even with no resolver.
					if (keys == null)
					{
						result.HasFatalErrors = true;
						result.Errors.Add(SR.ModelValidator_NoUserContext);
						break;
					}

					// Only literal arguments are checked; arguments that are expressions or nested
					// calls are not compared against the key list.
					foreach (var literal in function.Arguments.Select(argument => argument.Node).OfType<LiteralNode>())
					{
						var key = literal.Value as string;
						if (string.IsNullOrEmpty(key))
						{
							result.HasFatalErrors = true;
							result.Errors.Add(SR.ModelValidator_InvalidUserContextFunctions);
							// Leaves only this function's argument loop; later functions are still
							// checked.
							break;
						}

						// List<string>.Contains compares strings ordinally, so a key that differs
						// from a known key only in letter case counts as unknown.
						if (!allKeys.Contains(key))
						{
							invalidKeys.Add(key);
						}
					}
				}

				// All unknown keys go into one message, quoted and comma-joined, with repeats
				// kept: unknown "Region" used twice and "Dept" used once give 'Region', 'Region',
				// 'Dept'.
				if (invalidKeys.Count > 0)
				{
					result.HasFatalErrors = true;
					result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.ModelValidator_InvalidKeysInUserContextFunctions,
						string.Join(", ", invalidKeys.Select(x => "'" + x + "'").ToArray())));
				}

				return result;
			}

			/// <summary>
			/// The anonymous-type projections reduce to a name filter; the name match is exact and
			/// case-sensitive.
			/// </summary>
			private static IEnumerable<FunctionNode> GetUserContextFunctions(SemanticModel model)
			{
				return GetExpressions(model)
					.SelectMany(expression => GetFunctions(expression), (expression, function) => new { expression, function })
					.Select(e => new { fp = e, name = e.function.FunctionName })
					.Where(e => e.name == "GetUserValue" || e.name == "GetUserValues")
					.Select(e => e.fp.function);
			}

			/// <summary>
			/// Only the attribute expressions of entities' default security filters are scanned; an
			/// expression shared by several entities is added once.
			/// </summary>
			private static IEnumerable<Expression> GetExpressions(SemanticModel model)
			{
				var result = new List<Expression>();
				foreach (var entity in model.Entities)
				{
					if (entity.DefaultSecurityFilter == null)
					{
						continue;
					}

					var attribute = entity.DefaultSecurityFilter.Attribute;
					if (attribute == null || attribute.Expression == null)
					{
						continue;
					}

					if (!result.Contains(attribute.Expression))
					{
						result.Add(attribute.Expression);
					}
				}

				return result;
			}

			/// <summary>
			/// Walks the call tree depth first, yielding the outer call before the calls nested in
			/// its arguments; it stops at any node that is not a FunctionNode, so a call inside a
			/// non-function node is not found.
			/// </summary>
			private static IEnumerable<FunctionNode> GetFunctions(Expression expression)
			{
				var functionNode = expression.Node as FunctionNode;
				if (functionNode == null)
				{
					yield break;
				}
				yield return functionNode;

				foreach (var argument in functionNode.Arguments)
				{
					foreach (var function in GetFunctions(argument))
					{
						yield return function;
					}
				}
			}
		}

		/// <summary>
		/// Warns about table-bound entities marked to collapse in roles whose attributes do not fit
		/// collapsing; exceptions become fatal.
		/// </summary>
		internal class CollapseInRolesValidator : ISemanticModelValidator
		{
			public ValidationResult Validate(SemanticModel model)
			{
				var result = new ValidationResult();
				try
				{
					// Direct cast: a data source view that is not relational throws, and the catch
					// below makes that fatal.
					var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
					foreach (var entity in model.Entities.Where(x => x.Binding != null && x.Binding.Type == BindingType.Table && IsCollapsed(x)))
					{
						// Having any default aggregate attribute is enough for a warning, and the
						// same entity can also get the attribute warning below.
						if (entity.DefaultAggregateAttributes.Count > 0)
						{
							var message = string.Format(CultureInfo.CurrentCulture, SR.ModelValidator_CollapsedEntityWithAggregateAttributes, entity.Name);
							result.Warnings.Add(message);
						}

						// Every attribute not listed among the default aggregate attributes has to
						// be column-bound and pointing at a foreign-key column, or a warning is
						// raised.
						var nonKeyAttributes = entity.Attributes.Except(entity.DefaultAggregateAttributes.Select(x => x.Attribute));
						if (nonKeyAttributes.Any(x => x.Binding == null || x.Binding.Type != BindingType.Column))
						{
							var message = string.Format(CultureInfo.CurrentCulture, SR.ModelValidator_CollapsedEntityWithAttributes, entity.Name);
							result.Warnings.Add(message);
						}
						else
						{
							var table = dataSourceView.Tables.Find(entity.Binding.Name);
							// Lazily evaluated; a column name that is not found gives null, which
							// is then passed to IsForeignKey.
							var columns = nonKeyAttributes.Select(x => table.Columns.Find(x.Binding.Name));
							if (columns.Any(column => !IsForeignKey(table, column)))
							{
								var message = string.Format(CultureInfo.CurrentCulture, SR.ModelValidator_CollapsedEntityWithAttributes, entity.Name);
								result.Warnings.Add(message);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError("Validation Error: {0}", ex.ToString());
					result.HasFatalErrors = true;
					result.Errors.Add(ex.ToString());
				}

				return result;
			}

			private static bool IsForeignKey(Table table, Column column)
			{
				// Only foreign keys whose UniqueConstraint is set count; the column has to be
				// among that constraint's columns.
				return table.ForeignKeyConstraints.Where(x => x.UniqueConstraint != null).Any(x => x.Columns.Contains(column));
			}

			/// <summary>
			/// The CollapseInRoles custom property may be a bool or a string: "TRUE" or "true"
			/// gives true, while "yes", "1" or any other type gives false.
			/// </summary>
			private static bool IsCollapsed(Entity entity)
			{
				var customProperty = entity.CustomProperties.Find("CollapseInRoles");
				if (customProperty == null)
				{
					return false;
				}

				if (customProperty.Value is bool)
				{
					return (bool)customProperty.Value;
				}

				if (customProperty.Value is string && string.Compare((string)customProperty.Value, "true", StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Compares the model's stored-procedure tables with the procedures the database reports,
		/// checking parameters first and then result-set columns.
		/// </summary>
		internal class StoredProceduresSchemaValidator : ISemanticModelValidator
		{
			private readonly IUserKeysResolver _userKeysResolver;
			private readonly IBindingFactory _bindingProvider;
			public StoredProceduresSchemaValidator(IUserKeysResolver userKeysResolver, IBindingFactory bindingFactory)
			{
				if (bindingFactory == null)
				{
					throw new ArgumentNullException("bindingFactory");
				}

				_userKeysResolver = userKeysResolver;
				_bindingProvider = bindingFactory;
			}

			public ValidationResult Validate(SemanticModel model)
			{
				if (model == null)
				{
					throw new ArgumentNullException("model");
				}

				var result = new ValidationResult();
				var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
				var procedureTables = dataSourceView.Tables.OfType<StoredProcedureTable>().ToList();
				if (procedureTables.Count == 0)
				{
					return result;
				}

				// Only the first data source is used; its connection string is changed in place
				// and restored in the finally block, including on the early returns.
				var dataSource = dataSourceView.DataSources.First();
				var originalConnectionString = dataSource.ConnectionString;
				try
				{
					if (_userKeysResolver != null)
					{
						dataSource.ConnectionString = _userKeysResolver.ConvertConnectionString(originalConnectionString);
					}
					using (var connection = dataSource.CreateConnection())
					{
						// A failed open is recorded as a non-fatal error, so Validate still goes
						// on to the tables validator, which tries to connect again.
						if (!OpenDbConnectionSafe(connection, result))
						{
							return result;
						}

						// ToDictionary throws if two database procedures map to the same binding
						// name, and that exception is not caught in this method.
						var procedures = connection.GetDataSourceSchema(SchemaType.StoredProcedures)
													.OfType<Procedure>()
													.ToDictionary(x => _bindingProvider.CreateTableBinding(x.Name, ((RelationalSchemaItem)x).Schema).Name);
						foreach (var procedureTable in procedureTables)
						{
							var binding = _bindingProvider.CreateTableBinding(((Table)procedureTable).DbTableName, ((Table)procedureTable).DbSchemaName).Name;
							if (!procedures.ContainsKey(binding))
							{
								result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureNotFound, binding));
								continue;
							}

							var actualProcedure = procedures[binding];
							ValidateProcedureParameters(result, binding, actualProcedure.Parameters, procedureTable.Parameters);
							// result is shared across the loop, so once any procedure has a fatal
							// parameter problem, column checks are skipped for it and for every
							// later procedure.
							if (result.HasFatalErrors)
							{
								continue;
							}
							// Runs the procedure in schema-only mode with parameter values
							// resolved from the matching entity, to learn the columns it returns.
							var columnsSchema = GetColumnsSchema(model, procedureTable, ResolveProcedureParameterValues(model, procedureTable));
							ValidateProcedureColumns(result, binding, columnsSchema, procedureTable.Columns);
						}
					}
				}
				finally
				{
					dataSource.ConnectionString = originalConnectionString;
				}

				return result;
			}

			private static void ValidateProcedureParameters(ValidationResult result, string binding, IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Parameter> schemaParameters, IEnumerable<FunctionParameter> procedureParameters)
			{
				// Database parameters that are missing from the model are fatal and all go into
				// one message.
				var notFoundParameterNames = schemaParameters.Select(p => p.Name).Where(name => procedureParameters.All(x => x.Name != name)).ToArray();
				if (notFoundParameterNames.Length > 0)
				{
					result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureParameterMissing,
						binding, string.Join(", ", notFoundParameterNames)));
					result.HasFatalErrors = true;
				}

				foreach (var parameter in procedureParameters)
				{
					var schemaParameter = schemaParameters.FirstOrDefault(x => x.Name == parameter.Name);
					// A model parameter the database lacks is an error but not fatal; a type
					// mismatch is fatal.
					if (schemaParameter == null)
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureParameterNotFound,
							binding, parameter.Name));
					}
					else if (schemaParameter.DataType != parameter.DataType)
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureParameterTypeNotMatched,
							binding, parameter.Name));
						result.HasFatalErrors = true;
					}
				}
			}

			/// <summary>
			/// Column problems are never fatal: missing, extra and mistyped columns only add
			/// errors. Names are matched exactly against DbColumnName.
			/// </summary>
			private static void ValidateProcedureColumns(ValidationResult result, string binding, IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> columnsSchema, IEnumerable<Column> procedureColumns)
			{
				var notFoundColumnNames = columnsSchema.Select(p => p.Name).Where(name => procedureColumns.All(x => x.DbColumnName != name)).ToArray();
				if (notFoundColumnNames.Length > 0)
				{
					result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureColumnMissing,
						binding, string.Join(", ", notFoundColumnNames)));
				}

				foreach (var column in procedureColumns)
				{
					var actualColumn = columnsSchema.FirstOrDefault(x => x.Name == column.DbColumnName);
					if (actualColumn == null)
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureColumnNotFound,
							binding, column.DbColumnName));
					}
					else if (actualColumn.DataType != column.Type)
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_ProcedureColumnTypeNotMatched,
							binding, column.DbColumnName));
					}
				}
			}

			private IEnumerable<ProcedureParameterDescription> ResolveProcedureParameterValues(SemanticModel model, StoredProcedureTable table)
			{
				var binding = _bindingProvider.CreateTableBinding(((Table)table).DbTableName, ((Table)table).DbSchemaName).Name;
				// The entity is found by comparing its binding name with one built by the same
				// factory; with no such entity, or one without parameters, the procedure is run
				// with none.
				var entity = model.Entities.FirstOrDefault(x => x.Binding != null && x.Binding.Name == binding);
				if (entity == null || entity.Parameters.Count == 0)
				{
					return new ProcedureParameterDescription[0];
				}

				// The resolver converts the parameter's Value, or its DefaultValue when Value is
				// null; DefaultValue is also passed to IfNotNull as the second argument.
				return entity.Parameters.Select(x => new ProcedureParameterDescription(x.Name, _userKeysResolver.IfNotNull(resolver => resolver.ConvertUserExpression(x.Value ?? x.DefaultValue), x.DefaultValue)));
			}

			private static IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> GetColumnsSchema(SemanticModel model, StoredProcedureTable table, IEnumerable<ProcedureParameterDescription> parameters)
			{
				// Uses the first data source's name and the model's command timeout for the
				// schema-only call.
				var dataSource = model.DataSourceView.DataSources.First();
				var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
				var procedure = new ProcedureDescription(dataSource.Name, table.DbTableName, table.DbSchemaName, parameters);
				return procedure.GetData(dataSourceView, GetDataBehavior.SchemaOnly, model.GetCommandTimeout()).GetSchema().OfType<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column>();
			}
		}

		/// <summary>
		/// Checks that each physical table in the data source view exists in the database and that
		/// its columns match.
		/// </summary>
		internal class TablesSchemaValidator : ISemanticModelValidator
		{
			private readonly IUserKeysResolver _userKeysResolver;
			private readonly IBindingFactory _bindingProvider;

			public TablesSchemaValidator(IUserKeysResolver userKeysResolver, IBindingFactory bindingFactory)
			{
				if (bindingFactory == null)
				{
					throw new ArgumentNullException("bindingFactory");
				}

				_userKeysResolver = userKeysResolver;
				_bindingProvider = bindingFactory;
			}
			public ValidationResult Validate(SemanticModel model)
			{
				if (model == null)
				{
					throw new ArgumentNullException("model");
				}

				var result = new ValidationResult();
				var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
				// Returns at once when there are no tables, so no connection is opened.
				var tables = dataSourceView.Tables.OfType<Table>().ToList();
				if (tables.Count == 0)
				{
					return result;
				}

				var dataSource = dataSourceView.DataSources.First();
				var originalConnectionString = dataSource.ConnectionString;
				try
				{
					if (_userKeysResolver != null)
					{
						dataSource.ConnectionString = _userKeysResolver.ConvertConnectionString(originalConnectionString);
					}
					using (var connection = dataSource.CreateConnection())
					{
						if (!OpenDbConnectionSafe(connection, result))
						{
							return result;
						}
						var dbTables = connection.GetDataSourceSchema(SchemaType.Tables)
													.OfType<TableItem>()
													.ToDictionary(x => _bindingProvider.CreateTableBinding(x.Name, ((RelationalSchemaItem)x).Schema).Name);
						foreach (var table in tables)
						{
							// Logical and stored-procedure tables have no physical table to
							// compare; procedures are handled by the previous validator.
							if (table is LogicalTable || table is StoredProcedureTable)
							{
								continue;
							}

							var binding = _bindingProvider.CreateTableBinding(table.DbTableName, table.DbSchemaName).Name;
							if (!dbTables.ContainsKey(binding))
							{
								result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_TableNotFound, binding));
								continue;
							}

							if (result.HasFatalErrors)
							{
								continue;
							}

							ValidateTableColumns(result, binding, dbTables[binding].Columns, table.Columns);
						}
					}
				}
				finally
				{
					dataSource.ConnectionString = originalConnectionString;
				}

				return result;
			}

			/// <summary>
			/// Logical columns are skipped. A type difference is accepted when the model type is
			/// castable to the database type, so only types that differ and cannot be cast are
			/// reported, and then as non-fatal errors.
			/// </summary>
			private static void ValidateTableColumns(ValidationResult result, string binding, IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> columnsSchema, IEnumerable<Column> tableColumns)
			{
				foreach (var column in tableColumns)
				{
					if (column is LogicalColumn)
					{
						continue;
					}

					var actualColumn = columnsSchema.FirstOrDefault(x => x.Name == column.DbColumnName);
					if (actualColumn == null)
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_TableColumnNotFound,
							binding, column.DbColumnName));
					}
					else if (actualColumn.DataType != column.Type && !column.Type.IsCastableTo(actualColumn.DataType))
					{
						result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.DataSourceViewResourceValidator_TableColumnTypeNotMatched,
							binding, column.DbColumnName));
					}
				}
			}
		}

		#endregion
		#region Utility

		/// <summary>
		/// Creates the definition before parsing, so the out value is set even when loading throws.
		/// </summary>
		private static ValidationResult ValidateSemanticModelLoading(Stream modelStream, out SemanticModelDefinition modelDef)
		{
			var result = new ValidationResult();
			modelDef = new SemanticModelDefinition();
			try
			{
				var settings = new LancerXmlReaderSettings
				{
					ValidationType = ValidationType.Schema,
					ValidationEventHandler = (sender, args) =>
					{
						var info = sender as IXmlLineInfo;
						switch (args.Severity)
						{
							case XmlSeverityType.Warning:
							{
								Trace.TraceWarning(Diagnostics.FormatMessage(info, string.Format("Validation Warning: {0}", args.Message)));
								result.Warnings.Add(Diagnostics.FormatMessage(info, args.Message));
								break;
							}
							case XmlSeverityType.Error:
							{
								Trace.TraceError(Diagnostics.FormatMessage(info, string.Format("Validation Error: {0}", args.Message)));
								result.Errors.Add(Diagnostics.FormatMessage(info, args.Message));
								break;
							}
							default:
								// Thrown inside Load, so it reaches the general catch below and
								// makes the result fatal.
								throw new ArgumentOutOfRangeException("args", args.Severity, "Specified XmlSeveretyType is not supported.");
						}
					}
				};
				modelDef.Load(modelStream, settings);
			}
			catch (SerializationException ex)
			{
				// A serialization failure is an ordinary error here; Validate makes it fatal only
				// if no model was produced.
				result.Errors.Add(ex.Message);
				return result;
			}
			catch (Exception ex)
			{
				// Any other failure is fatal; unlike the validators, only ex.Message goes into the
				// result, while the full text goes to the trace.
				Trace.TraceError("Validation Error: {0}", ex.ToString());
				result.HasFatalErrors = true;
				result.Errors.Add(ex.Message);
			}

			return result;
		}

		#region DB Utils

		/// <summary>
		/// Turns an open failure into an error message and a false return, so callers can return
		/// their result without catching anything.
		/// </summary>
		private static bool OpenDbConnectionSafe(IDbConnection connection, ValidationResult result)
		{
			try
			{
				connection.Open();
			}
			catch (Exception openException)
			{
				result.Errors.Add(string.Format(CultureInfo.CurrentCulture, SR.ModelInvalidConnectionString_WithException, openException.Message));
				return false;
			}
			return true;
		}
		#endregion
		#endregion
	}
}
