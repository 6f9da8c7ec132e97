/*
 * Checks an XML stream against one schema: the schema is compiled into a fresh set on each call,
 * then the whole stream is read through a validating reader. Every validation event and any XML
 * syntax error is traced and collected as a message, and any message makes the result fatal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;

namespace QuaveRen.Server.Validation.Validators
{
    /// <summary>
    /// Validates an XML resource against one schema.
    /// </summary>
    internal sealed class XsdBasedResourceValidator : IResourceValidator
    {
        private readonly XmlSchema _schema;

        public XsdBasedResourceValidator(XmlSchema schema)
        {
            if (schema == null)
                throw new ArgumentNullException("schema");

            _schema = schema;
        }

        public ValidationResult Validate(Stream stream)
        {
            // A schema that does not compile ends validation before the stream is read, with the
            // compiler's message wrapped in a fatal error.
            var schemas = new XmlSchemaSet();
            try
            {
                schemas.Add(_schema);
                schemas.Compile();
            }
            catch (XmlSchemaException exception)
            {
                return ValidationResult.FatalError(string.Format(SR.XsdBasedResourceValidator_InvalidDefaultSchema, exception.Message));
            }

            var result = new ValidationResult();
            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = schemas,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings
            };
            // Warnings count as errors too: the validator warns of an element the schema does not
            // declare (a document of another kind), and such a document does not match the schema.
            settings.ValidationEventHandler += (sender, args) =>
            {
                // Line and position come from the sender when it is a line-info reader; otherwise
                // null is passed.
                var message = Diagnostics.FormatMessage(sender as IXmlLineInfo, args.Message);
                Trace.TraceError(Diagnostics.TraceErrorFormat, message);
                result.Errors.Add(message);
            };

            try
            {
                // DTDs are prohibited and no resolver is set, so nothing outside the stream is
                // loaded.
                using (var reader = XmlReader.Create(stream, settings))
                {
                    // Reading to the end is what drives validation; the handler above runs during
                    // these reads.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException exception)
            {
                // A syntax error stops reading; messages gathered before it stay, and this one is
                // added after them.
                Trace.TraceError(Diagnostics.TraceErrorFormat, exception.Message);
                result.Errors.Add(exception.Message);
            }

            // Warnings are collected by the same handler, so they also make the result fatal.
            result.HasFatalErrors = result.Errors.Count > 0;
            return result;
        }
    }
}
