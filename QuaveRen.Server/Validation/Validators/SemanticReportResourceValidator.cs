/*
 * Loads a report's XML, keeps the data sources whose provider marks them as semantic, and checks
 * their connection strings and the semantic queries of the data sets that use them against a model
 * taken from the service provider at construction. Validate does the selection and collects
 * messages; Compile reads each query's command text, binds it to the model and walks its
 * hierarchies and measure groups; Resolve walks each expression tree and reports attribute or
 * entity references left null. Child and Children match elements by local name only. Any message
 * collected makes the whole result fatal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Validation.Validators
{
    /// <summary>
    /// Validates a semantic report against the model it is bound to: the report must have a
    /// semantic data source with a model connection string, and the semantic queries of its data
    /// sets must resolve every entity and attribute they name in the model.
    /// </summary>
    internal sealed class SemanticReportResourceValidator : IResourceValidator
    {
        /// <summary>
        /// Value of a data source's DataProvider element that marks it as semantic; the comparison
        /// is ordinal, so case matters.
        /// </summary>
        private const string SemanticDataProviderName = "SemanticDP";

        private readonly SemanticModel _model;

        public SemanticReportResourceValidator(IServiceProvider site)
        {
            if (site == null)
                throw new ArgumentNullException("site");

            // The model is null when the factory is used without one; the report is then unbound.
            _model = site.Get<SemanticModel>();
        }

        public ValidationResult Validate(Stream stream)
        {
            XDocument report;
            try
            {
                report = XDocument.Load(stream);
            }
            catch (XmlException exception)
            {
                return ValidationResult.FatalError(exception.Message);
            }

            // Elements are matched by local name, as the report namespace depends on its version.
            var semanticDataSources = Children(report.Root, "DataSources", "DataSource")
                .Select(x => new { Name = (string)x.Attribute("Name"), Connection = Child(x, "ConnectionProperties") })
                .Where(x => x.Connection != null && (string)Child(x.Connection, "DataProvider") == SemanticDataProviderName)
                .ToList();
            // Both cases end validation with the same fatal error, since no query can be checked
            // without a semantic source and a model; a DataSource with no ConnectionProperties
            // element was already dropped.
            if (semanticDataSources.Count == 0 || _model == null)
                return ValidationResult.FatalError(SR.SemanticReportResourceValidator_ReportIsNotBoundToSemanticModel);

            var result = new ValidationResult();
            // A missing ConnectString is checked as an empty string; however many sources fail,
            // only one error is added.
            if (semanticDataSources.Any(x => !ReportUtility.ValidateConnectionString((string)Child(x.Connection, "ConnectString") ?? string.Empty)))
                result.Errors.Add(SR.SemanticReportResourceValidator_InvalidConnectionString);

            // Only data sets whose DataSourceName is in this set are compiled; duplicate source
            // names collapse, and a source without a Name attribute adds null.
            var names = new HashSet<string>(semanticDataSources.Select(x => x.Name));
            foreach (var query in Children(report.Root, "DataSets", "DataSet").Select(x => Child(x, "Query")).Where(x => x != null))
            {
                var commandText = (string)Child(query, "CommandText");
                // Queries on non-semantic sources, or with empty or whitespace command text, are
                // skipped without any message.
                if (!names.Contains((string)Child(query, "DataSourceName")) || string.IsNullOrWhiteSpace(commandText))
                    continue;

                // Each unresolved reference or read failure becomes its own formatted message,
                // traced and added to the result.
                foreach (var error in Compile(commandText))
                {
                    var message = string.Format(SR.SemanticReportResourceValidator_QueryCompilationErrorFormat, error);
                    Trace.TraceError(Diagnostics.TraceErrorFormat, message);
                    result.Errors.Add(message);
                }
            }

            // The connection-string error above is made fatal here too, as is every query message.
            result.HasFatalErrors = result.Errors.Count > 0;
            return result;
        }

        /// <summary>
        /// Reads the semantic query and resolves its references in the model; returns the
        /// references that are not found.
        /// </summary>
        private IEnumerable<string> Compile(string commandText)
        {
            SemanticQuery query;
            try
            {
                // The command text is itself an XML document; DTDs are prohibited and no resolver
                // is set, so no external content is fetched while reading it.
                using (var reader = XmlReader.Create(new StringReader(commandText), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    // Moves past the declaration and whitespace so the serializer starts on the
                    // root element.
                    reader.MoveToContent();
                    query = new SemanticQuerySerializationManager().Read(reader);
                }
            }
            catch (Exception exception)
            {
                // Any failure while reading, not only bad XML, becomes one message rather than
                // leaving the method.
                return new[] { exception.Message };
            }

            if (query == null)
                return new[] { "The query is not a semantic query" };

            // After binding, a null BaseEntity or a null reference on a node is counted below as
            // not found in the model.
            query.SetSemanticModel(_model);
            var errors = new List<string>();
            foreach (var hierarchy in query.Hierarchies)
            {
                if (hierarchy.BaseEntity == null)
                    errors.Add(string.Format("The entity '{0}' is not found in the model", hierarchy.BaseEntityId));
                // Each grouping gives its own expression followed by its details; the hierarchy
                // filter is added last and may be null. Two groupings with one detail each give
                // four expressions plus the filter.
                var expressions = hierarchy.Groupings.SelectMany(g => new[] { g.Expression }.Concat(g.Details));
                errors.AddRange(expressions.Concat(new[] { hierarchy.Filter }).SelectMany(Resolve));
            }

            foreach (var measureGroup in query.MeasureGroups)
            {
                if (measureGroup.BaseEntity == null)
                    errors.Add(string.Format("The entity '{0}' is not found in the model", measureGroup.BaseEntityId));
                // Each measure is checked as an expression of its own, under its own name.
                errors.AddRange(measureGroup.Measures.SelectMany(Resolve));
            }

            return errors;
        }

        private static IEnumerable<string> Resolve(Expression expression)
        {
            // A null expression, such as an absent filter, yields no messages.
            return expression == null ? Enumerable.Empty<string>() : Resolve(expression.Node, expression.Name);
        }

        private static IEnumerable<string> Resolve(ExpressionNode node, string expressionName)
        {
            // An attribute reference counts as found when either its plain or its calculated
            // attribute is set.
            var attributeNode = node as AttributeReferenceNode;
            if (attributeNode != null && attributeNode.Attribute == null && attributeNode.CalculatedAttribute == null)
                return new[] { string.Format("An attribute of the expression '{0}' is not found in the model", expressionName) };

            var entityNode = node as EntityReferenceNode;
            if (entityNode != null && entityNode.Entity == null)
                return new[] { string.Format("An entity of the expression '{0}' is not found in the model", expressionName) };

            // Only function nodes recurse, into each argument, and nested messages keep the outer
            // expression's name; every other kind of node yields nothing.
            var functionNode = node as FunctionNode;
            return functionNode == null
                ? Enumerable.Empty<string>()
                : functionNode.Arguments.SelectMany(argument => Resolve(argument.Node, expressionName));
        }

        private static XElement Child(XElement element, string localName)
        {
            // Takes the first child with that local name in any namespace; a null element gives
            // null, so Child calls can be chained without checks.
            return element == null ? null : element.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
        }

        private static IEnumerable<XElement> Children(XElement element, string containerName, string localName)
        {
            // A missing container gives an empty sequence rather than null.
            var container = Child(element, containerName);
            return container == null ? Enumerable.Empty<XElement>() : container.Elements().Where(x => x.Name.LocalName == localName);
        }
    }
}
