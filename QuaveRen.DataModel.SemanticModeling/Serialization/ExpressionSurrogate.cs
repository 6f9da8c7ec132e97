/*
 * Converts an Expression to and from an Expression element holding an optional Name attribute, a
 * Path of role path items, a node element and custom properties. Read dispatches each child by
 * element name to a surrogate from the SerializationManager. Write picks the path, node and
 * custom-property surrogates by runtime type. Six node element names are recognised, and each of
 * them assigns the same Node property.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class ExpressionSurrogate : Surrogate<SemanticModel>
	{
		private const string ExpressionElement = "Expression";
		private const string NameProperty = "Name";
		private const string PathElement = "Path";
		private const string AttributeReferenceElement = "AttributeRef";
		private const string EntityReferenceElement = "EntityRef";
		private const string FunctionElement = "Function";
		private const string LiteralElement = "Literal";
		private const string NullElement = "Null";
		private const string ParameterReferenceElement = "ParameterRef";
		private const string CustomPropertiesElement = "CustomProperties";

		#region Constructors

		public ExpressionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		#region Surrogate implementation

		protected internal override Type ObjectType
		{
			get { return typeof(Expression); }
		}

		protected internal override string ElementName
		{
			get { return ExpressionElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Returns null, building nothing, when the current node is not an Expression start
			// element in this namespace.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var expression = new Expression();
				// Name is the only attribute read; others are traced and ignored.
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							expression.Name = reader.ReadStringValue(this.XmlNamespace);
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
						case PathElement:
							// The path surrogate is found from the type of the Path collection a
							// new Expression already holds, so Path must be non-null after
							// construction; items are appended, so two Path elements concatenate.
							var pathSurrogate = SerializationManager.GetSurrogate(expression.Path.GetType());
							expression.Path.AddRange((IEnumerable<RolePathItem>)pathSurrogate.Read(reader));
							break;
						case AttributeReferenceElement:
							var attributeReferenceSurrogate = SerializationManager.GetSurrogate(AttributeReferenceElement);
							// Each node case replaces Node, so if several node elements appear,
							// only the last one read is kept.
							expression.Node = (ExpressionNode)attributeReferenceSurrogate.Read(reader);
							break;
						case EntityReferenceElement:
							var entityReferenceSurrogate = SerializationManager.GetSurrogate(EntityReferenceElement);
							expression.Node = (ExpressionNode)entityReferenceSurrogate.Read(reader);
							break;
						case FunctionElement:
							var functionSurrogate = SerializationManager.GetSurrogate(FunctionElement);
							expression.Node = (ExpressionNode)functionSurrogate.Read(reader);
							break;
						case LiteralElement:
							var literalSurrogate = SerializationManager.GetSurrogate(LiteralElement);
							expression.Node = (ExpressionNode)literalSurrogate.Read(reader);
							break;
						case NullElement:
							var nullSurrogate = SerializationManager.GetSurrogate(NullElement);
							expression.Node = (ExpressionNode)nullSurrogate.Read(reader);
							break;
						case ParameterReferenceElement:
							var parameterReferenceSurrogate = SerializationManager.GetSurrogate(ParameterReferenceElement);
							expression.Node = (ExpressionNode)parameterReferenceSurrogate.Read(reader);
							break;
						case CustomPropertiesElement:
							var customPropertiesSurrogate = SerializationManager.GetSurrogate(CustomPropertiesElement);
							expression.CustomProperties.AddRange((IEnumerable<CustomProperty>)customPropertiesSurrogate.Read(reader));
							break;
						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							// Unrecognised child elements are traced and then passed to
							// reader.Skip.
							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();
				return expression;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			Expression expression = (Expression)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// Name is written only when it differs from its default, matching the optional
			// attribute Read accepts.
			writer.WriteAttributeIfNotDefault(XmlNamespace, NameProperty, expression.Name);
			Surrogate<SemanticModel> pathSurrogate = SerializationManager.GetSurrogate(expression.Path.GetType());
			// Path is handed to its surrogate even when empty.
			pathSurrogate.Write(expression.Path, writer);
			// A null Node writes nothing, and Read then leaves Node unset; otherwise the node's
			// runtime type chooses the surrogate.
			if (expression.Node != null)
			{
				var nodeSurrogate = SerializationManager.GetSurrogate(expression.Node.GetType());
				nodeSurrogate.Write(expression.Node, writer);
			}
			Surrogate<SemanticModel> customPropertySurrogate = SerializationManager.GetSurrogate(expression.CustomProperties.GetType());
			customPropertySurrogate.Write(expression.CustomProperties, writer);
			writer.WriteEndElement();
		}

		#endregion
	}
}
