/*
 * Builds the server's configuration XML by merging an embedded default document with an optional
 * external one, and caches the merged text in Content. By default the external text comes from the
 * nested provider, which reads a config file stored next to the executing assembly. On a top-level
 * tag found in both documents, the default element takes the place of the external one. The
 * exception is Extensions, which is merged child by child, with external entries overriding
 * default entries that have the same Name attribute. If the external text is missing or cannot be
 * read or parsed, the default document is returned unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using GrapeCity.QuaveRen.Configuration;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Represents a general class to get the QuaveRen configuration.
    /// </summary>
    internal sealed class ConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// Caches the merged XML text after the first successful build; stays null until Content is
        /// first read.
        /// </summary>
        private string _content;
        /// <summary>
        /// May be null when the single-argument constructor is given null; InitializeConfiguration
        /// then uses only the defaults.
        /// </summary>
        private readonly IConfigurationProvider _externalConfiguration;

        ///<summary>
        /// Default constructor.
        /// </summary>
        public ConfigurationProvider() : this(new QuaveRenConfigurationProvider())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationProvider"/> class.
        /// </summary>
        /// <param name="externalConfiguration">
        /// An External configuration provider.
        /// </param>
        public ConfigurationProvider(IConfigurationProvider externalConfiguration)
        {
            _externalConfiguration = externalConfiguration;
        }

        public string Content
        {
            // Because the cache test is a null check, a null result is not kept, and the next read
            // builds the configuration again.
            get { return _content ?? (_content = InitializeConfiguration()); }
        }

        private string InitializeConfiguration()
        {
            // The embedded default document is parsed outside the try below, so a parse failure
            // here reaches the caller of Content.
            var staticContentDocument = XDocument.Parse(Resources.Configuration.Stryker);

            if (staticContentDocument.Root == null)
            {
                return null;
            }

            XDocument externalContentDocument = null;
            // The try covers both reading the external provider's Content and parsing it, so a
            // throwing provider and malformed XML both fall back to the defaults.
            try
            {
                // Getting an External configuration.
                string externalContent = _externalConfiguration != null
                    ? _externalConfiguration.Content
                    : null;
                if (externalContent != null)
                {
                    externalContentDocument = XDocument.Parse(externalContent);
                }
            }
            catch (Exception ex)
            {
                // Return default configuration
                DiagContext.Runner.TraceVerbose(string.Format("Unable to load quaveren configuration: '{0}'.", ex.Message));
                // Malformed external XML is only traced verbosely, and the defaults are returned
                // as if no external file existed.
                return staticContentDocument.ToString();
            }

            if (externalContentDocument == null || externalContentDocument.Root == null)
            {
                // No external text (for example, the file could not be read) means the defaults
                // are used as they are.
                return staticContentDocument.ToString();
            }

            // The external document is the one that gets changed and returned, while each default
            // top-level element is copied into it.
            foreach (var staticContentElement in staticContentDocument.Root.Elements())
            {
                // Tags match by local name, ignoring case and namespace, and only the first
                // external element with that name is considered.
                var externalContentElement = externalContentDocument.Root.Elements()
                    .FirstOrDefault(x =>
                        string.Equals(x.Name.LocalName, staticContentElement.Name.LocalName,
                            StringComparison.InvariantCultureIgnoreCase));

                // If we have the same tag then we move data from the static configuration to external configuration
                if (externalContentElement != null)
                {
                    // Extensions is the one top-level tag whose contents are merged rather than
                    // replaced wholesale.
                    if (string.Equals(externalContentElement.Name.LocalName, "Extensions",
                        StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var childStaticContentElement in staticContentElement.Elements())
                        {
                            var childExternalContentElement = externalContentElement.Elements()
                                .FirstOrDefault(x => string.Equals(x.Name.LocalName, childStaticContentElement.Name.LocalName,
                                    StringComparison.InvariantCultureIgnoreCase));

                            // If we have the same tag then we move data from the static configuration to external configuration
                            if (childExternalContentElement != null)
                            {
                                // Entries are merged by Name only when both sides hold child
                                // elements; otherwise the default child replaces the external one.
                                if (childExternalContentElement.Elements().Any()
                                    && childStaticContentElement.Elements().Any())
                                {
                                    // Merging Element nodes with same Names.
                                    // Static nodes with the same Name are replaced
                                    // by the external nodes.
                                    foreach (var subExternalElement in childExternalContentElement.Elements())
                                    {
                                        // An external entry without a Name attribute never matches
                                        // a default entry, so it is simply appended.
                                        var nameExternalAttribute = subExternalElement.Attributes()
                                            .FirstOrDefault(x =>
                                                string.Equals(x.Name.LocalName, "Name",
                                                    StringComparison.InvariantCultureIgnoreCase));
                                        foreach (var subStaticElement in childStaticContentElement.Elements())
                                        {
                                            var nameAttribute = subStaticElement.Attributes()
                                                .FirstOrDefault(x =>
                                                    string.Equals(x.Name.LocalName, "Name",
                                                        StringComparison.InvariantCultureIgnoreCase));

                                            // Remove node with same Name attribute value.
                                            if (nameAttribute != null
                                                && nameExternalAttribute != null
                                                && string.Equals(nameAttribute.Value, nameExternalAttribute.Value,
                                                    StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // Only the first default entry with an equal Name
                                                // (ignoring case) is removed; the break also stops
                                                // the loop over a collection that was just changed.
                                                subStaticElement.Remove();
                                                break;
                                            }
                                        }
                                        // Example: default Data holds Name="A" and Name="B",
                                        // external Data holds Name="b"; B is removed and the
                                        // external b is appended, leaving A then b. Add copies an
                                        // element that already has a parent, so the external node
                                        // stays where it was.
                                        childStaticContentElement.Add(subExternalElement);
                                    }
                                }
                                // The external child is removed so that the merged default child,
                                // added next, is the only copy under Extensions.
                                childExternalContentElement.Remove();
                            }
                            // Default children that have no external counterpart are also appended
                            // here, so Extensions ends up with the union of both sides.
                            externalContentElement.Add(childStaticContentElement);
                        }
                        // Skips the removal and append below, so the external Extensions element,
                        // now merged, stays in its original position.
                        continue;
                    }

                    // For any other shared tag, the external element is dropped and the default
                    // one wins completely.
                    externalContentElement.Remove();

                }
                // Default elements that are missing from the external document are added here too.
                // External-only elements are never touched.
                externalContentDocument.Root.Add(staticContentElement);
            }

            return externalContentDocument.ToString();
        }

        // A content provider for retrieving an QuaveRen configuration from GrapeCity.QuaveRen.config
        // which should placed in the current directory.
        private sealed class QuaveRenConfigurationProvider : IConfigurationProvider
        {
            private string _content;
            public string Content
            {
                // Like the outer provider, a null result is not cached, so every read after a
                // failure tries the file again.
                get { return _content ?? (_content = RetrieveQuaveRenConfiguration()); }
            }

            private static string RetrieveQuaveRenConfiguration()
            {
                // The file is looked up next to the executing assembly's location, not in the
                // process's working directory.
                string thisEntryLocation = Assembly.GetExecutingAssembly().Location;
                string directoryName = Path.GetDirectoryName(thisEntryLocation);
                if (string.IsNullOrEmpty(directoryName))
                {
                    return null;
                }
                try
                {
                    return File.ReadAllText(Path.Combine(directoryName, "GrapeCity.QuaveRen.config"));
                }
                catch (Exception ex)
                {
                   // Read errors, such as a missing file, are traced as errors and reported as
                   // null content rather than thrown.
                   DiagContext.Runner.TraceError(String.Format("Unable to load quaveren configuration: '{0}'.", ex.Message));
                }
                return null;
            }
        }
    }
}
