/*
 * Upgrades a stored model document that has no data source view version by setting the version to
 * 1.0 and rewriting entity table names that contain more than one underscore, then returns the new
 * bytes. Models that fail to parse, lack the data source view element or already carry a version
 * come back as the same array.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace QuaveRen.Server.Share
{
	internal class ModelBindingsPatcher
	{
		private const string DataSourceViewNamespace = "http://www.datadynamics.com/schemas/2008/9/datasourceview";
		private const string SemanticModelNamespace = "http://www.datadynamics.com/schemas/2008/9/semanticmodeling";

		public static byte[] Patch(byte[] modelBytes)
		{
			using (var stream = new MemoryStream(modelBytes))
			{
				XDocument document;

				try
				{
					// External resources are not resolved while loading.
					document = XDocument.Load(new XmlTextReader(stream) { XmlResolver = null });
				}
				catch
				{
					return modelBytes; //return unchanged model on failure
				}

                var manager = new XmlNamespaceManager(new NameTable());
                manager.AddNamespace("dsv", DataSourceViewNamespace);
                manager.AddNamespace("sm", SemanticModelNamespace);

				var versionElementName = XName.Get("SchemaVersion", DataSourceViewNamespace);
				var dataSourceViewElement = document.XPathSelectElement("/sm:SemanticModel/dsv:DataSourceView", manager);
				var versionElement = dataSourceViewElement != null ? dataSourceViewElement.Element(versionElementName) : null;
			    var version = versionElement != null ? versionElement.Value : string.Empty;
				// A missing element and an empty one both count as unversioned; the version element
				// is then set to mark the model as version 1.0.
				if (dataSourceViewElement != null && string.Empty == version)
				{
					if (versionElement != null)
						versionElement.Value = "1.0";
					else
						dataSourceViewElement.Add(new XElement(versionElementName, "1.0"));
					// Every Table element under an Entity, anywhere in the document, is checked.
					foreach (var tableElement in document.XPathSelectElements("//sm:Entity/sm:Table", manager))
					{
						var nameAttribute = tableElement.Attribute("Name");
						var name = nameAttribute != null ? nameAttribute.Value : string.Empty;
						// Only names with two or more underscores change: for "dbo_Order_Lines",
						// the split at the first underscore gives "dbo" and "Order_Lines", which
						// JoinEscaped then joins with '_'. A missing Name attribute reads as empty
						// and is skipped.
						if (name.Count(b => b == '_') > 1)
						{
							var first = name.IndexOf('_');
							var schemaName = name.Substring(0, first);
							var tableName = name.Substring(first + 1, name.Length - first - 1);
							nameAttribute.Value = new[] {schemaName, tableName}.JoinEscaped('_');
						}
					}
					using (var outStream = new MemoryStream())
					using (var writer = new StreamWriter(outStream, Encoding.UTF8))
					{
                        document.Save(writer);
						return outStream.ToArray();
					}
				}
				return modelBytes;
			}
		}
	}
}
