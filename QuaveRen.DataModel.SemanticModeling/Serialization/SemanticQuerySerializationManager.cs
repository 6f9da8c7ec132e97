/*
 * Offers file and XmlReader/XmlWriter entry points for SemanticQuery objects, using a private
 * SemanticModelSerializationManager only for its surrogate table. It fetches the SemanticQuery
 * surrogate by type and calls it directly, so that manager's lock and its wrapping of errors into
 * SerializationException are not applied here.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public class SemanticQuerySerializationManager
	{
		private readonly SemanticModelSerializationManager _manager = new SemanticModelSerializationManager();

		public SemanticQuery Read(string fileName)
		{
			// An empty name is rejected with ArgumentNullException, the same as null.
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");

			var file = new FileInfo(fileName);

			using (var xmlReader = new XmlTextReader(file.FullName))
			{
				// With no resolver set, the reader does not fetch external DTDs or entities.
				xmlReader.XmlResolver = null;
				return this.Read(xmlReader);
			}
		}

		public SemanticQuery Read(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			var surrogate = this._manager.GetSurrogate(typeof (SemanticQuery));
			return (SemanticQuery) surrogate.Read(XmlWriterHelper.CreateLancerXmlReader(reader));
		}

		public void Write(SemanticQuery element, string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");

			var file = new FileInfo(fileName);

			using (var xmlWriter = new XmlTextWriter(file.FullName, Encoding.Default))
			{
				// Only the file overload indents; the XmlWriter overload keeps whatever settings
				// the caller's writer has.
				xmlWriter.Formatting = Formatting.Indented;
				this.Write(element, xmlWriter);
			}
		}

		public void Write(SemanticQuery element, XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			if (element == null)
				throw new ArgumentNullException("element");

			var surrogate = this._manager.GetSurrogate(typeof (SemanticQuery));
			surrogate.Write(element, XmlWriterHelper.CreateLancerXmlWriter(writer));
		}
	}
}
