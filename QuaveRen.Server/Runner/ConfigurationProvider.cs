/*
 * Produces a configuration XML text by merging a built-in resource document with an optional
 * external document, which by default is read from a config file beside the executing assembly.
 * The built-in text is parsed, the external provider's Content is requested, and each top-level
 * built-in element is added to the external document, replacing a same-named external element
 * (names compared case-insensitively). An element named Extensions is merged one level deeper
 * instead. Both providers compute Content lazily and reuse a non-null result.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using GrapeCity.QuaveRen.Configuration;

namespace QuaveRen.Server.Runner
{
	internal sealed class ConfigurationProvider : IConfigurationProvider
	{
		private sealed class QuaveRenConfigurationProvider : IConfigurationProvider
		{
			private string _content;

			/// <summary>
			/// A null result is not stored, so a missing or unreadable file is tried again on every
			/// access.
			/// </summary>
			public string Content => _content ?? (_content = RetrieveQuaveRenConfiguration());

			private static string RetrieveQuaveRenConfiguration()
			{
				var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

				if (string.IsNullOrEmpty(directory))
					return null;

				// Any read failure is traced as an error and yields null, so the built-in
				// configuration is used alone.
				try
				{
					return File.ReadAllText(Path.Combine(directory, "GrapeCity.QuaveRen.config"));
				}
				catch (Exception ex)
				{
					DiagContext.Runner.TraceError($"Unable to load quaveren configuration: '{ex.Message}'.");
				}

				return null;
			}
		}

		private string _content;
		private readonly IConfigurationProvider _externalConfiguration;

		public ConfigurationProvider()
			: this(new QuaveRenConfigurationProvider())
		{
		}

		public ConfigurationProvider(IConfigurationProvider externalConfiguration)
		{
			_externalConfiguration = externalConfiguration;
		}

		public string Content => _content ?? (_content = InitializeConfiguration());

		private string InitializeConfiguration()
		{
			var resultDoc = XDocument.Parse(Configuration.Stryker);

			if (resultDoc.Root == null)
			{
				return null;
			}

			XDocument externalDoc = null;

			try
			{
				var configuration = _externalConfiguration?.Content;

				if (configuration != null)
				{
					externalDoc = XDocument.Parse(configuration);
				}
			}
			catch (Exception ex)
			{
				// Malformed external XML is only traced at verbose level, and the built-in
				// document is returned unchanged.
				DiagContext.Runner.TraceVerbose($"Unable to load quaveren configuration: '{ex.Message}'.");
				return resultDoc.ToString();
			}

			if (externalDoc == null || externalDoc.Root == null)
			{
				return resultDoc.ToString();
			}

			// Built-in top-level elements win: a same-named external element is removed and the
			// built-in one is appended as a copy, since it still has a parent in resultDoc;
			// external elements without a built-in counterpart are kept.
			foreach (var staticContentElement in resultDoc.Root.Elements())
			{
				var customElement = externalDoc.Root.Elements().FirstOrDefault(
					x => string.Equals(x.Name.LocalName, staticContentElement.Name.LocalName, StringComparison.InvariantCultureIgnoreCase));

				if (customElement != null)
				{
					// For Extensions, each built-in child group is merged into the external
					// element. Within a group, each external entry replaces the built-in entry
					// whose Name attribute matches ignoring case, and entries without a match are
					// added. The merged built-in group is then appended and the external group
					// removed. If either group has no children, only the built-in group remains.
					if (string.Equals(customElement.Name.LocalName, "Extensions", StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (var childStaticContentElement in staticContentElement.Elements())
						{
							var childCustomElement = customElement.Elements().FirstOrDefault(
								x => string.Equals(x.Name.LocalName, childStaticContentElement.Name.LocalName, StringComparison.InvariantCultureIgnoreCase));

							if (childCustomElement != null)
							{
								if (childCustomElement.Elements().Any() && childStaticContentElement.Elements().Any())
								{
									foreach (var childElement in childCustomElement.Elements())
									{
										var childElementNameAttribute = childElement.Attributes().FirstOrDefault(
											x => string.Equals(x.Name.LocalName, "Name", StringComparison.InvariantCultureIgnoreCase));

										foreach (var element in childStaticContentElement.Elements())
										{
											var elementNameAttribute = element.Attributes().FirstOrDefault(
												x => string.Equals(x.Name.LocalName, "Name", StringComparison.InvariantCultureIgnoreCase));

											if (elementNameAttribute != null && childElementNameAttribute != null &&
												string.Equals(elementNameAttribute.Value, childElementNameAttribute.Value, StringComparison.InvariantCultureIgnoreCase))
											{
												element.Remove();
												// Only the first built-in entry with a matching Name
												// is replaced.
												break;
											}
										}

										childStaticContentElement.Add(childElement);
									}
								}

								childCustomElement.Remove();
							}

							customElement.Add(childStaticContentElement);
						}

						continue;
					}
					else
					{
						customElement.Remove();
					}
				}

				externalDoc.Root.Add(staticContentElement);
			}

			return externalDoc.ToString();
		}
	}
}
