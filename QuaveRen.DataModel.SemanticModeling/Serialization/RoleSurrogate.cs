/*
 * Converts a Role to and from its XML element. Read takes the ID from a G-prefixed guid attribute,
 * then dispatches each child by name. Scalar members are read in place, while Linguistics,
 * Recursion, HiddenFields, the Relation binding and CustomProperties go to surrogates that
 * SerializationManager finds by element name. Write mirrors this with surrogates found by runtime
 * type and leaves out members at their defaults. Unknown attributes are traced, and unknown
 * children are traced and skipped.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Serializes a Role as a Role element whose ID is an attribute and whose other members are
	/// child elements; the related role is kept by id and resolved when first read.
	/// </summary>
	internal class RoleSurrogate : Surrogate<SemanticModel>
	{
		private const string RoleElement = "Role";
		private const string IdProperty = "ID";
		private const string NameProperty = "Name";
		private const string DescriptionProperty = "Description";
		private const string HiddenProperty = "Hidden";
		private const string RelatedRoleIdProperty = "RelatedRoleID";
		private const string CardinalityProperty = "Cardinality";
		private const string ContextualNameProperty = "ContextualName";
		private const string ExpandInlineProperty = "ExpandInline";
		private const string PromoteLookupProperty = "PromoteLookup";
		private const string PreferredProperty = "Preferred";
		private const string LinguisticsElement = "Linguistics";
		private const string RecursionElement = "Recursion";
		private const string HiddenFieldsElement = "HiddenFields";
		private const string RelationElement = "Relation";
		private const string CustomPropertiesElement = "CustomProperties";

		public RoleSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Role); }
		}

		protected internal override string ElementName
		{
			get { return RoleElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Null is returned, and nothing is read, when the reader is not at a Role start
			// element in this namespace.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var role = new Role();
				while (reader.MoveToNextAttribute())
				{
					switch (reader.CurrentNodeName)
					{
						case IdProperty:
							role.Id = reader.ReadGuidStartsWithGValue(XmlNamespace);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							break;
					}
				}

				while (reader.MoveToNextDescendant())
				{
					// One variable serves every case that delegates to another surrogate.
					Surrogate<SemanticModel> surrogate;
					switch (reader.CurrentNodeName)
					{
						case NameProperty:
							role.Name = reader.ReadStringElement(XmlNamespace, NameProperty);
							break;
						case DescriptionProperty:
							role.Description = reader.ReadStringElement(XmlNamespace, DescriptionProperty);
							break;
						case HiddenProperty:
							role.Hidden = reader.ReadBooleanElementWithDefault(XmlNamespace, HiddenProperty);
							break;
						// The related role is kept as an id only, and no Role object is looked up
						// here.
						case RelatedRoleIdProperty:
							role.RelatedRoleId = reader.ReadGuidStartsWithGElement(XmlNamespace, RelatedRoleIdProperty);
							break;
						case CardinalityProperty:
							role.Cardinality = reader.ReadEnumElement<Cardinality>(XmlNamespace, CardinalityProperty);
							break;
						case ContextualNameProperty:
							role.ContextualName = reader.ReadEnumElement<RoleContextualName>(XmlNamespace, ContextualNameProperty);
							break;
						case ExpandInlineProperty:
							role.ExpandInline = reader.ReadBooleanElementWithDefault(XmlNamespace, ExpandInlineProperty);
							break;
						case PromoteLookupProperty:
							role.PromoteLookup = reader.ReadBooleanElementWithDefault(XmlNamespace, PromoteLookupProperty);
							break;
						case PreferredProperty:
							role.Preferred = reader.ReadBooleanElementWithDefault(XmlNamespace, PreferredProperty);
							break;
						case LinguisticsElement:
							// Linguistics and Recursion replace any value read before.
							surrogate = SerializationManager.GetSurrogate(LinguisticsElement);
							role.Linguistics = (Linguistics)surrogate.Read(reader);
							break;
						case RecursionElement:
							surrogate = SerializationManager.GetSurrogate(RecursionElement);
							role.Recursion = (Recursion)surrogate.Read(reader);
							break;
						case HiddenFieldsElement:
							surrogate = SerializationManager.GetSurrogate(HiddenFieldsElement);
							// Hidden fields and custom properties are appended to the role's
							// collections, so a second HiddenFields or CustomProperties element
							// adds to the first rather than replacing it.
							role.HiddenFields.AddRange((IEnumerable<FieldFolderItem>)surrogate.Read(reader));
							break;
						case RelationElement:
							surrogate = SerializationManager.GetSurrogate(RelationElement);
							// Only a Relation child sets Binding here. Its surrogate is looked up
							// by the name Relation, which is the element name
							// RelationBindingSurrogate reports, and the result is cast to the
							// Binding base type.
							role.Binding = (Binding)surrogate.Read(reader);
							break;
						case CustomPropertiesElement:
							surrogate = SerializationManager.GetSurrogate(CustomPropertiesElement);
							role.CustomProperties.AddRange((IEnumerable<CustomProperty>)surrogate.Read(reader));
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return role;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var role = (Role)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// The ID attribute is written straight after the start element, ahead of every child
			// element.
			writer.WriteGuidStartsWithGAttribute(XmlNamespace, IdProperty, role.Id);
			// A name equal to the default (derived from the related entity) is left out, so the
			// role keeps following the default after reading.
			if (!role.IsDefaultName(role.Name))
			{
				writer.WriteElement(XmlNamespace, NameProperty, role.Name);
			}
			writer.WriteElementIfNotDefault(XmlNamespace, DescriptionProperty, role.Description);
			writer.WriteElementIfNotDefault(XmlNamespace, HiddenProperty, role.Hidden);
			// Guid.Empty marks no related role, and no RelatedRoleID element is written for it.
			if (role.RelatedRoleId != Guid.Empty)
			{
				writer.WriteGuidStartsWithGElement(XmlNamespace, RelatedRoleIdProperty, role.RelatedRoleId);
			}
			// Cardinality, ContextualName and the three boolean flags are omitted when they equal
			// their type's default.
			writer.WriteElementIfNotDefault(XmlNamespace, CardinalityProperty, role.Cardinality);
			writer.WriteElementIfNotDefault(XmlNamespace, ContextualNameProperty, role.ContextualName);
			writer.WriteElementIfNotDefault(XmlNamespace, ExpandInlineProperty, role.ExpandInline);
			writer.WriteElementIfNotDefault(XmlNamespace, PromoteLookupProperty, role.PromoteLookup);
			writer.WriteElementIfNotDefault(XmlNamespace, PreferredProperty, role.Preferred);

			Surrogate<SemanticModel> surrogate;
			// A null Linguistics, Recursion or Binding writes nothing, so after reading that
			// property stays as a new Role sets it.
			if (role.Linguistics != null)
			{
				surrogate = SerializationManager.GetSurrogate(role.Linguistics.GetType());
				surrogate.Write(role.Linguistics, writer);
			}
			if (role.Recursion != null)
			{
				surrogate = SerializationManager.GetSurrogate(role.Recursion.GetType());
				surrogate.Write(role.Recursion, writer);
			}
			// HiddenFields and CustomProperties are written even when empty, through the
			// surrogates registered for their collection types. For a round trip, these surrogates
			// must produce the element names Read looks up.
			surrogate = SerializationManager.GetSurrogate(role.HiddenFields.GetType());
			surrogate.Write(role.HiddenFields, writer);
			if (role.Binding != null)
			{
				// The surrogate follows the binding's runtime type, and a RelationBinding is
				// written as the Relation element Read expects.
				surrogate = SerializationManager.GetSurrogate(role.Binding.GetType());
				surrogate.Write(role.Binding, writer);
			}
			surrogate = SerializationManager.GetSurrogate(role.CustomProperties.GetType());
			surrogate.Write(role.CustomProperties, writer);
			writer.WriteEndElement();
		}
	}
}
