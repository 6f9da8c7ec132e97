/*
 * Maps the FieldCollection type to a Fields element in the semantic model namespace holding Field
 * items, leaving item handling to CollectionSurrogate; its element name matches the Fields child
 * that EntitySurrogate.Read looks up by name.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class FieldCollectionSurrogate : CollectionSurrogate<SemanticModel, Field>
	{
		private const string FieldsElement = "Fields";

		#region Constructors

		public FieldCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(FieldCollection); }
		}

		protected internal override string ElementName
		{
			get { return FieldsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}
	}
}
