/*
 * Converts a Hierarchy to and from a Hierarchy XML element in the semantic model namespace. Read
 * walks the element's children in any order. It sets the base entity ID and the filter itself and
 * hands Groupings and SortFields to surrogates that SerializationManager looks up by element name.
 * Write emits the children in a fixed order and looks up each child surrogate by the runtime type
 * of the value. An unknown child is traced as an error and skipped, and the read goes on.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class HierarchySurrogate : Surrogate<SemanticModel>
	{
		private const string HierarchyElement = "Hierarchy";
		private const string BaseEntityProperty = "BaseEntity";
		private const string EntityIdProperty = "EntityID";
		private const string GroupingsElement = "Groupings";
		private const string FilterProperty = "Filter";
		private const string SortFieldsElement = "SortFields";

		public HierarchySurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Hierarchy); }
		}

		protected internal override string ElementName
		{
			get { return HierarchyElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// When the start element is not matched, no Hierarchy is built and null is returned.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var hierarchy = new Hierarchy();

				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case BaseEntityProperty:
							// BaseEntity is a wrapper. The two MoveToNextDescendant calls step
							// into its EntityID child and then past it, so ReadEndElement closes
							// the wrapper rather than the Hierarchy.
							reader.ReadStartElement(XmlNamespace, BaseEntityProperty);
							reader.MoveToNextDescendant();
							hierarchy.BaseEntityId = reader.ReadGuidStartsWithGElement(XmlNamespace, EntityIdProperty);
							reader.MoveToNextDescendant();
							reader.ReadEndElement();
							break;
						case GroupingsElement:
							var groupingsSurrogate = SerializationManager.GetSurrogate(GroupingsElement);
							// AddRange appends, so a second Groupings element adds to the
							// groupings already read rather than replacing them.
							hierarchy.Groupings.AddRange(
								(IEnumerable<Grouping>) groupingsSurrogate.Read(reader)
								);
							break;
						case FilterProperty:
							reader.ReadStartElement(XmlNamespace, FilterProperty);
							reader.MoveToNextDescendant();
							// The filter's element name is not fixed: whatever expression element
							// sits inside Filter selects the surrogate that reads it.
							Surrogate<SemanticModel> expressionSurrogate = SerializationManager.GetSurrogate(reader.CurrentNodeName);
							hierarchy.Filter = (Expression)expressionSurrogate.Read(reader);
							reader.MoveToNextDescendant();
							reader.ReadEndElement();
							break;
						case SortFieldsElement:
							var sortSurrogate = SerializationManager.GetSurrogate(SortFieldsElement);
							hierarchy.SortFields.AddRange(
								(IEnumerable<SortField>) sortSurrogate.Read(reader));
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();

				return hierarchy;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var hierarchy = (Hierarchy)obj;

			writer.WriteStartElement(XmlNamespace, ElementName);

			// An empty GUID is not written, so on reading, BaseEntityId keeps the value the new
			// Hierarchy gave it.
			if (hierarchy.BaseEntityId != Guid.Empty)
			{
				writer.WriteStartElement(XmlNamespace, BaseEntityProperty);
				writer.WriteGuidStartsWithGElement(XmlNamespace, EntityIdProperty, hierarchy.BaseEntityId);
				writer.WriteEndElement();
			}

			// Groupings and SortFields are written even when empty; only BaseEntity and Filter are
			// optional.
			Surrogate<SemanticModel> groupingsSurrogate = SerializationManager.GetSurrogate(hierarchy.Groupings.GetType());
			groupingsSurrogate.Write(hierarchy.Groupings, writer);

			if (hierarchy.Filter != null)
			{
				writer.WriteStartElement(XmlNamespace, FilterProperty);

				Surrogate<SemanticModel> filterSurrogate =
					SerializationManager.GetSurrogate(hierarchy.Filter.GetType());
				filterSurrogate.Write(hierarchy.Filter, writer);

				writer.WriteEndElement();
			}

			Surrogate<SemanticModel> sortSurrogate = SerializationManager.GetSurrogate(hierarchy.SortFields.GetType());
			sortSurrogate.Write(hierarchy.SortFields, writer);

			writer.WriteEndElement();
		}
	}
}
