/*
 * Converts a custom property to and from a CustomProperty element in the semantic model namespace.
 * The element has a Name attribute, optionally qualified with the property's own namespace, and an
 * optional Value child whose xsi:type attribute carries an XSD type name. Write picks that name
 * from the runtime type of the value through GetXmlType, and Read maps it back to a typed reader
 * call through ReadValue. A value only comes back with its type when both switches list the same
 * name. Unrecognized attributes and children are traced as errors, while an empty Value element
 * fails the read.
 */
using System;
using System.Xml;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class CustomPropertySurrogate : Surrogate<SemanticModel>
    {
        private const string CustomPropertyElement = "CustomProperty";
        private const string NameProperty = "Name";
        private const string ValueProperty = "Value";
        /// <summary>
        /// Local name of the xsi:type attribute written on Value; it is also the parameter name
        /// reported when GetXmlType meets an unsupported type.
        /// </summary>
        private const string TypeProperty = "type";

        public CustomPropertySurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(CustomProperty); } }
        protected internal override string ElementName { get { return CustomPropertyElement; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }

        public override object Read(LancerXmlReader reader)
        {
            // The start tag is only tested here, not consumed, because its attributes are walked
            // next; for any other element nothing moves and null is returned.
            if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
            {
                // Captured before the attribute loop moves the reader off the element itself; it
                // decides whether there is content and an end tag to consume.
                bool isEmpty = reader.IsEmptyElement;
                var customProperty = new CustomProperty();
                XmlNamespace xmlNamespace;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case NameProperty:
                            // The namespace resolved for the name is kept beside it so Write can
                            // declare it again and emit the same qualified name.
                            customProperty.Name = reader.ReadStringAttributeValueLookupNamespace(out xmlNamespace);
                            customProperty.XmlNamespace = xmlNamespace;
                            break;
                        default:
                            // Name is the only attribute taken; others are reported and otherwise
                            // ignored.
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            break;
                    }
                }
                if (isEmpty)
                {
                    // A self-closing element has no Value child and no end tag, so it is skipped
                    // whole and the property keeps no value.
                    reader.Skip();
                }
                else
                {
                    // Only the first child element is examined, and a Value element is expected
                    // there.
                    if (reader.MoveToNextElement())
                    {
                        switch (reader.CurrentNodeName)
                        {
                            case ValueProperty:
                                if (reader.IsEmptyElement)
                                {
                                    // A Value element without content cannot hold the typed text,
                                    // so the whole read fails instead of returning a property with
                                    // a missing value.
                                    throw new SerializationException("Value element can not be empty.");
                                }

                                // Steps onto the first attribute of Value, taken to be xsi:type;
                                // its text is paired with the XSD namespace URI, and only the
                                // local part steers ReadValue, so xsi:type naming int leads to
                                // ReadInt32Element.
                                reader.MoveToNextAttribute();
                                var xmlType = new XmlQualifiedName(reader.ReadAnotherNamespaceStringValue(Serialization.XmlNamespace.Xsi, Serialization.XmlNamespace.Xsd),
                                        Serialization.XmlNamespace.Xsd.Uri);
                                customProperty.Value = ReadValue(xmlType, reader);
                                // Moves on from the Value element before the closing tag of
                                // CustomProperty is read below.
                                reader.MoveToNextNode();
                                break;
                            default:
                                DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                                break;
                        }
                    }
                    reader.ReadEndElement();
                }

                return customProperty;
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the XSD local type name and reads the Value element as the matching CLR
        /// type, boxed as object. Value-type cases substitute a fixed fallback when the reader
        /// yields null, while string, binary, URI and QName results are returned as they come. Any
        /// name not listed gives null, so the property ends up without a value.
        /// </summary>
        private object ReadValue(XmlQualifiedName xmlType, LancerXmlReader reader)
        {
            switch (xmlType.Name)
            {
                case "boolean":
                    return reader.ReadBooleanElement(XmlNamespace, ValueProperty) ?? false;
                case "unsignedByte":
                    return reader.ReadByteElement(XmlNamespace, ValueProperty) ?? 0;
                case "dateTime":
                    return reader.ReadDateTimeElement(XmlNamespace, ValueProperty) ?? DateTime.MinValue;
                case "decimal":
                    return reader.ReadDecimalElement(XmlNamespace, ValueProperty) ?? 0m;
                case "double":
                    return reader.ReadDoubleElement(XmlNamespace, ValueProperty) ?? Double.Epsilon;
                case "short":
                    return reader.ReadInt16Element(XmlNamespace, ValueProperty) ?? 0;
                case "int":
                    return reader.ReadInt32Element(XmlNamespace, ValueProperty) ?? 0;
                case "long":
                    return reader.ReadInt64Element(XmlNamespace, ValueProperty) ?? 0L;
                case "float":
                    return reader.ReadFloatElement(XmlNamespace, ValueProperty) ?? Single.Epsilon;
                case "string":
                    return reader.ReadStringElement(XmlNamespace, ValueProperty);
                case "base64Binary":
                    return reader.ReadBinaryElement(XmlNamespace, ValueProperty);
                case "duration":
                    return reader.ReadTimeSpanElement(XmlNamespace, ValueProperty) ?? TimeSpan.Zero;
                // Both spellings are accepted on read, while GetXmlType writes anyURI.
                case "anyUri":
                case "anyURI":
                    return reader.ReadUriElement(XmlNamespace, ValueProperty);
                case "QName":
                    return reader.ReadXmlQualifiedNameElement(XmlNamespace, ValueProperty);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Emits the layout Read expects: the Name attribute on the start tag, then, only when
        /// there is a value, a Value child with xsi:type followed by the value text.
        /// </summary>
        public override void Write(object obj, LancerXmlWriter writer)
        {
            var customProperty = (CustomProperty)obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            // The Name attribute is qualified with the property's own namespace, declared on this
            // element, when it carries one.
            if (customProperty.XmlNamespace == null)
            {
                writer.WriteAttribute(XmlNamespace, NameProperty, customProperty.Name);
            }
            else
            {
                writer.WriteNamespace(customProperty.XmlNamespace);
                writer.WriteAttributeWithAnotherNamespaceValue(XmlNamespace, NameProperty, customProperty.XmlNamespace, customProperty.Name);
            }

            // With a null Value no child is written, and Read then finds no Value element and
            // leaves the value unset.
            if (customProperty.Value != null)
            {
                // Resolved before the Value element is started, so an unsupported value type
                // throws ArgumentOutOfRangeException after only the CustomProperty start tag and
                // its Name have been written.
                var xmlType = GetXmlType(customProperty.Value.GetType());
                writer.WriteStartElement(XmlNamespace, ValueProperty);
                // Only the local type name is written, qualified with the XSD namespace, which is
                // the namespace Read pairs it with.
                writer.WriteAttributeWithAnotherNamespaceValue(Serialization.XmlNamespace.Xsi, TypeProperty, Serialization.XmlNamespace.Xsd, xmlType.Name);
                writer.WriteValue(customProperty.Value);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Maps a CLR type to an XSD type name. Primitives, strings and DateTime are matched by
        /// TypeCode, and byte arrays, TimeSpan, Uri and XmlQualifiedName, which all report
        /// TypeCode.Object, are matched by full type name. Write uses only the Name of the result.
        /// DBNull, Empty and every other type end in ArgumentOutOfRangeException.
        /// </summary>
        private static XmlQualifiedName GetXmlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new XmlQualifiedName("boolean", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Byte:
                case TypeCode.Char:
                    return new XmlQualifiedName("unsignedByte", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.DateTime:
                    return new XmlQualifiedName("dateTime", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Decimal:
                    return new XmlQualifiedName("decimal", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Double:
                    return new XmlQualifiedName("double", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Int16:
                    return new XmlQualifiedName("short", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Int32:
                    return new XmlQualifiedName("int", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Int64:
                    return new XmlQualifiedName("long", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.SByte:
                    return new XmlQualifiedName("byte", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.Single:
                    return new XmlQualifiedName("float", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.String:
                    return new XmlQualifiedName("string", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.UInt16:
                    return new XmlQualifiedName("unsignedShort", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.UInt32:
                    return new XmlQualifiedName("unsignedInt", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.UInt64:
                    return new XmlQualifiedName("unsignedLong", Serialization.XmlNamespace.Xsi.Uri);
                case TypeCode.DBNull:
                case TypeCode.Empty:
                    break;
                default:
                    // Exact full names are compared, so a type derived from Uri, for example,
                    // matches no case and reaches the exception.
                    switch (type.FullName)
                    {
                        case "System.Byte[]":
                            return new XmlQualifiedName("base64Binary", Serialization.XmlNamespace.Xsi.Uri);
                        case "System.TimeSpan":
                            return new XmlQualifiedName("duration", Serialization.XmlNamespace.Xsi.Uri);
                        case "System.Uri":
                            return new XmlQualifiedName("anyURI", Serialization.XmlNamespace.Xsi.Uri);
                        case "System.Xml.XmlQualifiedName":
                            return new XmlQualifiedName("QName", Serialization.XmlNamespace.Xsi.Uri);
                    }
                    break;
            }

            throw new ArgumentOutOfRangeException(TypeProperty);
        }
    }
}
