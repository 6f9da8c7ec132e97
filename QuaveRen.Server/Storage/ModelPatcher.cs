/*
 * Rewrites an XML model document and returns it as a new in-memory stream, optionally stamping a
 * version number and replacing a data source connection string. The input is fully loaded first.
 * The edits touch only the root's Version child and the first matching DataSource element. The
 * output has no XML declaration or byte order mark and is rewound so the caller can read it from
 * the start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuaveRen.Server.Storage
{
    internal static class ModelPatcher
    {
        public static MemoryStream Patch(Stream model, int? version, string connectionString = null)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            var doc = XDocument.Load(model);
            if (doc.Root != null)
            {
                var ns = doc.Root.Name.Namespace;
                if (version.HasValue)
                {
                    // Version is looked up in the root's own namespace; when missing it is
                    // inserted as the root's first child, otherwise its text is replaced, so 7
                    // turns <Version>2</Version> into <Version>7</Version>.
                    var ver = ns + "Version";
                    var el = doc.Root.Element(ver);
                    if (el == null)
                        doc.Root.AddFirst(new XElement(ver, version));
                    else
                        el.Value = version.Value.ToString(CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    // Only the first DataSource element in document order is changed; if it or its
                    // ConnectionString child is absent, the string is ignored.
                    var connectionSource = doc.Root.Descendants().FirstOrDefault(e => Equals(e.Name, Ns.DataSource + "DataSource"));
                    if (connectionSource != null)
                    {
                        var connectionNode = connectionSource.Element(Ns.DataSource + "ConnectionString");
                        if (connectionNode != null)
                            connectionNode.Value = connectionString;
                    }
                }
            }

            var ms = new MemoryStream();
            var ws = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
            // Disposing the writer flushes it into ms but leaves ms open, so the stream is still
            // usable after the block.
            using (var writer = XmlWriter.Create(ms, ws))
            {
                doc.WriteTo(writer);
            }
            ms.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        private static class Ns
        {
            public static readonly XNamespace DataSource = "http://www.vendor.example/schemas/2008/9/datasource";
        }
    }
}
