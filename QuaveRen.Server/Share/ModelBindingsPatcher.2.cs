/*
 * Upgrades a serialized semantic model in place when its data source view lacks a schema version.
 * Input that is not well-formed XML, or that has a version already, comes back as the same byte
 * array. Otherwise the version is set to 1.0, entity table names with more than one underscore are
 * split at the first underscore into schema and table and rejoined through JoinEscaped, and the
 * document is re-serialized with a UTF-8 writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using QuaveRen.Server.Management;

namespace QuaveRen.Server.Share
{
	internal class ModelBindingsPatcher
	{
		private const string DataSourceViewNamespace = "http://www.datadynamics.com/schemas/2008/9/datasourceview";
		private const string SemanticModelNamespace = "http://www.datadynamics.com/schemas/2008/9/semanticmodeling";

		public static byte[] Patch(byte[] modelBytes)
		{
			using (var updatedStream = new MemoryStream(modelBytes))
			{
				XDocument modelDom;

				try
				{
					// DTDs are ignored and no resolver is set, so no external content is fetched;
					// any load failure falls back to returning the input unchanged.
					modelDom = XDocument.Load(new XmlTextReader(updatedStream) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
				}
				catch
				{
					return modelBytes;
				}

				var nsManager = new XmlNamespaceManager(new NameTable());
				nsManager.AddNamespace("dsv", DataSourceViewNamespace);
				nsManager.AddNamespace("sm", SemanticModelNamespace);

				// SchemaVersion conversion of TeslaModel -> SemanticModel

				var nameDsvSchemaVersion = XName.Get("SchemaVersion", DataSourceViewNamespace);

				// Only a DataSourceView directly under the SemanticModel root is considered;
				// documents shaped otherwise are returned unchanged.
				var dsv = modelDom.XPathSelectElement("/sm:SemanticModel/dsv:DataSourceView", nsManager);

				var dsvSchemaVersion = dsv != null ? dsv.Element(nameDsvSchemaVersion) : null;
				// A missing SchemaVersion element and an empty one are treated the same.
				var dsvSchemaVersionValue = dsvSchemaVersion != null ? dsvSchemaVersion.Value : string.Empty;

				if (dsv != null && dsvSchemaVersionValue == string.Empty)
				{
					// workaround of v2 TeslaModel with empty DataSourceView.SchemaVersion property
					dsv.SetElementValue(nameDsvSchemaVersion, "1.0");

					// #10114 Cannot use compound names because of binding by physical names

					var entityTables = modelDom.XPathSelectElements("//sm:Entity/sm:Table", nsManager);

					foreach (var entityTableElement in entityTables)
					{
						var entityTableNameAttribute = entityTableElement.Attribute("Name");
						// A table element without a Name attribute yields an empty string, which
						// has no underscores, so the null attribute is never written to below.
						var entityTableName = entityTableNameAttribute != null ? entityTableNameAttribute.Value : string.Empty;

						// Names with a single underscore, such as A_B, stay as they are;
						// dbo_Order_Items splits into dbo and Order_Items.
						if (entityTableName.Count(b => b == '_') > 1)
						{
							var i = entityTableName.IndexOf('_');
							var schemaName = entityTableName.Substring(0, i);
							var tableName = entityTableName.Substring(i + 1, entityTableName.Length - i - 1);

							entityTableNameAttribute.Value = SerializationExtension.JoinEscaped(new[] { schemaName, tableName }, '_');
						}
					}

					using (var stream = new MemoryStream())
					{
						using (var writer = new StreamWriter(stream, Encoding.UTF8))
						{
							modelDom.Save(writer);
							return stream.ToArray();
						}
					}
				}

				return modelBytes;
			}
		}
	}
}
