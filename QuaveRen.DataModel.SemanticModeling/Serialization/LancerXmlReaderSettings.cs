using System.Xml;
using System.Xml.Schema;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    /// <summary>
    /// Validation settings of a semantic model reader.
    /// </summary>
    public class LancerXmlReaderSettings
    {
        public ValidationType ValidationType { get; set; }

        public ValidationEventHandler ValidationEventHandler { get; set; }
    }
}
