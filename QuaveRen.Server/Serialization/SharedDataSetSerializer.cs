/*
 * Reads a shared data set's name from XML bytes or a stream; there is no writing side. The DataSet
 * element is looked up in the root's default namespace, so it matches whether or not the root
 * declares one. The name is taken from an attribute rather than from a child element.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Serialization
{
    public sealed class SharedDataSetSerializer
    {
        private const string DataSetElement = "DataSet";
        private const string NameElement = "Name";

        public static DataSet Deserialize(byte[] data)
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

        public static DataSet Deserialize(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            using (var reader = XmlReader.Create(stream))
            {
                var doc = XDocument.Load(reader);
                var ns = doc.Root.GetDefaultNamespace();

                var dataSetElem = doc.Element(ns + DataSetElement);
                // A root with any other name produces null instead of an exception.
                if (dataSetElem == null)
                {
                    return null;
                }

                var dataSet = new DataSet();

                dataSet.Name = dataSetElem.DeserializeAttributeIfExists(NameElement);

                return dataSet;
            }
        }
    }
}
