/*
 * Maps the HiddenFieldCollection type to a HiddenFields element in the semantic model namespace
 * holding FieldFolderItem entries, which FieldFolderItemSurrogate stores as bare FieldFolderItemID
 * elements; the list itself is handled by CollectionSurrogate.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class HiddenFieldCollectionSurrogate : CollectionSurrogate<SemanticModel, FieldFolderItem>
	{
		private const string HiddenFieldsElement = "HiddenFields";

		#region Constructors

		public HiddenFieldCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) { }
		
		#endregion

		#region Surrogate implementation

		protected internal override Type ObjectType
		{
			get { return typeof(HiddenFieldCollection); }
		}

		protected internal override string ElementName
		{
			get { return HiddenFieldsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		#endregion
	}
}
