using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Handles a "Relation" binding written as an empty element carrying a Name and a RelationEnd
	/// XML attribute.
	/// </summary>
	internal class RelationBindingSurrogate : Surrogate<SemanticModel>
	{
		private const string NameProperty = "Name";
		private const string RelationEndProperty = "RelationEnd";

		public RelationBindingSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(RelationBinding); }
		}

		protected internal override string ElementName
		{
			// Named after the binding type, like the Column and Table bindings.
			get { return BindingType.Relation.ToString(); }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
			{
				var relationBinding = new RelationBinding();
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							relationBinding.Name = reader.ReadStringValue(XmlNamespace);
							break;
						case RelationEndProperty:
							relationBinding.RelationEnd = (RelationEnd)Enum.Parse(typeof(RelationEnd), reader.ReadStringValue(XmlNamespace));
							break;
						default:
							DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							break;
					}
				}
				// Skip moves past the whole element, so the caller's loop continues at the next
				// sibling.
				reader.Skip();
				return relationBinding;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var relationBinding = (RelationBinding)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			writer.WriteAttribute(XmlNamespace, NameProperty, relationBinding.Name);
			writer.WriteAttribute(XmlNamespace, RelationEndProperty, relationBinding.RelationEnd);
			writer.WriteEndElement();
		}
	}
}
