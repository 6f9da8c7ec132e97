/*
 * Converts a Grouping to and from a Grouping element with a Name attribute, an Expression child
 * and a Details list of expressions. Read dispatches children by element name to surrogates from
 * the SerializationManager; Write looks them up by the runtime types of the values.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class GroupingSurrogate : Surrogate<SemanticModel>
	{
		private const string GroupingElement = "Grouping";
		private const string NameProperty = "Name";
		private const string ExpressionElement = "Expression";
		private const string DetailsElement = "Details";

		#region Constructors

		public GroupingSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(Grouping); }
		}

		protected internal override string ElementName
		{
			get { return GroupingElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Returns null when the current node is not a Grouping start element in this
			// namespace.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var grouping = new Grouping();
				// Name is the only attribute read; other attributes are traced and otherwise
				// ignored, whereas unknown child elements are also skipped.
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							grouping.Name = reader.ReadStringValue(XmlNamespace);
							break;
						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							break;
					}
				}
				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case ExpressionElement:
							// A second Expression element replaces the first, while Details
							// elements append to the list.
							var expressionSurrogate = SerializationManager.GetSurrogate(ExpressionElement);
							grouping.Expression = (Expression)expressionSurrogate.Read(reader);
							break;
						case DetailsElement:
							var detailsSurrogate = SerializationManager.GetSurrogate(DetailsElement);
							grouping.Details.AddRange((IEnumerable<Expression>)detailsSurrogate.Read(reader));
							break;
						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();
				return grouping;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var grouping = (Grouping)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// Name is always written as an attribute, unlike the optional Name of an Expression.
			writer.WriteAttribute(XmlNamespace, NameProperty, grouping.Name);
			// Expression must be non-null here because its runtime type chooses the surrogate;
			// Details is handed to its surrogate even when empty.
			Surrogate<SemanticModel> expressionSurrogate = SerializationManager.GetSurrogate(grouping.Expression.GetType());
			expressionSurrogate.Write(grouping.Expression, writer);
			Surrogate<SemanticModel> detailsSurrogate = SerializationManager.GetSurrogate(grouping.Details.GetType());
			detailsSurrogate.Write(grouping.Details, writer);
			writer.WriteEndElement();
		}
	}
}
