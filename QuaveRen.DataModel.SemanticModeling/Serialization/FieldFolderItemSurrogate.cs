/*
 * Reads and writes a FieldFolderItem as a single FieldFolderItemID element whose value is the
 * field's GUID, with no wrapper element around it.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	class FieldFolderItemSurrogate : Surrogate<SemanticModel>
	{
		private const string FieldFolderItemIdProperty = "FieldFolderItemID";
		
		#region Constructors

		public FieldFolderItemSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		#region Implementation of Surrogate

		protected internal override Type ObjectType
		{
			get { return typeof(FieldFolderItem); }
		}

		protected internal override string ElementName
		{
			get { return FieldFolderItemIdProperty; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Unlike the other surrogates, this one opens no start element. It checks that the
			// current node has the expected name and namespace, returns null otherwise, and then
			// reads the whole element as a GUID.
			if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
			{
				return new FieldFolderItem
				{
					FieldId = reader.ReadGuidStartsWithGElement(XmlNamespace, FieldFolderItemIdProperty)
				};
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var field = (FieldFolderItem)obj;
			writer.WriteGuidStartsWithGElement(XmlNamespace, FieldFolderItemIdProperty, field.FieldId);
		}
		#endregion
	}
}
