/*
 * Reads and writes an Attribute as an "Attribute" element. The ID is an XML attribute; every other
 * property is a child element. Read first walks the XML attributes, then dispatches each child
 * element by name. Nested parts (expression, variations, column binding, custom properties) go to
 * surrogates looked up by element name. Write emits the children in a fixed order and drops most
 * of them when they hold their default value. Write finds nested surrogates by runtime type, so
 * each element-name registration must correspond to the surrogate for that type.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class AttributeSurrogate : Surrogate<SemanticModel>
    {
        /// <summary>
        /// These names form the file format. Read matches child elements against them and Write
        /// emits them, so a rename here changes both sides at once.
        /// </summary>
        private const string AttributeElement = "Attribute";
        private const string IdProperty = "ID";
        private const string NameProperty = "Name";
        private const string DescriptionProperty = "Description";
        private const string HiddenProperty = "Hidden";
        private const string DataTypeProperty = "DataType";
        private const string NullableProperty = "Nullable";
        private const string SupportsNullProperty = "SupportsNull";
        private const string SupportsBlankProperty = "SupportsBlank";
        private const string ExpressionElement = "Expression";
        private const string IsAggregateProperty = "IsAggregate";
        private const string IsFilterProperty = "IsFilter";
        private const string SortDirectionProperty = "SortDirection";
        private const string WidthProperty = "Width";
        private const string AlignmentProperty = "Alignment";
        private const string FormatProperty = "Format";
        private const string DataCultureProperty = "DataCulture";
        private const string DiscourageGroupingProperty = "DiscourageGrouping";
        private const string EnableDrillthroughProperty = "EnableDrillthrough";
        private const string ContextualNameProperty = "ContextualName";
        private const string OmitSecurityFiltersProperty = "OmitSecurityFilters";
        private const string ValueSelectionProperty = "ValueSelection";
        private const string DefaultAggregateAttributeIdProperty = "DefaultAggregateAttributeID";
        /// <summary>
        /// "Variations", "Column" and "CustomProperties" are surrogate lookup keys as well as tags.
        /// Read passes them to GetSurrogate(string).
        /// </summary>
        private const string VariationsElement = "Variations";
        private const string ColumnElement = "Column";
        private const string CustomPropertiesElement = "CustomProperties";

        public AttributeSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(Attribute); }
        }

        protected internal override string ElementName
        {
            get { return AttributeElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }

        public override object Read(LancerXmlReader reader)
        {
            // Returns null when the start element does not match.
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                Attribute attribute = new Attribute();

                // Only "ID" is expected among the XML attributes. Any other attribute is logged,
                // and the loop moves on to the next one.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case IdProperty:
                            attribute.Id = reader.ReadGuidStartsWithGValue(XmlNamespace);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            break;
                    }
                }

                // Child elements may arrive in any order. Properties whose element is missing keep
                // the values set by the Attribute constructor.
                while (reader.MoveToNextDescendant())
                {
                    // Declared once, outside the switch, because the switch sections share a
                    // single scope and several cases reuse it.
                    Surrogate<SemanticModel> surrogate;
                    switch (reader.CurrentNodeName)
                    {
                        case NameProperty:
                            attribute.Name = reader.ReadStringElement(XmlNamespace, NameProperty);
                            break;
                        case DescriptionProperty:
                            attribute.Description = reader.ReadStringElement(XmlNamespace, DescriptionProperty);
                            break;
                        case HiddenProperty:
                            // Booleans go through ReadBooleanElementWithDefault, which pairs with
                            // Write leaving out default-valued flags.
                            attribute.Hidden = reader.ReadBooleanElementWithDefault(XmlNamespace, HiddenProperty);
                            break;
                        case DataTypeProperty:
                            attribute.DataType = reader.ReadEnumElement<DataType>(XmlNamespace, DataTypeProperty);
                            break;
                        case NullableProperty:
                            attribute.Nullable = reader.ReadBooleanElementWithDefault(XmlNamespace, NullableProperty);
                            break;
                        case SupportsNullProperty:
                            attribute.SupportsNull = reader.ReadBooleanElementWithDefault(XmlNamespace, SupportsNullProperty);
                            break;
                        case SupportsBlankProperty:
                            attribute.SupportsBlank = reader.ReadBooleanElementWithDefault(XmlNamespace, SupportsBlankProperty);
                            break;
                        case ExpressionElement:
                            // The expression surrogate is found by the element name "Expression",
                            // while Write picks it by the expression's runtime type.
                            surrogate = SerializationManager.GetSurrogate(ExpressionElement);
                            attribute.Expression = (Expression)surrogate.Read(reader);
                            break;
                        case IsAggregateProperty:
                            attribute.IsAggregate = reader.ReadBooleanElementWithDefault(XmlNamespace, IsAggregateProperty);
                            break;
                        case IsFilterProperty:
                            attribute.IsFilter = reader.ReadBooleanElementWithDefault(XmlNamespace, IsFilterProperty);
                            break;
                        case SortDirectionProperty:
                            attribute.SortDirection = reader.ReadEnumElement<SortDirection>(XmlNamespace, SortDirectionProperty);
                            break;
                        case WidthProperty:
                            // ReadInt32Element yields a nullable value, and GetValueOrDefault
                            // turns a missing value into 0. For example, an empty "Width" element
                            // reads as 0, the same value Write leaves out.
                            attribute.Width = reader.ReadInt32Element(XmlNamespace, WidthProperty).GetValueOrDefault();
                            break;
                        case AlignmentProperty:
                            attribute.Alignment = reader.ReadEnumElement<Alignment>(XmlNamespace, AlignmentProperty);
                            break;
                        case FormatProperty:
                            attribute.Format = reader.ReadStringElement(XmlNamespace, FormatProperty);
                            break;
                        case DataCultureProperty:
                            attribute.DataCulture = reader.ReadCultureInfoElement(XmlNamespace, DataCultureProperty);
                            break;
                        case DiscourageGroupingProperty:
                            attribute.DiscourageGrouping = reader.ReadBooleanElementWithDefault(XmlNamespace, DiscourageGroupingProperty);
                            break;
                        case EnableDrillthroughProperty:
                            attribute.EnableDrillthrough = reader.ReadBooleanElementWithDefault(XmlNamespace, EnableDrillthroughProperty);
                            break;
                        case ContextualNameProperty:
                            attribute.ContextualName = reader.ReadEnumElement<AttributeContextualName>(XmlNamespace, ContextualNameProperty);
                            break;
                        case OmitSecurityFiltersProperty:
                            attribute.OmitSecurityFilters = reader.ReadBooleanElementWithDefault(XmlNamespace, OmitSecurityFiltersProperty);
                            break;
                        case DefaultAggregateAttributeIdProperty:
                            // Read stores the default aggregate by ID only; Write checks the
                            // resolved DefaultAggregateAttribute instead.
                            attribute.DefaultAggregateAttributeId = reader.ReadGuidStartsWithGElement(XmlNamespace, DefaultAggregateAttributeIdProperty);
                            break;
                        case ValueSelectionProperty:
                            attribute.ValueSelection = reader.ReadEnumElement<ValueSelection>(XmlNamespace, ValueSelectionProperty);
                            break;
                        case VariationsElement:
                            surrogate = SerializationManager.GetSurrogate(VariationsElement);
                            // The variation surrogate returns a list, which is appended to the
                            // attribute's existing Variations. Each variation is itself read as an
                            // Attribute, so nesting recurses through this method.
                            attribute.Variations.AddRange((IEnumerable<Attribute>)surrogate.Read(reader));
                            break;
                        case ColumnElement:
                            surrogate = SerializationManager.GetSurrogate(ColumnElement);
                            // The "Column" element is read by the surrogate registered under that
                            // name, and the result becomes the attribute's Binding.
                            attribute.Binding = (Binding)surrogate.Read(reader);
                            break;
                        case CustomPropertiesElement:
                            surrogate = SerializationManager.GetSurrogate(CustomPropertiesElement);
                            // Custom properties are appended, in the same way as variations.
                            attribute.CustomProperties.AddRange((IEnumerable<CustomProperty>)surrogate.Read(reader));
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            // Unknown children are logged and skipped so that the remaining
                            // children still load.
                            reader.Skip();
                            break;
                    }
                }

                // Closes "Attribute", leaving the reader after it for the caller's loop.
                reader.ReadEndElement();
                return attribute;
            }
            else
            {
                return null;
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            Attribute attribute = (Attribute)obj;

            writer.WriteStartElement(XmlNamespace, ElementName);
            // The ID goes out as an XML attribute, matching the attribute loop in Read.
            writer.WriteGuidStartsWithGAttribute(XmlNamespace, IdProperty, attribute.Id);
            // Name and DataType are always written. The other simple properties in this run are
            // omitted when they hold their default value.
            writer.WriteElement(XmlNamespace, NameProperty, attribute.Name);
            writer.WriteElementIfNotDefault(XmlNamespace, DescriptionProperty, attribute.Description);
            writer.WriteElementIfNotDefault(XmlNamespace, HiddenProperty, attribute.Hidden);
            writer.WriteElement(XmlNamespace, DataTypeProperty, attribute.DataType);
            writer.WriteElementIfNotDefault(XmlNamespace, NullableProperty, attribute.Nullable);
            writer.WriteElementIfNotDefault(XmlNamespace, SupportsNullProperty, attribute.SupportsNull);
            writer.WriteElementIfNotDefault(XmlNamespace, SupportsBlankProperty, attribute.SupportsBlank);

            // A null expression writes nothing, and Read then leaves Expression unset.
            if (attribute.Expression != null)
            {
                // The runtime type of the expression selects the surrogate, so every concrete
                // Expression type written here needs a registered surrogate.
                Surrogate<SemanticModel> surrogate = SerializationManager.GetSurrogate(attribute.Expression.GetType());
                surrogate.Write(attribute.Expression, writer);
            }

            writer.WriteElementIfNotDefault(XmlNamespace, IsAggregateProperty, attribute.IsAggregate);
            writer.WriteElementIfNotDefault(XmlNamespace, IsFilterProperty, attribute.IsFilter);
            writer.WriteElementIfNotDefault(XmlNamespace, SortDirectionProperty, attribute.SortDirection);
            writer.WriteElementIfNotDefault(XmlNamespace, WidthProperty, attribute.Width);
            writer.WriteElementIfNotDefault(XmlNamespace, AlignmentProperty, attribute.Alignment);
            writer.WriteElementIfNotDefault(XmlNamespace, FormatProperty, attribute.Format);
            writer.WriteElementIfNotDefault(XmlNamespace, DataCultureProperty, attribute.DataCulture);
            writer.WriteElementIfNotDefault(XmlNamespace, DiscourageGroupingProperty, attribute.DiscourageGrouping);
            writer.WriteElementIfNotDefault(XmlNamespace, EnableDrillthroughProperty, attribute.EnableDrillthrough);
            writer.WriteElementIfNotDefault(XmlNamespace, ContextualNameProperty, attribute.ContextualName);
            writer.WriteElementIfNotDefault(XmlNamespace, OmitSecurityFiltersProperty, attribute.OmitSecurityFilters);

            // The ID is written only when the referenced attribute object is present. A non-empty
            // ID whose object is null is not written.
            if (attribute.DefaultAggregateAttribute != null)
            {
                writer.WriteGuidStartsWithGElement(XmlNamespace, DefaultAggregateAttributeIdProperty, attribute.DefaultAggregateAttributeId);
            }

            writer.WriteElementIfNotDefault(XmlNamespace, ValueSelectionProperty, attribute.ValueSelection);

            // Variations and CustomProperties are always handed to their surrogates. An empty
            // collection still writes no element, because CollectionSurrogate emits nothing
            // without items.
            Surrogate<SemanticModel> variation = SerializationManager.GetSurrogate(attribute.Variations.GetType());
            variation.Write(attribute.Variations, writer);

            if (attribute.Binding != null)
            {
                // The binding surrogate is chosen by runtime type. For ColumnBinding this writes a
                // "Column" element, the name Read looks for.
                Surrogate<SemanticModel> column = SerializationManager.GetSurrogate(attribute.Binding.GetType());
                column.Write(attribute.Binding, writer);
            }

            Surrogate<SemanticModel> customProperty = SerializationManager.GetSurrogate(attribute.CustomProperties.GetType());
            customProperty.Write(attribute.CustomProperties, writer);

            writer.WriteEndElement();
        }
    }
}
