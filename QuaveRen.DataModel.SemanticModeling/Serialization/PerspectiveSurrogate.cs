/*
 * Reads and writes a Perspective: the ID travels as a G-prefixed guid attribute, Name and
 * Description as text elements, and the model items and custom properties through collection
 * surrogates taken from the SerializationManager. Read handles the attributes first, then
 * dispatches each child element by name, tracing and skipping unknown ones. Write emits both
 * collections even when they are empty, while Description is left out when it holds its default.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Serializes a Perspective as a Perspective element whose ID is an attribute and whose name,
	/// description and model items are child elements.
	/// </summary>
	internal class PerspectiveSurrogate : Surrogate<SemanticModel>
	{
		private const string PerspectiveElement = "Perspective";
		private const string IdProperty = "ID";
		private const string NameProperty = "Name";
		private const string DescriptionProperty = "Description";
		private const string ModelItemsElement = "ModelItems";
		private const string CustomPropertiesElement = "CustomProperties";

		public PerspectiveSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Perspective); }
		}

		protected internal override string ElementName
		{
			get { return PerspectiveElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var perspective = new Perspective();
				// Unknown attributes are traced but not skipped, because this loop moves on to the
				// next attribute by itself.
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case IdProperty:
							perspective.Id = reader.ReadGuidStartsWithGValue(XmlNamespace);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							break;
					}
				}

				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							perspective.Name = reader.ReadStringElement(XmlNamespace, NameProperty);
							break;
						case DescriptionProperty:
							perspective.Description = reader.ReadStringElement(XmlNamespace, DescriptionProperty);
							break;
						case ModelItemsElement:
							// Read finds this surrogate by element name while Write finds it by
							// the collection's type, so the two registrations have to match for a
							// round trip. The result is appended, so two ModelItems elements add
							// up.
							var itemsSurrogate = SerializationManager.GetSurrogate(ModelItemsElement);
							perspective.Items.AddRange((IEnumerable<ModelItem>)itemsSurrogate.Read(reader));
							break;
						case CustomPropertiesElement:
							var customPropertiesSurrogate = SerializationManager.GetSurrogate(CustomPropertiesElement);
							perspective.CustomProperties.AddRange((IEnumerable<CustomProperty>)customPropertiesSurrogate.Read(reader));
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return perspective;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var perspective = (Perspective)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// Name is always written. When Name is absent on reading, the property keeps the value
			// a new Perspective holds.
			writer.WriteGuidStartsWithGAttribute(XmlNamespace, IdProperty, perspective.Id);
			writer.WriteElement(XmlNamespace, NameProperty, perspective.Name);
			writer.WriteElementIfNotDefault(XmlNamespace, DescriptionProperty, perspective.Description);
			// The items and custom properties are written unconditionally, each by the surrogate
			// registered for its collection's runtime type.
			var surrogate = SerializationManager.GetSurrogate(perspective.Items.GetType());
			surrogate.Write(perspective.Items, writer);
			surrogate = SerializationManager.GetSurrogate(perspective.CustomProperties.GetType());
			surrogate.Write(perspective.CustomProperties, writer);
			writer.WriteEndElement();
		}
	}
}
