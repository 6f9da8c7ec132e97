/*
 * Fetches service metadata for an endpoint as WCF MetadataSection objects. Non-HTTPS endpoints are
 * tried first with a metadata-exchange client. HTTPS endpoints, and endpoints whose exchange
 * returns null, fall back to web-service discovery, and each discovered document is converted on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Web.Services.Description;
using System.Web.Services.Discovery;
using System.Xml;
using System.Xml.Schema;

namespace QuaveRen.Server.Controller.Execution
{
    internal interface IMetadataResolver
    {
        IEnumerable<MetadataSection> Resolve(EndpointAddress endpoint);
    }

    internal class MetadataResolver : IMetadataResolver
    {
        /// <summary>
        /// A policy document is recognised by this root element name in either of the two WS-Policy
        /// namespaces below.
        /// </summary>
        private const string PolicyElementName = "Policy";
        private const string PolicyNamespace2006 = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        private const string PolicyNamespace15 = "http://www.w3.org/ns/ws-policy";

        public IEnumerable<MetadataSection> Resolve(EndpointAddress endpoint)
        {
            if (endpoint.Uri.Scheme != Uri.UriSchemeHttps)
            {
                // Referenced metadata is followed, and a single operation may take up to ten
                // minutes.
                var client = new MetadataExchangeClient(endpoint) { ResolveMetadataReferences = true, OperationTimeout = TimeSpan.FromMinutes(10) };
                var metadata = client.GetMetadata();
                if (metadata != null)
                    return metadata.MetadataSections;
            }

            return ResolveHttpsMetadata(endpoint);
        }

        /// <summary>
        /// Being an iterator, discovery only runs when the caller first enumerates the result. It
        /// uses default credentials and follows redirects, and ResolveAll loads every referenced
        /// document before any conversion.
        /// </summary>
        private static IEnumerable<MetadataSection> ResolveHttpsMetadata(EndpointAddress endpoint)
        {
            var discoveryClientProtocol = new DiscoveryClientProtocol
            {
                UseDefaultCredentials = true,
                AllowAutoRedirect = true,
            };

            discoveryClientProtocol.DiscoverAny(endpoint.Uri.AbsoluteUri);
            discoveryClientProtocol.ResolveAll();

            foreach (var doc in discoveryClientProtocol.Documents.Values)
            {
                var serviceDoc = doc as System.Web.Services.Description.ServiceDescription;
                var schemaDoc = doc as XmlSchema;
                var policy = AsPolicy(doc);

                // Documents are checked in order as WSDL, then XML Schema, then policy element;
                // anything else is wrapped as raw metadata.
                if (serviceDoc != null)
                    yield return MetadataSection.CreateFromServiceDescription(serviceDoc);
                else if (schemaDoc != null)
                    yield return MetadataSection.CreateFromSchema(schemaDoc);
                else if (policy != null)
                    yield return MetadataSection.CreateFromPolicy(policy, null);
                else
                    yield return new MetadataSection { Metadata = doc };
            }
        }

        /// <summary>
        /// Returns the value as an element only if its local name is Policy and its namespace is
        /// one of the two policy namespaces; otherwise it returns null.
        /// </summary>
        private static XmlElement AsPolicy(object value)
        {
            var element = value as XmlElement;
            if (element != null && element.LocalName == PolicyElementName)
            {
                if (element.NamespaceURI == PolicyNamespace2006 || element.NamespaceURI == PolicyNamespace15)
                    return element;
            }

            return null;
        }
    }
}
