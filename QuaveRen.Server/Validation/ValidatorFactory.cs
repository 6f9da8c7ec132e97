/*
 * Chooses a validator for a resource type. Both CreateValidator overloads reach Create; the one
 * without a provider uses a private provider that yields default(T), which is null because T is a
 * class. Create rejects undefined enum values first and then switches on the type. Schema-based
 * types get an XsdBasedResourceValidator over a schema parsed from an embedded string on every
 * call.
 */
using System.IO;
using System.Xml.Schema;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Validation.Validators;
using QuaveRen.Server.Servicing;
using System;
using System.ComponentModel;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Validation
{
	public static class ValidatorFactory
	{
		/// <summary>
		/// Validators that receive this provider find no services, because default(T) is null for
		/// the class-constrained T.
		/// </summary>
		private class ServiceProvider : IServiceProvider
		{
			public T Get<T>() where T: class
			{
				return default(T);
			}
		}

		public static IResourceValidator CreateValidator(ResourceType resourceType, IDocumentSession session = null)
		{
			return CreateValidator(resourceType, new ServiceProvider(), session);
		}

		public static IResourceValidator CreateValidator(ResourceType resourceType, IServiceProvider site, IDocumentSession session = null)
		{
			if (site == null)
				throw new ArgumentNullException("site");
			return Create(resourceType, site, session);
		}

		private static IResourceValidator Create(ResourceType resourceType, IServiceProvider site, IDocumentSession session)
		{
			// This check runs before the switch, so an integer cast that names no member throws
			// InvalidEnumArgumentException instead of NotSupportedException.
			if (!Enum.IsDefined(typeof(ResourceType), resourceType))
				throw new InvalidEnumArgumentException(nameof(resourceType), (int)resourceType, typeof(ResourceType));

			switch (resourceType)
			{
				case ResourceType.ActiveReport:
					return new ActiveReportResourceValidator();
				case ResourceType.SemanticModel:
					return new SemanticModelResourceValidator(site);
				case ResourceType.SemanticReport:
					return new SemanticReportResourceValidator(site);
				case ResourceType.StrykerReport:
					return new StrykerReportResourceValidator(session);
				case ResourceType.CodeBasedSectionReport:
					return new CodeBasedSectionReportValidator(site);
				case ResourceType.Style:
					return new XsdBasedResourceValidator(ReadSchema(Schemas.StyleSchema));
				case ResourceType.Theme:
					return new XsdBasedResourceValidator(ReadSchema(Schemas.ThemeSchema));
				case ResourceType.Assembly:
					return new AssemblyValidator();
				case ResourceType.StyleSheet:
					return new XsdBasedResourceValidator(ReadSchema(Schemas.StyleSchema));
				default:
					throw new NotSupportedException(string.Format("Resource type {0} is not supported.", resourceType));
			}
		}

		/// <summary>
		/// A fresh XmlSchema is read for each validator created. With a null event handler,
		/// malformed schema text throws.
		/// </summary>
		private static XmlSchema ReadSchema(string schemaString)
		{
			XmlSchema schema;
			using (var reader = new StringReader(schemaString))
				schema = XmlSchema.Read(reader, null);
			return schema;
		}
	}
}
