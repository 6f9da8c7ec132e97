/*
 * Reads and writes a Parameter as an element in the semantic model namespace, with one child
 * element each for its name, data type, flags, cardinality, default expression and value. Write
 * emits the children in a fixed order and leaves out defaulted flags, a missing default expression
 * and a null value. Read takes the children in whatever order they come, and traces and skips any
 * it does not know. The default expression is read and written by surrogates looked up through
 * SerializationManager.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Maps a query Parameter to a Parameter element; its default value wraps an expression and its
	/// value is written as text of its DataType, as literals are.
	/// </summary>
	internal class ParameterSurrogate : Surrogate<SemanticModel>
	{
		/// <summary>
		/// Read compares these strings with the local name of each child, so a child is recognised
		/// only on an exact, case-sensitive match.
		/// </summary>
		private const string ParameterElement = "Parameter";
		private const string NameProperty = "Name";
		private const string DataTypeProperty = "DataType";
		private const string NullableProperty = "Nullable";
		private const string AllowBlankProperty = "AllowBlank";
		private const string CardinalityProperty = "Cardinality";
		private const string DefaultValueProperty = "DefaultValue";
		private const string ValueProperty = "Value";

		public ParameterSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Parameter); }
		}

		protected internal override string ElementName
		{
			get { return ParameterElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// On a false result nothing has been consumed, and the method returns null.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var parameter = new Parameter();

				// DataType is written before Value, which is parsed with the type read so far.
				while (reader.MoveToNextDescendant())
				{
					// Each case must consume its whole child element, end tag included, so the
					// next MoveToNextDescendant lands on the following sibling or on the Parameter
					// end tag.
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							parameter.Name = reader.ReadStringElement(XmlNamespace, NameProperty);
							break;
						case DataTypeProperty:
							parameter.DataType = reader.ReadEnumElement<DataType>(XmlNamespace, DataTypeProperty);
							break;
						case NullableProperty:
							parameter.Nullable = reader.ReadBooleanElementWithDefault(XmlNamespace, NullableProperty);
							break;
						case AllowBlankProperty:
							parameter.AllowBlank = reader.ReadBooleanElementWithDefault(XmlNamespace, AllowBlankProperty);
							break;
						case CardinalityProperty:
							parameter.Cardinality = reader.ReadEnumElement<Cardinality>(XmlNamespace, CardinalityProperty);
							break;
						case DefaultValueProperty:
							// This enters DefaultValue and steps onto its child expression. The
							// expression is read with the surrogate for the base Expression type,
							// while Write picks the surrogate by the expression's runtime type.
							// The second step then reaches the DefaultValue end tag, which
							// ReadEndElement consumes.
							reader.ReadStartElement(XmlNamespace, DefaultValueProperty);
							reader.MoveToNextDescendant();
							var surrogate = SerializationManager.GetSurrogate(typeof(Expression));
							parameter.DefaultValueExpression = (Expression)surrogate.Read(reader);
							reader.MoveToNextDescendant();
							reader.ReadEndElement();
							break;
						case ValueProperty:
							parameter.Value = ReadValue(reader, parameter.DataType);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return parameter;
			}

			return null;
		}

		/// <summary>
		/// The typed readers return nullable values boxed as object, so an empty or nil Value gives
		/// null. The string branch gives an empty string for an empty element and null only for
		/// nil, and Binary gives an empty array.
		/// </summary>
		private object ReadValue(LancerXmlReader reader, DataType dataType)
		{
			switch (dataType)
			{
				case DataType.Integer:
					return reader.ReadInt32Element(XmlNamespace, ValueProperty);
				case DataType.Decimal:
					return reader.ReadDecimalElement(XmlNamespace, ValueProperty);
				case DataType.Float:
					return reader.ReadDoubleElement(XmlNamespace, ValueProperty);
				case DataType.Boolean:
					return reader.ReadBooleanElement(XmlNamespace, ValueProperty);
				case DataType.DateTime:
					return reader.ReadDateTimeElement(XmlNamespace, ValueProperty);
				case DataType.Binary:
					return reader.ReadBinaryElement(XmlNamespace, ValueProperty);
				default:
					return reader.ReadStringElement(XmlNamespace, ValueProperty);
			}
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var parameter = (Parameter)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			writer.WriteElement(XmlNamespace, NameProperty, parameter.Name);
			// DataType is always written, so a parameter round-trips with its type.
			writer.WriteElement(XmlNamespace, DataTypeProperty, parameter.DataType);
			// Defaulted values are omitted. On reading, an empty or nil flag element reads as
			// false, and an absent element leaves the property as Parameter sets it.
			writer.WriteElementIfNotDefault(XmlNamespace, NullableProperty, parameter.Nullable);
			writer.WriteElementIfNotDefault(XmlNamespace, AllowBlankProperty, parameter.AllowBlank);
			writer.WriteElementIfNotDefault(XmlNamespace, CardinalityProperty, parameter.Cardinality);

			if (parameter.DefaultValueExpression != null)
			{
				writer.WriteStartElement(XmlNamespace, DefaultValueProperty);
				var surrogate = SerializationManager.GetSurrogate(parameter.DefaultValueExpression.GetType());
				surrogate.Write(parameter.DefaultValueExpression, writer);
				writer.WriteEndElement();
			}

			// Byte arrays go out as base64 and doubles in round-trip form, as in literals.
			if (parameter.Value is byte[])
			{
				// The casts pick the byte[] and double overloads at compile time. These checks
				// must come before the general branch, or it would take these values too.
				writer.WriteElement(XmlNamespace, ValueProperty, (byte[])parameter.Value);
			}
			else if (parameter.Value is double)
			{
				writer.WriteElement(XmlNamespace, ValueProperty, (double)parameter.Value);
			}
			else if (parameter.Value != null)
			{
				// A null Value writes no Value element, so Read leaves Value unset.
				writer.WriteElement(XmlNamespace, ValueProperty, parameter.Value);
			}

			writer.WriteEndElement();
		}
	}
}
