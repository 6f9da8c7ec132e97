/*
 * Data contracts that EntityTree turns into JSON for the client tree. The DataMember names set the
 * JSON keys: data, state, attr and children on a node, and rel, id, path, attributeName and class
 * inside attr.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[DataContract]
	internal class TreeElement
	{
		[DataMember(Name = "data")]
		public string Data { get; set; }

		[DataMember(Name = "state")]
		public string State { get; set; }

		[DataMember(Name = "attr")]
		public TreeElementAttribute Attribute { get; set; }

		[DataMember(EmitDefaultValue = true, Name = "children")]
		public IEnumerable<TreeElement> Children { get; set; }
	}

	[DataContract]
	internal class TreeElementAttribute
	{
		[DataMember(Name = "rel")]
		public string Type { get; set; }

		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "path")]
		public string Path { get; set; }

		/// <summary>
		/// EntityTree sets this only for attribute nodes; entity and role nodes leave it null.
		/// </summary>
		[DataMember(Name = "attributeName")]
		public string Name { get; set; }

		[DataMember(Name = "class")]
		public string CssClass { get; set; }
	}
}
