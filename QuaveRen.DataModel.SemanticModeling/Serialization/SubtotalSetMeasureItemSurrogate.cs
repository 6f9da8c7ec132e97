/*
 * Maps a SubtotalSetMeasureItem to one MeasureName text element in the semantic model namespace.
 * There is no wrapper element, which is the same shape the grouping item surrogate uses.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	public class SubtotalSetMeasureItemSurrogate : Surrogate<SemanticModel>
	{
		private const string MeasureGroupNameProperty = "MeasureName";

		public SubtotalSetMeasureItemSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SubtotalSetMeasureItem); }
		}

		protected internal override string ElementName
		{
			get { return MeasureGroupNameProperty; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null unless the reader is already on a MeasureName element in the model
		/// namespace. On a match, the element's text becomes the item's MeasureName.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(this.XmlNamespace))
			{
				return new SubtotalSetMeasureItem()
				{
					MeasureName = reader.ReadStringElement(this.XmlNamespace, MeasureGroupNameProperty)
				};
			}

			return null;
		}

		/// <summary>
		/// Emits just the MeasureName element, the same element Read looks for.
		/// </summary>
		public override void Write(object obj, LancerXmlWriter writer)
		{
			SubtotalSetMeasureItem measureGroupReference = (SubtotalSetMeasureItem)obj;
			writer.WriteElement(this.XmlNamespace, MeasureGroupNameProperty, measureGroupReference.MeasureName);
		}
	}
}
