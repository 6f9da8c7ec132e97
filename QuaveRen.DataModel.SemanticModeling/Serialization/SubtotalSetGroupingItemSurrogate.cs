/*
 * Maps a SubtotalSetGroupingItem to a single GroupingName text element with no wrapper around it.
 * The element name is the item's only property.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SubtotalSetGroupingItemSurrogate : Surrogate<SemanticModel>
	{
		private const string GroupingNameProperty = "GroupingName";

		public SubtotalSetGroupingItemSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SubtotalSetGroupingItem); }
		}

		protected internal override string ElementName
		{
			get { return GroupingNameProperty; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Does not consume a start tag first. It checks the current node's name and namespace and,
		/// on a match, reads that element's text as the grouping name; otherwise it returns null
		/// and reads nothing.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(this.XmlNamespace))
			{
				return new SubtotalSetGroupingItem()
				{
					GroupingName = reader.ReadStringElement(this.XmlNamespace, GroupingNameProperty)
				};
			}

			return null;
		}

		/// <summary>
		/// Writes only the GroupingName element, the same element Read looks for.
		/// </summary>
		public override void Write(object obj, LancerXmlWriter writer)
		{
			SubtotalSetGroupingItem subtotalSetGrouping = (SubtotalSetGroupingItem)obj;
			writer.WriteElement(this.XmlNamespace, GroupingNameProperty, subtotalSetGrouping.GroupingName);
		}
	}
}
