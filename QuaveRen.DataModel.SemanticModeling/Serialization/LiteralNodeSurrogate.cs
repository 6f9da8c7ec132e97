/*
 * Converts a LiteralNode to and from a Literal element holding a DataType child, followed by
 * either one Value element or a Values element that wraps several. Write emits DataType first, and
 * Read depends on that order, because ReadTypedElement picks the typed reader method from the
 * DataType already stored on the node being built. WriteTypedValue and ReadTypedElement are the
 * two halves of the value format: base64 for binary, round-trip text for doubles and invariant
 * text for the rest. A Null literal carries no value element at all.
 */
using System;
using System.Collections;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class LiteralNodeSurrogate : Surrogate<SemanticModel>
    {
        #region Constants

        private const string LiteralElement = "Literal";

        private const string DataTypeProperty = "DataType";

        private const string ValuesProperty = "Values";

        private const string ValueProperty = "Value";


        #endregion

        #region Constructor

        public LiteralNodeSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(LiteralNode);

        protected internal override string ElementName => LiteralElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        /// <summary>
        /// Returns an empty LiteralNode, not null, when ReadStartElement does not enter the
        /// element; unknown children are traced and skipped without stopping the read.
        /// </summary>
        public override object Read(LancerXmlReader reader)
        {
            var result = new LiteralNode();

            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case DataTypeProperty:
                            // DataType must be read before Value or Values; a value element met
                            // earlier is parsed with whatever DataType the new node held at that
                            // point.
                            result.DataType = reader.ReadEnumElement<DataType>(XmlNamespace, DataTypeProperty);
                            break;
                        case ValueProperty:
                            // A single value sets Value directly; if both Value and Values appear,
                            // the one read last wins.
                            result.Value = ReadTypedElement(reader, result.DataType);
                            break;
                        case ValuesProperty:
                            // Each child of Values is read as a Value element of the same
                            // DataType. For DataType.Integer with children 1 and 2 the result is
                            // object[] {1, 2}, and an empty Values element gives an empty
                            // object[].
                            reader.ReadStartElement(XmlNamespace, ValuesProperty);
                            var values = new ArrayList();
                            while (reader.MoveToNextDescendant())
                            {
                                values.Add(ReadTypedElement(reader, result.DataType));
                            }

                            result.Value = values.ToArray();

                            reader.ReadEndElement();
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError(
                                $"Unrecognized element: {reader.CurrentNodeName} into the processing element: {ElementName}.");
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();
            }

            return result;
        }

        /// <summary>
        /// Reads the current Value element with the reader method that matches dataType and returns
        /// the result boxed as object.
        /// </summary>
        private object ReadTypedElement(LancerXmlReader reader, DataType dataType)
        {
            switch (dataType)
            {
                case DataType.String:
                    return reader.ReadStringElement(XmlNamespace, ValueProperty);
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
                case DataType.Null:
                    // For Null the Value element is still read, so the reader moves past it; its
                    // text is thrown away.
                    reader.ReadStringElement(XmlNamespace, ValueProperty);
                    return null;
                default:
                    // Any DataType outside the listed cases throws InvalidOperationException and
                    // ends the read.
                    throw new InvalidOperationException("_literalNode.DataType has invalid value");
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            // A non-LiteralNode throws InvalidCastException here, before anything is written.
            var literalNode = (LiteralNode) obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            // The enum goes through WriteElement(object), so it is written by name via ToText,
            // e.g. "Integer".
            writer.WriteElement(XmlNamespace, DataTypeProperty, literalNode.DataType);

            // Null literals get only their DataType; reading one back finds no Value element and
            // leaves Value unset.
            if (literalNode.DataType != DataType.Null)
            {
                if (literalNode.IsArray)
                {
                    writer.WriteStartElement(XmlNamespace, ValuesProperty);
                    // When IsArray is set, Value is enumerated and each element becomes its own
                    // Value element inside Values, in enumeration order.
                    foreach (var arrayValue in (IEnumerable)literalNode.Value)
                    {
                        WriteTypedValue(writer, arrayValue);
                    }
                    writer.WriteEndElement();
                }
                else
                {
                    WriteTypedValue(writer, literalNode.Value);
                }
            }
            
            writer.WriteEndElement();
        }

        /// <summary>
        /// Picks the WriteElement overload by runtime type. byte[] is written as base64 and double
        /// in round-trip form, e.g. 0.1 as "0.1". Everything else, including decimal, int, bool,
        /// DateTime and null, goes through the object overload, where null becomes xsi:nil="true"
        /// and bool is lowercase.
        /// </summary>
        private void WriteTypedValue(LancerXmlWriter writer, object value)
        {
            if (value is byte[])
            {
                writer.WriteElement(XmlNamespace, ValueProperty, (byte[]) value);
            }
            else if (value is double)
            {
                writer.WriteElement(XmlNamespace, ValueProperty, (double) value);
            }
            else
            {
                writer.WriteElement(XmlNamespace, ValueProperty, value);
            }
        }

        #endregion
    }
}
