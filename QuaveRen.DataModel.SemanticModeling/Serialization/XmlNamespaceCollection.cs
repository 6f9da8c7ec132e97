/*
 * A plain list of XmlNamespace values with no members of its own.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public class XmlNamespaceCollection : System.Collections.Generic.List<XmlNamespace>
	{
	}
}
