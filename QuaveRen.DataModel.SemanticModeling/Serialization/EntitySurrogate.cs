/*
 * Converts an Entity to and from an Entity XML element in the semantic model namespace, carrying
 * its ID as an attribute and everything else as child elements. Read builds a new Entity and
 * assigns simple values directly. It hands nested content, such as attribute lists, fields,
 * inheritance, bindings, parameters and custom properties, to other surrogates fetched from the
 * shared SerializationManager. Write emits the same content in a fixed order, looking nested
 * surrogates up either by element name or by the runtime type of the value. Read dispatches child
 * elements through a switch, so it accepts them in any order.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class EntitySurrogate : Surrogate<SemanticModel>
	{
		/// <summary>
		/// These names serve both as XML names and as keys for SerializationManager.GetSurrogate
		/// lookups, so changing one changes the file format and which surrogate a lookup asks for.
		/// </summary>
		private const string EntityElement = "Entity";
		private const string IdProperty = "ID";
		private const string NameProperty = "Name";
		private const string DescriptionProperty = "Description";
		private const string HiddenProperty = "Hidden";
		private const string CollectionNameProperty = "CollectionName";
		private const string InstanceSelectionProperty = "InstanceSelection";
		private const string IsLookupProperty = "IsLookup";
		private const string DisjointInheritanceProperty = "DisjointInheritance";
		private const string DefaultSecurityFilterProperty = "DefaultSecurityFilter";
		private const string IdentifyingAttributesProperty = "IdentifyingAttributes";
		private const string DefaultDetailAttributesProperty = "DefaultDetailAttributes";
		private const string DefaultAggregateAttributesProperty = "DefaultAggregateAttributes";
		private const string SortAttributesProperty = "SortAttributes";
		private const string SecurityFiltersProperty = "SecurityFilters";
		private const string EntityParametersProperty = "EntityParameters";
		private const string InheritanceElement = "Inheritance";
		private const string FieldsElement = "Fields";
		private const string TableElement = "Table";
		private const string ColumnElement = "Column";
		private const string CustomPropertiesElement = "CustomProperties";

		#region Constructors

		public EntitySurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		#region Surrogate implementation

		protected internal override Type ObjectType
		{
			get { return typeof(Entity); }
		}

		protected internal override string ElementName
		{
			get { return EntityElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// When the current node is not an Entity start element in this namespace, nothing is
			// built and Read returns null.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var entity = new Entity();
				// Only the ID attribute is recognised; any other attribute is traced and otherwise
				// ignored.
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case IdProperty:
							entity.Id = reader.ReadGuidStartsWithGValue(XmlNamespace);
							break;
						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							break;
					}
				}

				// Each child element is dispatched by name, so a repeated element either
				// overwrites a scalar property or, for the lists, appends to what an earlier
				// element already added.
				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							entity.Name = reader.ReadStringElement(XmlNamespace, NameProperty);
							break;
						case DescriptionProperty:
							entity.Description = reader.ReadStringElement(XmlNamespace, DescriptionProperty);
							break;
						case HiddenProperty:
							entity.Hidden = reader.ReadBooleanElementWithDefault(XmlNamespace, HiddenProperty);
							break;
						case CollectionNameProperty:
							entity.CollectionName = reader.ReadStringElement(XmlNamespace, CollectionNameProperty);
							break;
						case IdentifyingAttributesProperty:
							// List elements are read by surrogates found under the same element
							// name, and their results are cast to the item type shown and appended
							// with AddRange.
							var identifyingAttributesSurrogate = SerializationManager.GetSurrogate(IdentifyingAttributesProperty);
							entity.IdentifyingAttributes.AddRange((IEnumerable<AttributeReference>)identifyingAttributesSurrogate.Read(reader));
							break;
						case DefaultDetailAttributesProperty:
							var defaultDetailAttributes = SerializationManager.GetSurrogate(DefaultDetailAttributesProperty);
							entity.DefaultDetailAttributes.AddRange((IEnumerable<AttributeReference>)defaultDetailAttributes.Read(reader));
							break;
						case DefaultAggregateAttributesProperty:
							var defaultAggregateAttributesReferenceSurrogate = SerializationManager.GetSurrogate(DefaultAggregateAttributesProperty);
							entity.DefaultAggregateAttributes.AddRange((IEnumerable<AttributeReference>)defaultAggregateAttributesReferenceSurrogate.Read(reader));
							break;
						case SortAttributesProperty:
							var sortAttributesSurrogate = SerializationManager.GetSurrogate(SortAttributesProperty);
							entity.SortAttributes.AddRange((IEnumerable<SortAttribute>)sortAttributesSurrogate.Read(reader));
							break;
						case InstanceSelectionProperty:
							entity.InstanceSelection = reader.ReadEnumElement<InstanceSelectionType>(XmlNamespace, InstanceSelectionProperty);
							break;
						case IsLookupProperty:
							entity.IsLookup = reader.ReadBooleanElementWithDefault(XmlNamespace, IsLookupProperty);
							break;
						case InheritanceElement:
							// Read finds the inheritance surrogate by element name, while Write
							// picks it by the runtime type of entity.Inheritance.
							var inheritanceSurrogate = SerializationManager.GetSurrogate(InheritanceElement);
							entity.Inheritance = (Inheritance)inheritanceSurrogate.Read(reader);
							break;
						case DisjointInheritanceProperty:
							entity.DisjointInheritance = reader.ReadBooleanElementWithDefault(XmlNamespace, DisjointInheritanceProperty);
							break;
						case FieldsElement:
							var fieldsSurrogate = SerializationManager.GetSurrogate(FieldsElement);
							entity.Fields.AddRange((IEnumerable<Field>)fieldsSurrogate.Read(reader));
							break;
						case SecurityFiltersProperty:
							var securityFiltersSurrogate = SerializationManager.GetSurrogate(SecurityFiltersProperty);
							entity.SecurityFilters.AddRange((IEnumerable<AttributeReference>)securityFiltersSurrogate.Read(reader));
							break;
						case DefaultSecurityFilterProperty:
							// DefaultSecurityFilter is a wrapper element around one reference
							// element, mirroring the extra start and end pair in Write.
							reader.ReadStartElement(XmlNamespace, DefaultSecurityFilterProperty);
							reader.MoveToNextDescendant();
							// After the wrapper is opened, the reader stands on the inner element,
							// and that element's own name selects the surrogate, so the filter's
							// element kind decides how it is read.
							var defaultSecurityFilterSurrogate = SerializationManager.GetSurrogate(reader.CurrentNodeName);
							entity.DefaultSecurityFilter = (AttributeReference)defaultSecurityFilterSurrogate.Read(reader);
							// Steps past the inner element and closes the wrapper so the outer
							// loop resumes at the Entity's next child.
							reader.MoveToNextDescendant();
							reader.ReadEndElement();
							break;
						// Table and Column both fill Binding, so if both appear, the one read
						// later wins.
						case TableElement:
							var tableSurrogate = SerializationManager.GetSurrogate(TableElement);
							entity.Binding = (Binding)tableSurrogate.Read(reader);
							break;
						case ColumnElement:
							var columnSurrogate = SerializationManager.GetSurrogate(ColumnElement);
							entity.Binding = (Binding)columnSurrogate.Read(reader);
							break;
						case CustomPropertiesElement:
							var customPropertiesSurrogate = SerializationManager.GetSurrogate(CustomPropertiesElement);
							entity.CustomProperties.AddRange((IEnumerable<CustomProperty>)customPropertiesSurrogate.Read(reader));
							break;
						case EntityParametersProperty:
							var entityParametersSurrogate = SerializationManager.GetSurrogate(EntityParametersProperty);
							entity.Parameters.AddRange((IEnumerable<EntityParameter>)entityParametersSurrogate.Read(reader));
							// Sets the back-reference on every parameter in the list, including
							// any added by an earlier EntityParameters element.
							foreach (var parameter in entity.Parameters)
							{
								parameter.ParentEntity = entity;
							}
							break;
						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							// Unlike unknown attributes, unknown child elements are also passed to
							// reader.Skip after tracing.
							reader.Skip();
							break;
					}
				}
				// The entity is returned even when it had no children, with every property left at
				// its constructor value.
				reader.ReadEndElement();
				return entity;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var entity = (Entity)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// ID, Name and InstanceSelection are always written; the IfNotDefault calls omit
			// values equal to their defaults, and Read then never assigns those properties.
			writer.WriteGuidStartsWithGAttribute(XmlNamespace, IdProperty, entity.Id);
			writer.WriteElement(XmlNamespace, NameProperty, entity.Name);
			writer.WriteElementIfNotDefault(XmlNamespace, DescriptionProperty, entity.Description);
			writer.WriteElementIfNotDefault(XmlNamespace, HiddenProperty, entity.Hidden);
			writer.WriteElementIfNotDefault(XmlNamespace, CollectionNameProperty, entity.CollectionName);
			Surrogate<SemanticModel> surrogate;

			// Write references
			surrogate = SerializationManager.GetSurrogate(IdentifyingAttributesProperty);
			// The four attribute-reference lists go through the surrogates registered under the
			// same names Read uses, whatever their contents.
			surrogate.Write(entity.IdentifyingAttributes, writer);
			surrogate = SerializationManager.GetSurrogate(DefaultDetailAttributesProperty);
			surrogate.Write(entity.DefaultDetailAttributes, writer);
			surrogate = SerializationManager.GetSurrogate(DefaultAggregateAttributesProperty);
			surrogate.Write(entity.DefaultAggregateAttributes, writer);
			surrogate = SerializationManager.GetSurrogate(SortAttributesProperty);
			surrogate.Write(entity.SortAttributes, writer);

			writer.WriteElement(XmlNamespace, InstanceSelectionProperty, entity.InstanceSelection);
			writer.WriteElementIfNotDefault(XmlNamespace, IsLookupProperty, entity.IsLookup);
			// A null Inheritance is left out; otherwise the value's runtime type chooses its
			// surrogate.
			if (entity.Inheritance != null)
			{
				surrogate = SerializationManager.GetSurrogate(entity.Inheritance.GetType());
				surrogate.Write(entity.Inheritance, writer);
			}
			writer.WriteElementIfNotDefault(XmlNamespace, DisjointInheritanceProperty, entity.DisjointInheritance);
			// Fields and CustomProperties are matched to surrogates by their collection's runtime
			// type rather than by name.
			surrogate = SerializationManager.GetSurrogate(entity.Fields.GetType());
			surrogate.Write(entity.Fields, writer);
			surrogate = SerializationManager.GetSurrogate(SecurityFiltersProperty);
			surrogate.Write(entity.SecurityFilters, writer);
			surrogate = SerializationManager.GetSurrogate(EntityParametersProperty);
			surrogate.Write(entity.Parameters, writer);
			// Read expects exactly one inner element inside this wrapper and chooses that
			// element's surrogate by its name.
			if (entity.DefaultSecurityFilter != null)
			{
				writer.WriteStartElement(XmlNamespace, DefaultSecurityFilterProperty);
				surrogate = SerializationManager.GetSurrogate(entity.DefaultSecurityFilter.GetType());
				surrogate.Write(entity.DefaultSecurityFilter, writer);
				writer.WriteEndElement();
			}
			// A null Binding writes nothing; otherwise its runtime type selects the surrogate.
			if (entity.Binding != null)
			{
				surrogate = SerializationManager.GetSurrogate(entity.Binding.GetType());
				surrogate.Write(entity.Binding, writer);
			}
			surrogate = SerializationManager.GetSurrogate(entity.CustomProperties.GetType());
			surrogate.Write(entity.CustomProperties, writer);
			writer.WriteEndElement();
		}
		#endregion
	}
}
