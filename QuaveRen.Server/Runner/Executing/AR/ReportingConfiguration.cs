/*
 * Reads export-extension definitions out of an XML string that is passed to the constructor. The
 * first read of ExportExtensions starts the work: Initialize looks up the handler type registered
 * for the section path, FetchSection parses the XML and finds the section element, and
 * RenderSectionHandler turns that element's Extension children into ExportExtension objects. An
 * unknown section name, unparsable XML or a missing section is traced and gives an empty
 * collection.
 */
namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using QuaveRen.Server.Diagnostics;
    using System.Xml;
    using System.Xml.XPath;

    internal sealed class ReportingConfiguration
    {
        #region Constants

        /// <summary>
        /// Serves as the key in the handler map and as the XPath path. With the "//" prefix it
        /// matches an Export element under an Extensions element at any depth.
        /// </summary>
        private const string ExportSection = "Extensions/Export";
        /// <summary>
        /// Every child of each Settings element counts as one setting, whatever that child's
        /// element name is.
        /// </summary>
        private const string SettingsElement = "Settings";

        #endregion

        #region Fields

        private readonly string _configuration;
        /// <summary>
        /// Maps a section path to the IConfigurationSectionHandler type that builds it. Only
        /// ExportSection is registered, so Initialize reports any other name as unknown.
        /// </summary>
        private readonly IDictionary<string, Type> _sectionHandlerTypes;
        /// <summary>
        /// With the default Lazy mode the factory runs at most once. If it throws, for example on a
        /// bad UseHtmlOutput value, that exception is cached and thrown again on every read.
        /// </summary>
        private readonly Lazy<IReadOnlyCollection<ExportExtension>> _exportExtensions;

        #endregion

        public ReportingConfiguration(string configuration)
        {
            // An empty string is rejected as well as null, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(configuration))
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _configuration = configuration;

            _sectionHandlerTypes = new Dictionary<string, Type>()
            {
                { ExportSection, typeof(RenderSectionHandler) }
            };
            // Initialize returns either null or the array built by the handler. Because the array
            // implements IReadOnlyCollection, the cast only fails on null, and then the empty list
            // is used.
            _exportExtensions = new Lazy<IReadOnlyCollection<ExportExtension>>(() =>
                Initialize(ExportSection) as IReadOnlyCollection<ExportExtension> ??
                new List<ExportExtension>()
            );
        }

        public IReadOnlyCollection<ExportExtension> ExportExtensions
        {
            get { return _exportExtensions.Value; }
        }

        private object Initialize(string sectionName)
        {
            Type sectionHandlerType;
            if (_sectionHandlerTypes.TryGetValue(sectionName, out sectionHandlerType))
            {
                var node = FetchSection(_configuration, sectionName);
                if (node != null)
                {
                    var handler = Activator.CreateInstance(sectionHandlerType) as IConfigurationSectionHandler;
                    if (handler != null)
                    {
                        // Parent and context are passed as null because RenderSectionHandler reads
                        // only the XML node.
                        return handler.Create(null, null, node);
                    }
                    else
                    {
                        DiagContext.Runner.TraceError("Unable to create instance of section handler : '" + sectionHandlerType + "'");
                    }
                }
                else
                {
                    DiagContext.Runner.TraceError("Unable to find configuration section: '" + sectionName + "'");
                }
            }
            else
            {
                DiagContext.Runner.TraceError("Unknown configuration section: '" + sectionName + "'");
            }

            return null;
        }

        private static XmlNode FetchSection(string configuration, string sectionName)
        {
            XmlDocument configurationDoc;

            try
            {
                configurationDoc = new XmlDocument();
                // With no resolver, external DTDs and entities that the string refers to are not
                // fetched.
                configurationDoc.XmlResolver = null;
                configurationDoc.LoadXml(configuration);
            }
            catch
            {
                DiagContext.Runner.TraceError("Unable to load configuration: " + configuration);
                return null;   
            }

            try
            {
                // Returns the first match in document order, or null when there is none;
                // Initialize traces the null case.
                return configurationDoc.SelectSingleNode("//" + sectionName);
            }
            catch (XPathException)
            {
                DiagContext.Runner.TraceError(string.Format("Unable to select section '{0}' from the xml content:'{1}'.", sectionName, configuration));
                return null;
            }
        }

        private class RenderSectionHandler : IConfigurationSectionHandler
        {
            public object Create(object parent, object configContext, XmlNode section)
            {
                // For example, <Extension Name="PDF" Extension="pdf" MIMEType="application/pdf"
                // Type="T"/> yields one ExportExtension with UseHtmlOutput false. If any of the
                // four required attributes is missing, the indexer gives null and the entry is
                // dropped. Convert.ToBoolean accepts only "true" or "false", in any case, and
                // throws on other text.
                return
                    (from x in section.ChildNodes.Cast<XmlNode>().AsQueryable()
                     where x.Name == "Extension"
                     select new
                     {
                         Name = x.Attributes["Name"],
                         Extension = x.Attributes["Extension"],
                         MIMEType = x.Attributes["MIMEType"],
                         Type = x.Attributes["Type"],
                         UseHtmlOutput = x.Attributes["UseHtmlOutput"],

                         Settings = 
                             from y in x.ChildNodes.Cast<XmlNode>().Where(y=>y.Name == SettingsElement).SelectMany(y=>y.ChildNodes.Cast<XmlNode>())
                             select new
                             {
                                 Name = y.Attributes["Name"],
                                 Value = y.Attributes["Value"],
                                 Type = y.Attributes["Type"]
                             }
                     })
                    .Where(x =>
                        HasValue(x.Name) && HasValue(x.Extension) && HasValue(x.MIMEType) && HasValue(x.Type)
                    )
                    .Select(x => new ExportExtension(
                        x.Name.Value,
                        x.Extension.Value,
                        x.MIMEType.Value,
                        x.Type.Value,
                        HasValue(x.UseHtmlOutput) ? Convert.ToBoolean(x.UseHtmlOutput.Value) : false,
                        x.Settings
                            .Where(y => HasValue(y.Name) && HasValue(y.Value) && HasValue(y.Type))
                            .Select(y => new PropertyElement(y.Name.Value, y.Value.Value, y.Type.Value))
                    ))
                    .ToArray();
            }

            /// <summary>
            /// An attribute that exists but has an empty value is treated the same as a missing
            /// one.
            /// </summary>
            private static bool HasValue(XmlNode node)
            {
                return node != null && !string.IsNullOrEmpty(node.Value);
            }
        }
    }
}
