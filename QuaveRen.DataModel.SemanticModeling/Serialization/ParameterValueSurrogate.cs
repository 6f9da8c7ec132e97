/*
 * Converts a ParameterValue to and from XML, where its Label and Value expressions each sit inside
 * a wrapper element named after the property. Write emits a wrapper only for a non-null expression
 * and picks the expression's surrogate by the expression's runtime type. Read walks the children
 * by name and hands each wrapper's content to the surrogate registered for Expression. Both sides
 * get these surrogates from the shared SerializationManager.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Maps a ParameterValue to a ParameterValue element whose Label and Value children each wrap
	/// one expression element.
	/// </summary>
	internal class ParameterValueSurrogate : Surrogate<SemanticModel>
	{
		private const string ParameterValueElement = "ParameterValue";
		private const string LabelProperty = "Label";
		private const string ValueProperty = "Value";

		public ParameterValueSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(ParameterValue); }
		}

		protected internal override string ElementName
		{
			get { return ParameterValueElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// If the reader is not at a ParameterValue start element in this namespace, nothing is
			// built and null is returned.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var parameterValue = new ParameterValue();

				// A repeated Label or Value overwrites the earlier expression, and an unknown
				// child is traced and skipped so the loop goes on.
				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case LabelProperty:
							parameterValue.Label = ReadExpression(reader, LabelProperty);
							break;
						case ValueProperty:
							parameterValue.Value = ReadExpression(reader, ValueProperty);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return parameterValue;
			}

			return null;
		}

		/// <summary>
		/// Steps into the wrapper, reads its one expression and steps out, as EntityParameter does.
		/// </summary>
		private Expression ReadExpression(LancerXmlReader reader, string wrapperName)
		{
			reader.ReadStartElement(XmlNamespace, wrapperName);
			Expression expression = null;
			// With no child inside the wrapper, the property is set to null.
			if (reader.MoveToNextDescendant())
			{
				var surrogate = SerializationManager.GetSurrogate(typeof(Expression));
				expression = (Expression)surrogate.Read(reader);
				reader.MoveToNextDescendant();
			}
			reader.ReadEndElement();
			return expression;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var parameterValue = (ParameterValue)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// Read matches wrappers by name, so input does not have to follow this
			// Label-then-Value order.
			WriteExpression(writer, LabelProperty, parameterValue.Label);
			WriteExpression(writer, ValueProperty, parameterValue.Value);
			writer.WriteEndElement();
		}

		private void WriteExpression(LancerXmlWriter writer, string wrapperName, Expression expression)
		{
			// A null expression writes no wrapper, and Read then leaves the property null.
			if (expression != null)
			{
				writer.WriteStartElement(XmlNamespace, wrapperName);
				var surrogate = SerializationManager.GetSurrogate(expression.GetType());
				surrogate.Write(expression, writer);
				writer.WriteEndElement();
			}
		}
	}
}
