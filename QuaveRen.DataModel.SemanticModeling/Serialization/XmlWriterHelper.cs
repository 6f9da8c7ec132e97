/*
 * Static factories wrap a standard XmlReader in a LancerXmlReader and an XmlWriter in a
 * LancerXmlWriter. The private constructor keeps the class from being instantiated.
 */
using System.Xml;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public class XmlWriterHelper
	{
		private XmlWriterHelper()
		{
		}

		public static LancerXmlReader CreateLancerXmlReader(XmlReader reader)
		{
			return new LancerXmlReader(reader);
		}

		public static LancerXmlWriter CreateLancerXmlWriter(XmlWriter writer)
		{
			return new LancerXmlWriter(writer);
		}
	}
}
