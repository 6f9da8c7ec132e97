/*
 * Builds .NET assembly binding redirects that point each listed library assembly, for any version
 * from the target's major.0 up to the last build of its minor, at one target version.
 * CreateAssemblyBindings produces a single assemblyBinding element. The public methods wrap it in
 * a standalone configuration/runtime document, return it bare, or merge it into an existing
 * configuration. When merging, earlier redirects for the same assembly family are removed before
 * the new ones are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Runner.Executing;

namespace QuaveRen.Server.Scheduling
{
	public static class BindingRedirectRules
	{
		/// <summary>
		/// Each assembly here gets its own dependentAssembly entry, with the same token and version
		/// range.
		/// </summary>
		private static readonly string[] QuaveRenAssemblies =
		{
			"GrapeCity.QuaveRen.v12",
			"GrapeCity.QuaveRen.Extensibility.v12",
			"GrapeCity.QuaveRen.Diagnostics.v12",
			"GrapeCity.QuaveRen.Calendar.v12",
			"GrapeCity.QuaveRen.Chart.v12",
			"GrapeCity.QuaveRen.Dashboard.v12",
			"GrapeCity.QuaveRen.Document.v12",
			"GrapeCity.QuaveRen.Export.Document.v12",
			"GrapeCity.QuaveRen.Export.Excel.v12",
			"GrapeCity.QuaveRen.Export.Html.v12",
			"GrapeCity.QuaveRen.Export.Image.v12",
			"GrapeCity.QuaveRen.Export.Image.Unsafe.v12",
			"GrapeCity.QuaveRen.Export.Pdf.v12",
			"GrapeCity.QuaveRen.Export.Rdf.v12",
			"GrapeCity.QuaveRen.Export.Word.v12",
			"GrapeCity.QuaveRen.Export.Xml.v12"
		};

		private const string ArSuffix = "v12";

		/// <summary>
		/// XML namespace that assembly binding elements need in .NET configuration files.
		/// </summary>
		private const string UrnSchemasMicrosoftComAsmV1 = "urn:schemas-microsoft-com:asm.v1";

		public static string GetRuntimeSandboxConfigData(Version targetVersion, byte[] publicKeyToken)
		{
			var bindings = CreateAssemblyBindings(QuaveRenAssemblies, targetVersion, publicKeyToken);
			var document = new XDocument(new XElement("configuration", new XElement("runtime", bindings)));
			return document.ToString();
		}

		public static XElement GetRuntimeSandboxBindings(Version targetVersion, byte[] publicKeyToken)
		{
			return CreateAssemblyBindings(QuaveRenAssemblies, targetVersion, publicKeyToken);
		}

		public static void AppendRuntimeSandboxBindings(XDocument config, Version targetArVersion, byte[] publicKeyToken)
		{
			var bindings = GetRuntimeSandboxBindings(targetArVersion, publicKeyToken);
			XNamespace ns = XNamespace.Get(UrnSchemasMicrosoftComAsmV1);
			// Finds or creates the configuration/runtime/assemblyBinding path, using the
			// namespaced name of the generated element.
			var assemblyBinding = config.GetOrCreateElement("configuration", "runtime", bindings.Name);
			// Removing entries whose identity name starts with the family prefix, compared
			// case-insensitively, keeps redirects from piling up when this runs more than once on
			// the same document.
			assemblyBinding.Nodes().OfType<XElement>().Where(el => el.Element(ns + "assemblyIdentity")
				.IfNotNull(a => a.Attribute("name"))
				.IfNotNull(a => a.Value)
				.IfNotNull(a => a.StartsWith("GrapeCity.QuaveRen.", StringComparison.OrdinalIgnoreCase)))
				.Remove();
			assemblyBinding.Add(bindings.Nodes());
		}

		private static XElement CreateAssemblyBindings(IEnumerable<string> assemblyNames , Version targetVersion, byte[] publicKeyToken)
		{
			// Token bytes become lowercase hex; for example {0xAB, 0x01} gives ab01.
			var publicToken = string.Concat(publicKeyToken.Select(t => t.ToString("x2")).ToArray());
			var sourceVersion = string.Format("{0}-{1}", new Version(targetVersion.Major, 0, 0, 0), new Version(targetVersion.Major, targetVersion.Minor, 65535, 0));
			XNamespace ns = XNamespace.Get(UrnSchemasMicrosoftComAsmV1);
			XElement assemblyBinding = new XElement(ns + "assemblyBinding");
			foreach (var assemblyName in assemblyNames)
			{
				var assemblyIdentity = new XElement(ns + "assemblyIdentity",
					new XAttribute("name", assemblyName),
					new XAttribute("publicKeyToken", publicToken),
					new XAttribute("culture", "neutral"));
				var bindingRedirect = new XElement(ns + "bindingRedirect",
					new XAttribute("oldVersion", sourceVersion),
					new XAttribute("newVersion", targetVersion.ToString()));
				assemblyBinding.Add(new XElement(ns + "dependentAssembly", assemblyIdentity, bindingRedirect));
			}

			return assemblyBinding;
		}
	}
}
