/*
 * Converts an Inheritance to and from an Inheritance XML element that holds the parent entity ID
 * and one binding. Read accepts the ID and a Table, Column or Relation child in any order, and
 * passes each binding kind to the surrogate registered under that element name. Write emits the ID
 * first, then the binding through the surrogate that matches its runtime type. An unrecognized
 * child is traced and skipped.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class InheritanceSurrogate : Surrogate<SemanticModel>
	{
		private const string InheritanceElement = "Inheritance";
		private const string InheritsFromEntityIdProperty = "InheritsFromEntityID";
		private const string TableElement = "Table";
		private const string ColumnElement = "Column";
		private const string RelationElement = "Relation";

		public InheritanceSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Inheritance); }
		}

		protected internal override string ElementName
		{
			get { return InheritanceElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Null is returned when the current element is not an Inheritance start element.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var inheritance = new Inheritance();

				while (reader.MoveToNextDescendant())
				{
					Surrogate<SemanticModel> bindingSurrogate;
					switch (reader.CurrentNodeName)
					{
						// Unlike BaseEntity in Hierarchy, this ID element sits directly under
						// Inheritance with no wrapper.
						case InheritsFromEntityIdProperty:
							inheritance.InheritsFromEntityId = reader.ReadGuidStartsWithGElement(XmlNamespace,
							                                                                     InheritsFromEntityIdProperty);
							break;
						case TableElement:
							// All three binding cases assign the same property, so when several
							// binding elements are present, the last one read wins.
							bindingSurrogate = SerializationManager.GetSurrogate(TableElement);
							inheritance.Binding = (Binding)bindingSurrogate.Read(reader);
							break;
						case ColumnElement:
							bindingSurrogate = SerializationManager.GetSurrogate(ColumnElement);
							inheritance.Binding = (Binding)bindingSurrogate.Read(reader);
							break;
						case RelationElement:
							bindingSurrogate = SerializationManager.GetSurrogate(RelationElement);
							inheritance.Binding = (Binding)bindingSurrogate.Read(reader);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();

				return inheritance;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var inheritance = (Inheritance)obj;

			writer.WriteStartElement(XmlNamespace, ElementName);

			// The ID is written even when it is Guid.Empty, so it is always present for Read.
			writer.WriteGuidStartsWithGElement(XmlNamespace, InheritsFromEntityIdProperty, inheritance.InheritsFromEntityId);

			// With no binding, nothing follows the ID, and Read then leaves Binding unset.
			if (inheritance.Binding != null)
			{
				Surrogate<SemanticModel> bindingSurrogate =
					SerializationManager.GetSurrogate(inheritance.Binding.GetType());
				bindingSurrogate.Write(inheritance.Binding, writer);
			}

			writer.WriteEndElement();
		}
	}
}
