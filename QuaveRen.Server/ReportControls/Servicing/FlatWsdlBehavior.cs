/*
 * Hooks WSDL export through IEndpointBehavior plus IWsdlExportExtension and does all its work in
 * ExportEndpoint; the other members are empty. For each generated WSDL document, AddImported
 * follows the import chains through the exporter's schema set and collects each reachable schema
 * once. The document's schema list is then replaced by that collection, with every include and
 * import removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Schema;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// Writes the service's WSDL as one document: the schemas it imports are put inline, so that
    /// clients which cannot follow schema imports read it.
    /// </summary>
    public sealed class FlatWsdlBehavior : IEndpointBehavior, IWsdlExportExtension
    {
        public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context)
        {
        }

        public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
        {
            // The exporter's full schema set is used to resolve each import's namespace.
            var schemaSet = exporter.GeneratedXmlSchemas;
            foreach (System.Web.Services.Description.ServiceDescription wsdl in exporter.GeneratedWsdlDocuments)
            {
                var schemas = new List<XmlSchema>();
                foreach (XmlSchema schema in wsdl.Types.Schemas)
                    AddImported(schema, schemaSet, schemas);

                // The list is cleared after the loop because clearing it while enumerating would
                // invalidate the enumerator.
                wsdl.Types.Schemas.Clear();
                foreach (var schema in schemas)
                {
                    // Imports are dropped because each imported schema is now inline in the same
                    // document.
                    schema.Includes.Clear();
                    wsdl.Types.Schemas.Add(schema);
                }
            }
        }

        /// <summary>The schema, then every schema it imports, each once.</summary>
        private static void AddImported(XmlSchema schema, XmlSchemaSet schemaSet, List<XmlSchema> schemas)
        {
            foreach (var import in schema.Includes.OfType<XmlSchemaImport>())
            {
                foreach (XmlSchema imported in schemaSet.Schemas(import.Namespace))
                {
                    // The Contains check stops cycles, so two schemas that import each other are
                    // each added and walked once.
                    if (!schemas.Contains(imported))
                    {
                        schemas.Add(imported);
                        AddImported(imported, schemaSet, schemas);
                    }
                }
            }
            // A schema with no items, such as one holding only imports, is left out; imported
            // schemas end up before the schema that imports them.
            if (!schemas.Contains(schema) && schema.Items.Count > 0)
                schemas.Add(schema);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
