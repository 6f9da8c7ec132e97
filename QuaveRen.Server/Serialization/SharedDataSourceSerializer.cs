/*
 * Writes a DataSource as an RptDataSource XML element and reads it back. Serialize writes Name,
 * Transaction and an optional ConnectionProperties child. Deserialize reads the same names and
 * falls back to false for missing boolean elements. The connect string is written and read exactly
 * as held in the object; encryption is a separate step in SharedDataSourceExt.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Serialization
{
    /// <summary>
    /// Serializes and deserializes a DataSource to XML.
    /// </summary>
    public sealed class SharedDataSourceSerializer : ScheduleSerializerBase
    {
        #region Constants

        private static class ConnectionPropertiesConstants
        {
            internal const string ElementName = "ConnectionProperties";
            internal const string ExtensionElement = "Extension";
            internal const string DataProviderElement = "DataProvider";
            internal const string ConnectStringElement = "ConnectString";
            internal const string IntegratedSecurityElement = "IntegratedSecurity";
            internal const string PromptElement = "Prompt";
        }

        private const string RptDataSourceElement = "RptDataSource";
        private const string NameElement = "Name";
        private const string TransactionElement = "Transaction";

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a new stream rewound to position 0 so the caller can read it at once. The caller
        /// owns the stream and must dispose it.
        /// </summary>
        public static MemoryStream Serialize(DataSource data)
        {
            var memoryStream = new MemoryStream();
            Serialize(data, memoryStream);
            memoryStream.Position = 0;

            return memoryStream;
        }

        public static void Serialize(DataSource data, Stream stream)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            var xmlSettings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8, IndentChars = "\t" };
            // Disposing this writer flushes it but leaves the passed stream open, because the
            // settings keep the default CloseOutput of false. The overload above and ToXmlString
            // both read the stream after this returns.
            using (var xmlWriter = XmlWriter.Create(stream, xmlSettings))
            {
                var xmlDoc = new XDocument();
                var rootElem = new XElement(RptDataSourceElement);
                rootElem.AddIfPermitted(data.Name, NameElement);
                // XmlConvert writes the flag as lowercase true or false. XmlConvert.ToBoolean
                // accepts that form when reading.
                rootElem.AddIfPermitted(XmlConvert.ToString(data.Transaction), TransactionElement);
                rootElem.AddIfPermitted(data.ConnectionProperties, CreateConnectionPropertiesElement, x => x != null);
                xmlDoc.Add(rootElem);

                xmlDoc.Save(xmlWriter);
            }
        }

        public static DataSource Deserialize(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (MemoryStream stream = new MemoryStream(data))
            {
                return Deserialize(stream);
            }
        }

        public static DataSource Deserialize(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            using (var reader = XmlReader.Create(stream))
            {
                var doc = XDocument.Load(reader);

                // The root must be RptDataSource with no namespace; any other root yields null.
                var dataSourceElem = doc.Element(RptDataSourceElement);
                if (dataSourceElem == null)
                {
                    return null;
                }

                var dataSource = new DataSource();

                dataSource.Name = dataSourceElem.DeserializeIfExists(NameElement);
                // A missing Transaction element reads as false. A value other than true, false, 1
                // or 0 makes XmlConvert.ToBoolean throw FormatException.
                dataSource.Transaction = XmlConvert.ToBoolean(dataSourceElem.DeserializeIfExists(TransactionElement) ?? "false");

                dataSource.ConnectionProperties = DeserializeConnectionProperties(dataSourceElem.Element(ConnectionPropertiesConstants.ElementName));

                return dataSource;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// IntegratedSecurity is converted to true or false text before it is added, while the
        /// other three values go to AddIfPermitted as they are.
        /// </summary>
        private static XElement CreateConnectionPropertiesElement(ConnectionProperties connectionProperties)
        {
            var xmlElem = new XElement(ConnectionPropertiesConstants.ElementName);
            xmlElem.AddIfPermitted(connectionProperties.DataProvider, ConnectionPropertiesConstants.DataProviderElement);
            xmlElem.AddIfPermitted(connectionProperties.ConnectString, ConnectionPropertiesConstants.ConnectStringElement);
            xmlElem.AddIfPermitted(XmlConvert.ToString(connectionProperties.IntegratedSecurity), ConnectionPropertiesConstants.IntegratedSecurityElement);
            xmlElem.AddIfPermitted(connectionProperties.Prompt, ConnectionPropertiesConstants.PromptElement);
            return xmlElem;
        }

        private static ConnectionProperties DeserializeConnectionProperties(XContainer node)
        {
            // A missing ConnectionProperties element gives a null property. That is the same state
            // in which the writer leaves the element out.
            if (node == null)
            {
                return null;
            }

            // DataProvider falls back to an Extension element when the DataProvider lookup yields
            // null. The writer never produces Extension, so that branch serves only XML that
            // already carries it. IntegratedSecurity defaults to false, as Transaction does.
            return new ConnectionProperties
            {
                DataProvider = node.DeserializeIfExists(ConnectionPropertiesConstants.DataProviderElement)
                        ?? node.DeserializeIfExists(ConnectionPropertiesConstants.ExtensionElement),
                ConnectString = node.DeserializeIfExists(ConnectionPropertiesConstants.ConnectStringElement),
                IntegratedSecurity =
                    XmlConvert.ToBoolean(node.DeserializeIfExists(ConnectionPropertiesConstants.IntegratedSecurityElement) ?? "false"),
                Prompt = node.DeserializeIfExists(ConnectionPropertiesConstants.PromptElement)
            };
        }

        #endregion
    }
}
