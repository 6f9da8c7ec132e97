/*
 * Fetches service metadata for an endpoint as MetadataSection objects. Non-HTTPS addresses are
 * first tried through WS-MetadataExchange with references resolved and a ten-minute timeout; HTTPS
 * addresses, and any exchange that returns no set, fall back to web-service discovery, which
 * follows references and wraps each document by its kind.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Web.Services.Discovery;
using System.Xml;
using System.Xml.Schema;

namespace QuaveRen.Server.Controller.Execution
{
    internal class MetadataResolver : IMetadataResolver
    {
        private const string PolicyElementName = "Policy";

        private const string PolicyNamespace2006 = "http://schemas.xmlsoap.org/ws/2004/09/policy";

        private const string PolicyNamespace15 = "http://www.w3.org/ns/ws-policy";

        public IEnumerable<MetadataSection> Resolve(EndpointAddress endpoint)
        {
            if (endpoint.Uri.Scheme != Uri.UriSchemeHttps)
            {
                var metadataClient = new MetadataExchangeClient(endpoint)
                {
                    ResolveMetadataReferences = true,
                    OperationTimeout = TimeSpan.FromMinutes(10)
                };

                var metadataSet = metadataClient.GetMetadata();

                // A null set falls through to discovery instead of returning nothing.
                if (metadataSet != null)
                {
                    return metadataSet.MetadataSections;
                }
            }

            return ResolveHttpsMetadata(endpoint);
        }

        /// <summary>
        /// An iterator: discovery runs only when the caller first enumerates the result, so network
        /// errors surface there rather than in Resolve.
        /// </summary>
        private static IEnumerable<MetadataSection> ResolveHttpsMetadata(EndpointAddress endpoint)
        {
            // Sends the process's default credentials and follows redirects.
            var discoveryClient = new DiscoveryClientProtocol
            {
                UseDefaultCredentials = true,
                AllowAutoRedirect = true
            };

            discoveryClient.DiscoverAny(endpoint.Uri.AbsoluteUri);
            // ResolveAll downloads the documents the discovered ones refer to, so Documents holds
            // the whole set before the loop.
            discoveryClient.ResolveAll();

            foreach (var value in discoveryClient.Documents.Values)
            {
                var description = value as System.Web.Services.Description.ServiceDescription;
                var schema = value as XmlSchema;
                // The checks run in order, so a WSDL document wins over a schema, then a policy
                // element; anything else is passed through as raw metadata.
                var policy = AsPolicy(value);

                if (description != null)
                {
                    yield return MetadataSection.CreateFromServiceDescription(description);
                }
                else if (schema != null)
                {
                    yield return MetadataSection.CreateFromSchema(schema);
                }
                else if (policy != null)
                {
                    yield return MetadataSection.CreateFromPolicy(policy, null);
                }
                else
                {
                    yield return new MetadataSection
                    {
                        Metadata = value
                    };
                }
            }
        }

        private static XmlElement AsPolicy(object value)
        {
            var element = value as XmlElement;

            // Only an element named Policy in one of the two namespaces above counts; the same
            // name in any other namespace returns null.
            if (element != null && element.LocalName == PolicyElementName)
            {
                if (element.NamespaceURI == PolicyNamespace2006 || element.NamespaceURI == PolicyNamespace15)
                {
                    return element;
                }
            }

            return null;
        }
    }
}
