/*
 * Validates a serialized semantic model resource in two stages. First it loads the stream with XML
 * schema validation and collects schema warnings and errors. Then, if a model was produced, it
 * passes the model to a fixed chain of nested validators and merges their results into one
 * ValidationResult. The chain compiles the model, checks GetUserValue and GetUserValues keys
 * against the user context, warns about collapsed table entities with unsuitable attributes, and
 * compares stored procedures and tables with the live database schema. The user keys resolver and
 * binding factory are read from the service site once and shared by the nested validators that
 * need them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Servicing;
using QuaveRen.Server.Validation.Resources;

using QuaveRen.Server.Servicing;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticProvider.Compilation;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;
using Parameter = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Parameter;

namespace QuaveRen.Server.Validation.Validators
{
    /// <summary>
    /// Keeps no per-call state beyond the two services captured at construction, so one instance
    /// can validate any number of streams.
    /// </summary>
    internal sealed class SemanticModelResourceValidator : IResourceValidator
    {
        #region Fields

        /// <summary>
        /// May be null. In that case the user context check fails any model that calls GetUserValue
        /// or GetUserValues, and the schema checks use the stored connection string unchanged.
        /// </summary>
        private readonly IUserKeysResolver _userKeysResolver;
        /// <summary>
        /// Never null after construction because of the fallback below, which matters because the
        /// stored-procedure and table validators throw on a null factory.
        /// </summary>
        private readonly IBindingFactory _bindingFactory;

        #endregion

        #region Ctor

        public SemanticModelResourceValidator(QuaveRen.Server.Servicing.IServiceProvider site)
        {
            if (site == null)
                throw new ArgumentNullException("site");
            _userKeysResolver = site.Get<IUserKeysResolver>();
            _bindingFactory = site.Get<IBindingFactory>() ?? new RelationalDataSourceViewProvider();
        }

        #endregion

        #region IResourceValidator 

        /// <summary>
        /// Runs loading first and then each nested validator in list order, merging every result
        /// into the loading result. The loop stops as soon as the accumulated result has its fatal
        /// flag set, so a validator listed later runs only while no fatal error has been recorded.
        /// </summary>
        public ValidationResult Validate(Stream stream)
        {
            SemanticModelDefinition modelDef;
            var result = ValidateSemanticModelLoading(stream, out modelDef);

            // modelDef itself is never null, because the loader assigns it before trying to load.
            // A null Model means loading failed or produced nothing, and that case is always
            // reported as fatal.
            if (modelDef.Model != null)
            {
                // Order matters: the compile check comes first and the two database-backed checks
                // come last, since the loop breaks at the first fatal result.
                var source = new List<ISemanticModelValidator>
                {
                    new ModelCompilingValidator(),
                    new UserContextFunctionsValidator(_userKeysResolver),
                    new CollapseInRolesValidator(),
                    new StoredProceduresSchemaValidator(_userKeysResolver, _bindingFactory),
                    new TablesSchemaValidator(_userKeysResolver, _bindingFactory)
                };

                foreach (var validator in source)
                {
                    result.MergeWith(validator.Validate(modelDef.Model));
                    // Checked after merging, so the validator that raised the fatal error still
                    // has its messages reported. A fatal flag already set during loading does not
                    // stop the first validator from running.
                    if (result.HasFatalErrors)
                        break;
                }
            }
            else
            {
                result.HasFatalErrors = true;
            }

            return result;
        }

        #endregion

        #region Private static methods

        /// <summary>
        /// Loads the definition with schema validation and turns every problem into result entries
        /// instead of throwing. Schema warnings, schema errors and a SerializationException are
        /// recorded without setting the fatal flag. Any other exception is traced and marks the
        /// result fatal. Validate then decides fatality again from whether modelDef.Model was set.
        /// </summary>
        private static ValidationResult ValidateSemanticModelLoading(Stream modelStream, out SemanticModelDefinition modelDef)
        {
            var result = new ValidationResult();
            // Assigned before the try so the out parameter is always a usable object, even when
            // loading throws.
            modelDef = new SemanticModelDefinition();

            try
            {
                var settings = new LancerXmlReaderSettings
                {
                    ValidationType = ValidationType.Schema,
                    ValidationEventHandler = (sender, args) =>
                    {
                        // The handler closes over result, so schema messages raised during Load
                        // land in the same object this method returns. The sender is cast to
                        // IXmlLineInfo to give Diagnostics.FormatMessage position information; if
                        // the sender does not implement it, null is passed on.
                        var xmlInfo = sender as IXmlLineInfo;

                        switch (args.Severity)
                        {
                            case XmlSeverityType.Warning:
                                // The traced text carries a Validation Warning prefix, while the
                                // stored text is the formatted message alone; errors below follow
                                // the same pattern.
                                Trace.TraceWarning(
                                    Diagnostics.FormatMessage(xmlInfo, string.Format("Validation Warning: {0}", args.Message)));
                                result.Warnings.Add(Diagnostics.FormatMessage(xmlInfo, args.Message));
                                break;
                            case XmlSeverityType.Error:
                                Trace.TraceError(Diagnostics.FormatMessage(xmlInfo, string.Format("Validation Error: {0}", args.Message)));
                                result.Errors.Add(Diagnostics.FormatMessage(xmlInfo, args.Message));
                                break;
                            default:
                                // XmlSeverityType defines only Error and Warning, so this branch
                                // is reached only for a value outside the enum.
                                throw new ArgumentOutOfRangeException("args", args.Severity,
                                    "Specified XmlSeveretyType is not supported.");
                        }
                    }
                };

                try
                {
                    // Messages reported through the handler during this call do not set the fatal
                    // flag, so a model that loads with schema errors still goes on to the nested
                    // validators.
                    modelDef.Load(modelStream, settings);
                }
                catch (SerializationException exc)
                {
                    // A serialization failure is recorded as a plain error, not a fatal one, and
                    // the method returns at once. Validate still treats the run as fatal if no
                    // Model was set.
                    result.Errors.Add(exc.Message);
                    return result;
                }
            }
            catch (Exception exception)
            {
                // Reached for any other exception from building the settings or from Load,
                // including one thrown by the handler if it propagates out of Load. The full
                // exception is traced, but only its message is stored.
                Trace.TraceError("Validation Error: {0}", exception.ToString());

                result.HasFatalErrors = true;
                result.Errors.Add(exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Opens the connection and turns any failure into an error entry built from the exception
        /// message. It returns false so the schema validators can return early, and leaves the
        /// fatal flag unchanged.
        /// </summary>
        private static bool OpenDbConnectionSafe(IDbConnection connection, ValidationResult result)
        {
            try
            {
                connection.Open();
                return true;
            }
            catch (Exception exc)
            {
                result.Errors.Add(string.Format(SR.ModelInvalidConnectionString_WithException, exc.Message));
                return false;
            }
        }

        #endregion

        #region Nested Validators

        #region ModelCompilingValidator

        /// <summary>
        /// Compiles the model with a new RelationalDataSourceViewProvider, not with the injected
        /// binding factory. An unsuccessful compilation always marks the result fatal, even when
        /// every reported entry has Warning level. Warning-level entries go to Warnings and every
        /// other level goes to Errors. Exceptions are traced and stored with their full text,
        /// including the stack trace, and also mark the result fatal.
        /// </summary>
        internal class ModelCompilingValidator : ISemanticModelValidator
        {
            #region ISemanticModelValidator

            public ValidationResult Validate(SemanticModel model)
            {
                if (model == null)
                    throw new ArgumentNullException("model");


                var result = new ValidationResult();

                try
                {
                    var provider = new RelationalDataSourceViewProvider();
                    CompilationResult compilationResult = provider.Compile(model);

                    if (!compilationResult.IsSuccessful)
                    {
                        result.HasFatalErrors = true;

                        foreach (var error in compilationResult.Errors)
                        {
                            // The level is part of the message text, so a Warning-level entry
                            // still shows its level after it is filed under Warnings.
                            string message = string.Format(SR.ModelValidator_CompilationErrorFormat, error.Level, error.Message);
                            switch (error.Level)
                            {
                                case ErrorLevel.Warning:
                                    Trace.TraceWarning("Validation Error: {0}", message);
                                    result.Warnings.Add(message);
                                    break;

                                default:
                                    Trace.TraceError("Validation Error: {0}", message);
                                    result.Errors.Add(message);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Trace.TraceError("Validation Error: {0}", exception.ToString());
                    result.HasFatalErrors = true;
                    result.Errors.Add(exception.ToString());
                }

                return result;
            }

            #endregion
        }

        #endregion

        #region UserContextFunctionsValidator

        /// <summary>
        /// Checks the literal keys passed to GetUserValue and GetUserValues inside entity default
        /// security filters against the keys the resolver reports. A model without such calls
        /// passes even when no resolver or no keys are available.
        /// </summary>
        internal class UserContextFunctionsValidator : ISemanticModelValidator
        {
            #region Fields

            private readonly IUserKeysResolver _userKeysResolver;

            #endregion

            #region Ctor

            public UserContextFunctionsValidator(IUserKeysResolver userKeysResolver)
            {
                _userKeysResolver = userKeysResolver;
            }

            #endregion

            #region ISemanticModelValidator

            public ValidationResult Validate(SemanticModel model)
            {
                var result = new ValidationResult();

                // Both values stay null when there is no resolver or it returns null. The list
                // copy is what the key lookups below search with Contains.
                var userContextKeys = _userKeysResolver != null ? _userKeysResolver.GetUserContextKeys() : null;
                var userContextKeysList = userContextKeys != null ? userContextKeys.ToList() : null;
                List<string> invalidKeys = new List<string>();
                foreach (var function in GetUserContextFunctions(model))
                {
                    // The null check sits inside the loop, so missing keys matter only once a user
                    // context function is found. The first such function ends validation with a
                    // single fatal error.
                    if (userContextKeys == null)
                    {
                        result.HasFatalErrors = true;
                        result.Errors.Add(SR.ModelValidator_NoUserContext);
                        return result;
                    }

                    // Only literal arguments are checked here. An argument that is itself a
                    // function call is reached separately through GetFunctions and checked if it
                    // carries one of the two names.
                    foreach (var literalNode in function.Arguments.Select(argument => argument.Node).OfType<LiteralNode>())
                    {
                        // A literal that is not a string, or is an empty string, marks the result
                        // fatal and stops checking the rest of this function's arguments. The
                        // outer loop continues, so each such function adds the same message again.
                        var functionArgumentKey = literalNode.Value as string;
                        if (string.IsNullOrEmpty(functionArgumentKey))
                        {
                            result.HasFatalErrors = true;
                            result.Errors.Add(SR.ModelValidator_InvalidUserContextFunctions);
                            break;
                        }

                        // Unknown keys are collected rather than reported one by one, and a key
                        // used twice appears twice. For example, with known keys Region and Dept
                        // and a call GetUserValue("Site"), invalidKeys becomes [Site].
                        if (!userContextKeysList.Contains(functionArgumentKey))
                        {
                            invalidKeys.Add(functionArgumentKey);
                        }
                    }
                }

                if (invalidKeys.Count > 0)
                {
                    result.HasFatalErrors = true;
                    // All unknown keys go into one fatal message, quoted and comma-joined, e.g.
                    // 'Site', 'Zone'.
                    result.Errors.Add(string.Format(SR.ModelValidator_InvalidKeysInUserContextFunctions, string.Join(", ", invalidKeys.Select(x => "'" + x + "'").ToArray())));
                }

                return result;
            }

            #endregion

            #region Private static methods

            /// <summary>
            /// Expands every collected expression into its function nodes and keeps those whose
            /// name is exactly GetUserValue or GetUserValues. The anonymous pairs carry the
            /// expression along, but only the function is returned.
            /// </summary>
            private static IEnumerable<FunctionNode> GetUserContextFunctions(SemanticModel model)
            {
                return GetExpressions(model)
                    .SelectMany(expression => GetFunctions(expression), (expression, function) => new { expression, function })
                    .Select(e => new { e, name = e.function.FunctionName })
                    .Where(e => e.name == "GetUserValue" || e.name == "GetUserValues")
                    .Select(e => e.e.function);
            }

            /// <summary>
            /// Gathers only the expressions of default security filter attributes, skipping
            /// entities without a filter, an attribute or an expression. Contains keeps a single
            /// copy when several entities share an expression that compares equal.
            /// </summary>
            private static IEnumerable<Expression> GetExpressions(SemanticModel model)
            {
                var expressions = new List<Expression>();
                foreach (var entity in model.Entities)
                {
                    if (entity.DefaultSecurityFilter != null)
                    {
                        var defaultSecurityFilterAttribute = entity.DefaultSecurityFilter.Attribute;
                        if (defaultSecurityFilterAttribute != null && defaultSecurityFilterAttribute.Expression != null)
                        {
                            if (!expressions.Contains(defaultSecurityFilterAttribute.Expression))
                            {
                                expressions.Add(defaultSecurityFilterAttribute.Expression);
                            }
                        }
                    }
                }

                return expressions;
            }

            /// <summary>
            /// Walks function nodes in pre-order, yielding each function before the functions among
            /// its arguments. Recursion continues only while each level is a function node, so a
            /// function nested under an expression whose root is not a function is not reached.
            /// </summary>
            private static IEnumerable<FunctionNode> GetFunctions(Expression expression)
            {
                var function = expression.Node as FunctionNode;
                if (function != null)
                {
                    yield return function;

                    foreach (var arg in function.Arguments)
                    {
                        foreach (var childFunction in GetFunctions(arg))
                        {
                            yield return childFunction;
                        }
                    }
                }
            }

            #endregion
        }

        #endregion

        #region CollapseInRolesValidator

        /// <summary>
        /// Inspects entities bound to a table whose CollapseInRoles custom property is true. It
        /// reports aggregate attributes, or attributes that are not foreign-key columns of the
        /// bound table, as warnings only. Any exception, such as a data source view that is not
        /// relational, becomes a fatal error instead.
        /// </summary>
        internal class CollapseInRolesValidator : ISemanticModelValidator
        {
            #region ISemanticModelValidator

            public ValidationResult Validate(SemanticModel model)
            {
                var result = new ValidationResult();

                try
                {
                    var relationalDataSourceView = (RelationalDataSourceView)model.DataSourceView;

                    foreach (var entity in model.Entities.Where(x => x.Binding != null && x.Binding.Type == BindingType.Table && IsCollapsed(x)))
                    {
                        //Collapsed entities must not have aggregate attributes.
                        if (entity.DefaultAggregateAttributes.Count > 0)
                        {
                            var warning = string.Format(SR.ModelValidator_CollapsedEntityWithAggregateAttributes, entity.Name);
                            result.Warnings.Add(warning);
                        }

                        //Collapsed entities must not have any other attributes except foreign keys.
                        var attributes = entity.Attributes.Except(entity.DefaultAggregateAttributes.Select(x => x.Attribute));
                        // An attribute that is unbound or bound to something other than a column
                        // triggers the warning here and skips the foreign-key check below. As a
                        // result, an entity gets at most one attribute warning in addition to the
                        // aggregate one.
                        if (attributes.Any(x => x.Binding == null || x.Binding.Type != BindingType.Column))
                        {
                            var warning = string.Format(SR.ModelValidator_CollapsedEntityWithAttributes, entity.Name);
                            result.Warnings.Add(warning);
                        }
                        else
                        {
                            // The table is found by the entity binding name, and each remaining
                            // attribute's column by its binding name. Every such column must
                            // belong to a qualifying foreign key, otherwise the entity gets the
                            // same warning as the unbound case.
                            var table = relationalDataSourceView.Tables.Find(entity.Binding.Name);
                            if (attributes.Select(x => table.Columns.Find(x.Binding.Name)).Any(column => !IsForeignKey(table, column)))
                            {
                                var warning = string.Format(SR.ModelValidator_CollapsedEntityWithAttributes, entity.Name);
                                result.Warnings.Add(warning);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Trace.TraceError("Validation Error: {0}", exception.ToString());
                    result.HasFatalErrors = true;
                    result.Errors.Add(exception.ToString());
                }

                return result;
            }

            #endregion

            #region Private static methods

            /// <summary>
            /// A column counts only if it appears in a foreign key constraint whose
            /// UniqueConstraint is set; constraints without one are ignored.
            /// </summary>
            private static bool IsForeignKey(Table table, QuaveRen.DataModel.RelationalProvider.Definition.Column column)
            {
                return
                    table.ForeignKeyConstraints.Where(x => x.UniqueConstraint != null)
                        .Any(x => x.Columns.Contains(column));
            }

            /// <summary>
            /// Accepts a bool value as is, or a string equal to true ignoring case. For example,
            /// "TRUE" gives true, while "yes", the number 1 or a missing property gives false.
            /// </summary>
            private static bool IsCollapsed(Entity entity)
            {
                var p = entity.CustomProperties.Find("CollapseInRoles");
                if (p == null)
                    return false;

                if (p.Value is bool)
                    return (bool)p.Value;

                return p.Value is string && string.Compare((string)p.Value, "true", StringComparison.OrdinalIgnoreCase) == 0;
            }

            #endregion
        }

        #endregion

        #region StoredProceduresSchemaValidator

        /// <summary>
        /// Compares each stored-procedure table in the data source view with the procedures in the
        /// database. It checks that the procedure exists, that parameter names and types match, and
        /// that the columns match those the procedure returns when run for its schema. Names on
        /// both sides pass through the binding factory, so they are matched in the same form.
        /// </summary>
        internal class StoredProceduresSchemaValidator : ISemanticModelValidator
        {
            #region Fields

            private readonly IUserKeysResolver _userKeysResolver;
            private readonly IBindingFactory _bindingProvider;

            #endregion

            #region Ctor

            public StoredProceduresSchemaValidator(IUserKeysResolver userKeysResolver, IBindingFactory bindingFactory)
            {
                if (bindingFactory == null)
                    throw new ArgumentNullException("bindingFactory");

                _userKeysResolver = userKeysResolver;
                _bindingProvider = bindingFactory;
            }

            #endregion

            #region ISemanticModelValidator

            public ValidationResult Validate(SemanticModel model)
            {
                if (model == null)
                    throw new ArgumentNullException("model");

                var result = new ValidationResult();

                // The cast throws if the data source view is not relational. This validator has a
                // finally but no catch, so that exception and any other propagate out of Validate.
                var dsv = (RelationalDataSourceView)model.DataSourceView;
                var tables = dsv.Tables.OfType<StoredProcedureTable>().ToList();
                // Returning before touching the data source means a model with no stored-procedure
                // tables never opens a connection.
                if (tables.Count == 0)
                    return result;

                // Only the first data source is checked, and First throws when there is none.
                var ds = model.DataSourceView.DataSources.First();

                // The original string is kept so the finally block can restore it. The converted
                // string is written onto the data source object only while this check runs, and it
                // is restored on the early returns too.
                var connectionString = ds.ConnectionString;
                try
                {
                    if (_userKeysResolver != null)
                    {
                        ds.ConnectionString = _userKeysResolver.ConvertConnectionString(connectionString);
                    }

                    using (var connection = ds.CreateConnection())
                    {
                        if (!OpenDbConnectionSafe(connection, result))
                            return result;

                        // Keys are binding names built from each procedure's name and schema, so
                        // they compare directly with the bindings made from model tables below.
                        // Two procedures with the same binding name make ToDictionary throw.
                        var procSchema = connection.GetDataSourceSchema(SchemaType.StoredProcedures)
                            .OfType<Procedure>().ToDictionary(x => _bindingProvider.CreateTableBinding(x.Name, x.Schema).Name);

                        foreach (var table in tables)
                        {
                            var binding = _bindingProvider.CreateTableBinding(table.DbTableName, table.DbSchemaName).Name;

                            if (!procSchema.ContainsKey(binding))
                            {
                                result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_ProcedureNotFound, binding));
                                continue;
                            }

                            var procedureItem = procSchema[binding];

                            ValidateProcedureParameters(result, binding, procedureItem.Parameters, table.Parameters);

                            // HasFatalErrors accumulates over the loop. Once any procedure has a
                            // fatal parameter problem, column checks are skipped for it and for
                            // every later procedure, although their existence and parameters are
                            // still checked.
                            if (result.HasFatalErrors)
                                continue;

                            // The column schema comes from running the procedure in schema mode,
                            // with parameter values resolved from the entity bound to the same
                            // procedure.
                            ValidateProcedureColumns(
                                result,
                                binding,
                                GetColumnsSchema( model, table, ResolveProcedureParameterValues(model, table)),
                                table.Columns);
                        }
                    }
                }
                finally
                {
                    ds.ConnectionString = connectionString;
                }

                return result;
            }

            #endregion

            #region Private methods

            /// <summary>
            /// schemaParameters are the database procedure's parameters and procedureParameters are
            /// the model table's. A database parameter absent from the model is fatal, and so is a
            /// type mismatch; a model parameter the database lacks is only an error. For example,
            /// database A, B against model B, C gives a fatal missing A and a non-fatal not-found
            /// C.
            /// </summary>
            private static void ValidateProcedureParameters(
                ValidationResult result,
                string binding,
                IEnumerable<Parameter> schemaParameters,
                IEnumerable<FunctionParameter> procedureParameters)
            {
                var missingParameters = schemaParameters.Select(p => p.Name).Where(
                    name => procedureParameters.All(x => x.Name != name)).ToArray();
                if (missingParameters.Length != 0)
                {
                    result.Errors.Add(string.Format(
                        SR.DataSourceViewResourceValidator_ProcedureParameterMissing, binding,
                        string.Join(", ", missingParameters)));

                    result.HasFatalErrors = true;
                }

                foreach (var parameter in procedureParameters)
                {
                    var schemaParameter = schemaParameters.FirstOrDefault(x => x.Name == parameter.Name);
                    if (schemaParameter == null)
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_ProcedureParameterNotFound, binding,
                            parameter.Name));
                        continue;
                    }

                    if (schemaParameter.DataType != parameter.DataType)
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_ProcedureParameterTypeNotMatched, binding,
                            parameter.Name));
                        result.HasFatalErrors = true;
                    }
                }
            }

            /// <summary>
            /// Mirrors the parameter check for result columns, but nothing here is fatal. Returned
            /// columns the model lacks, model columns the procedure does not return, and exact type
            /// mismatches are each recorded as errors, matched by the model column's DbColumnName.
            /// </summary>
            private static void ValidateProcedureColumns(
                ValidationResult result,
                string binding,
                IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> columnsSchema,
                IEnumerable<QuaveRen.DataModel.RelationalProvider.Definition.Column> procedureColumns)
            {
                var missingColumns = columnsSchema.Select(p => p.Name).Where(
                    name => procedureColumns.All(x => x.DbColumnName != name)).ToArray();
                if (missingColumns.Length != 0)
                {
                    result.Errors.Add(string.Format(
                        SR.DataSourceViewResourceValidator_ProcedureColumnMissing, binding,
                        string.Join(", ", missingColumns)));
                }

                foreach (var column in procedureColumns)
                {
                    var schemaColumn = columnsSchema.FirstOrDefault(x => x.Name == column.DbColumnName);
                    if (schemaColumn == null)
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_ProcedureColumnNotFound, binding,
                            column.DbColumnName));
                        continue;
                    }

                    if (schemaColumn.DataType != column.Type)
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_ProcedureColumnTypeNotMatched, binding,
                            column.DbColumnName));
                    }
                }
            }

            /// <summary>
            /// Finds the entity bound to the same binding name as the procedure table; with no such
            /// entity or no parameters, the procedure is described with none. Otherwise each entity
            /// parameter becomes a named description whose value comes from IfNotNull on the
            /// resolver: ConvertUserExpression applied to Value, or to DefaultValue when Value is
            /// null, with DefaultValue as the alternative argument. The Select is deferred, so
            /// these conversions run only when the sequence is enumerated.
            /// </summary>
            private IEnumerable<ProcedureParameterDescription> ResolveProcedureParameterValues(SemanticModel model, StoredProcedureTable table)
            {
                var binding = _bindingProvider.CreateTableBinding(table.DbTableName, table.DbSchemaName).Name;

                var entity = model.Entities.FirstOrDefault(x => x.Binding != null && x.Binding.Name == binding);
                if (entity == null || entity.Parameters.Count == 0)
                {
                    return new ProcedureParameterDescription[0];
                }

                return entity.Parameters.Select(x => new ProcedureParameterDescription(x.Name, _userKeysResolver.IfNotNull(r => r.ConvertUserExpression(x.Value ?? x.DefaultValue), (object)x.DefaultValue)));
            }

            /// <summary>
            /// Describes the procedure by the first data source's name and the table's procedure
            /// and schema names. It then fetches data in schema mode with the model's command
            /// timeout and keeps only the column entries of the returned schema.
            /// </summary>
            private static IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> GetColumnsSchema(
                    SemanticModel model,
                    StoredProcedureTable table,
                    IEnumerable<ProcedureParameterDescription> parameters)
            {
                var dataSource = model.DataSourceView.DataSources.First();
                var dsv = (RelationalDataSourceView)model.DataSourceView;
                var description = new ProcedureDescription(dataSource.Name, table.DbTableName, table.DbSchemaName, parameters);
                var data = description.GetData(dsv, GetDataBehavior.Schema, model.GetCommandTimeout());
                return data.GetSchema().OfType<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column>();
            }

            #endregion
        }

        #endregion

        #region TablesSchemaValidator

        /// <summary>
        /// Checks that each physical table in the data source view exists in the database, and that
        /// its non-logical columns exist with an equal or castable type. Unlike the procedure
        /// check, it does not report database columns the model leaves out, and it never marks a
        /// result fatal itself.
        /// </summary>
        internal class TablesSchemaValidator : ISemanticModelValidator
        {
            #region Fields

            private readonly IUserKeysResolver _userKeysResolver;
            private readonly IBindingFactory _bindingProvider;

            #endregion

            #region Ctor

            public TablesSchemaValidator(IUserKeysResolver userKeysResolver, IBindingFactory bindingFactory)
            {
                if (bindingFactory == null)
                    throw new ArgumentNullException("bindingFactory");

                _userKeysResolver = userKeysResolver;
                _bindingProvider = bindingFactory;
            }

            #endregion

            #region ISemanticModelValidator

            public ValidationResult Validate(SemanticModel model)
            {
                if (model == null)
                    throw new ArgumentNullException("model");

                var result = new ValidationResult();

                var dsv = (RelationalDataSourceView)model.DataSourceView;
                // The empty check counts every Table instance, including the kinds the loop skips,
                // so a model holding only those still opens a connection.
                var tables = dsv.Tables.OfType<Table>().ToList();
                if (tables.Count == 0)
                    return result;

                var ds = model.DataSourceView.DataSources.First();

                // Same temporary swap and restore of the connection string as the procedure check,
                // covering the early return as well.
                var connectionString = ds.ConnectionString;
                try
                {
                    if (_userKeysResolver != null)
                    {
                        ds.ConnectionString = _userKeysResolver.ConvertConnectionString(connectionString);
                    }

                    using (var connection = ds.CreateConnection())
                    {
                        if (!OpenDbConnectionSafe(connection, result))
                            return result;

                        // Binding names from the factory key both sides, so database tables and
                        // model tables meet in the same form. Duplicate names make ToDictionary
                        // throw.
                        var tablesSchema =
                            connection.GetDataSourceSchema(SchemaType.TablesWithColumns).OfType<TableItem>().ToDictionary(
                                x => _bindingProvider.CreateTableBinding(x.Name, x.Schema).Name);

                        foreach (var table in tables)
                        {
                            if (table is LogicalTable || table is StoredProcedureTable)
                                continue;

                            var binding = _bindingProvider.CreateTableBinding(table.DbTableName, table.DbSchemaName).Name;

                            if (!tablesSchema.ContainsKey(binding))
                            {
                                // A missing table is an error but not fatal, and checking
                                // continues with the next table.
                                result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_TableNotFound, binding));
                                continue;
                            }

                            if (result.HasFatalErrors)
                                continue;

                            var tableItem = tablesSchema[binding];
                            var tableColumns = table.Columns;
                            ValidateTableColumns(result, binding, tableItem.Columns, tableColumns);
                        }
                    }
                }
                finally
                {
                    ds.ConnectionString = connectionString;
                }

                return result;
            }

            #endregion

            #region Private methods

            private static void ValidateTableColumns(
                ValidationResult result,
                string binding,
                IEnumerable<QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column> columnsSchema,
                IEnumerable<QuaveRen.DataModel.RelationalProvider.Definition.Column> tableColumns)
            {
                foreach (var column in tableColumns)
                {
                    // Logical columns have no database counterpart and are skipped.
                    if (column is LogicalColumn)
                        continue;

                    var schemaColumn = columnsSchema.FirstOrDefault(x => x.Name == column.DbColumnName);
                    if (schemaColumn == null)
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_TableColumnNotFound, binding,
                            column.DbColumnName));
                        continue;
                    }

                    // A type difference is reported only when the model column's type cannot be
                    // cast to the database column's type. This is looser than the exact match used
                    // for procedure columns.
                    if (schemaColumn.DataType != column.Type && !column.Type.IsCastableTo(schemaColumn.DataType))
                    {
                        result.Errors.Add(string.Format(SR.DataSourceViewResourceValidator_TableColumnTypeNotMatched, binding,
                            column.DbColumnName));
                    }
                }
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
