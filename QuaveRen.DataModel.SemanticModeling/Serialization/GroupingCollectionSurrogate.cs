/*
 * Maps the GroupingCollection type to a Groupings element in the semantic model namespace holding
 * Grouping items, leaving list handling to the CollectionSurrogate base; each Grouping element is
 * the form GroupingSurrogate reads and writes.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class GroupingCollectionSurrogate : CollectionSurrogate<SemanticModel, Grouping>
	{
		private const string GroupingsElement = "Groupings";

		#region Constructors

		public GroupingCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(GroupingCollection); }
		}

		protected internal override string ElementName
		{
			get { return GroupingsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}
	}
}
