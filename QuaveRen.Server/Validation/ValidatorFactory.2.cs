/*
 * Maps a resource type to the validator that checks resources of that type. Both public entry
 * points lead into Create. The one-argument overload passes a service provider that answers null
 * for every service, and the other overload rejects a null provider. Create rejects values outside
 * the ResourceType enum before its switch, so the NotSupportedException branch is reached only by
 * a defined type that has no case. XML-style resources share one schema-based validator, built
 * from a schema string that is parsed on each call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Schema;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Execution;
using ArsServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// This factory creates validator objects depending on resources.
    /// </summary>
    public static class ValidatorFactory
    {
        /// <summary>
        /// Creates validator instance.
        /// </summary>
        /// <param name="resourceType">Resource type.</param>
        /// <param name="session">Tesla session.</param>
        /// <returns>Validator.</returns>
        public static IResourceValidator CreateValidator(ResourceType resourceType, IDocumentSession session = null)
        {
            // Validators that ask this provider for a service get null. For example, the
            // code-based section report validator then ends up with an empty assembly.
            return CreateValidator(resourceType, new ServiceProvider(), session);
        }

        /// <summary>
        /// Creates validator instance.
        /// </summary>
        /// <param name="resourceType">Resource type.</param>
        /// <param name="site">Service provider.</param>
        /// <param name="session">Tesla session.</param>
        /// <returns>Validator.</returns>
        public static IResourceValidator CreateValidator(ResourceType resourceType, ArsServiceProvider site, IDocumentSession session = null)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }

            return Create(resourceType, site, session);
        }

        /// <summary>
        /// Answers every Get&lt;T&gt; request with null. It is used when the caller supplies no
        /// provider of its own.
        /// </summary>
        private class ServiceProvider : ArsServiceProvider
        {
            public T Get<T>() where T : class
            {
                return null;
            }
        }

        private static IResourceValidator Create(ResourceType resourceType, ArsServiceProvider site, IDocumentSession session)
        {
            // An integer cast to ResourceType that names no member fails here with
            // InvalidEnumArgumentException rather than reaching the default branch.
            if (!Enum.IsDefined(typeof(ResourceType), resourceType))
            {
                throw new InvalidEnumArgumentException("resourceType", (Int32)resourceType, typeof(ResourceType));
            }

            switch (resourceType)
            {
                case ResourceType.ActiveReport:
                    return new Validators.ActiveReportResourceValidator();
                case ResourceType.SemanticModel:
                    return new Validators.SemanticModelResourceValidator(site);
                case ResourceType.SemanticReport:
                    return new Validators.SemanticReportResourceValidator(site);
                case ResourceType.StrykerReport:
                    // Only the Stryker validator receives the session, which is null when the
                    // caller omitted it. The other validators get the service provider or nothing.
                    return new Validators.StrykerReportResourceValidator(session);
                case ResourceType.CodeBasedSectionReport:
                    return new Validators.CodeBasedSectionReportValidator(site);
                case ResourceType.Style:
                    return new Validators.XsdBasedResourceValidator(ReadSchema(Schemas.StyleSchema));
                case ResourceType.Theme:
                    return new Validators.XsdBasedResourceValidator(ReadSchema(Schemas.ThemeSchema));
                case ResourceType.Assembly:
                    return new Validators.AssemblyValidator();
                case ResourceType.StyleSheet:
                    return new Validators.XsdBasedResourceValidator(ReadSchema(Schemas.StyleSheet));
                default:
                    throw new NotSupportedException(String.Format("Resource type {0} is not supported.", resourceType));
            }
        }

        /// <summary>
        /// The schema text is parsed with no validation event handler, so malformed schema text
        /// surfaces as an exception rather than a callback.
        /// </summary>
        private static XmlSchema ReadSchema(String schemaString)
        {
            using (var reader = new StringReader(schemaString))
            {
                return XmlSchema.Read(reader, null);
            }
        }
    }
}
