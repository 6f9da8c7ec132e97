/*
 * Describes an Entity's editable properties for a property grid. The constructor checks its client
 * call names and builds a fixed set of descriptors, and the Descriptions property copies them and
 * adds four entries built from the entity's id. Those four use custom editors: one for the default
 * security filter and three that open the attribute-reference collection editor through a
 * JavaScript call. The editors turn the client function names into onclick or button handler
 * strings. The CollapseInRelations value is stored as an optional custom property on the entity
 * rather than as a member of its own.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using System.Collections;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal sealed class EntityPropertyProvider : PropertyProvider<Entity>
    {
        /// <summary>
        /// Name of the custom property that backs the CollapseInRelations row; its absence reads as
        /// false.
        /// </summary>
        private const string CollapseInRolesPropertyName = "CollapseInRoles";

        /// <summary>
        /// Holds the descriptors that do not depend on the entity id; Descriptions copies it on
        /// each read and never changes it.
        /// </summary>
        private readonly Dictionary<string, Descriptor> _descriptions;
        /// <summary>
        /// The four call fields hold names of client-side functions that are later wrapped into
        /// handler strings such as name('arg');.
        /// </summary>
        private readonly string _editAttrRefColCall;
        private readonly string _selectItemCall;
        private readonly string _editSecurityFilterCall;
        private readonly string _removeSecurityFilterCall;

        public EntityPropertyProvider(Entity entity, string editAttrRefColCall, string selectItemCall,
                                      string editSecurityFilterCall, string removeSecurityFilterCall)
            : base(entity)
        {
            // An empty string is rejected with ArgumentNullException the same as null, because
            // every call name is later formatted into a script call.
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            if (string.IsNullOrEmpty(editAttrRefColCall))
            {
                throw new ArgumentNullException("editAttrRefColCall");
            }

            if (string.IsNullOrEmpty(selectItemCall))
            {
                throw new ArgumentNullException("selectItemCall");
            }

            if (string.IsNullOrEmpty(editSecurityFilterCall))
            {
                throw new ArgumentNullException("editSecurityFilterCall");
            }

            if (string.IsNullOrEmpty(removeSecurityFilterCall))
            {
                throw new ArgumentNullException("removeSecurityFilterCall");
            }

            _editAttrRefColCall = editAttrRefColCall;
            _selectItemCall = selectItemCall;
            _editSecurityFilterCall = editSecurityFilterCall;
            _removeSecurityFilterCall = removeSecurityFilterCall;

            // The keys without an AccessorProvider must match public properties of Entity, because
            // PropertyProvider finds them through reflection and throws if one is missing. Binding
            // and CollapseInRelations have their own accessors, so their keys need not name real
            // properties. Binding has no setter and is shown read-only in its formatted form.
            _descriptions = new Dictionary<string, Descriptor>
                                {
                                    {"Id", new Descriptor
                                               {
                                                   Description = SR.EntityPropertyIdDescription,
                                                   Readonly = true,
                                                   Name = SR.EntityPropertyIdLabel
                                               }},
                                    {"Name", new Descriptor
                                                 {
                                                     Description = SR.EntityPropertyNameDescription,
                                                     Verificator = VerifyName,
                                                     Name = SR.EntityPropertyNameLabel
                                                 }},
                                    {"Binding", new Descriptor
                                                    {
                                                        Description = SR.EntityPropertyBindingDescription,
                                                        Readonly = true,
                                                        Name = SR.EntityPropertyBindingLabel,
                                                        AccessorProvider = new PropertyAccessorProvider<Entity, string>(
                                                            GetFormattedBinding, null)
                                                    }},
                                    {"CollectionName", new Descriptor
                                                           {
                                                               Description = SR.EntityPropertyCollectionNameDescription,
                                                               Name = SR.EntityPropertyCollectionNameLabel
                                                           }},
                                    {"Description", new Descriptor
                                                        {
                                                            Description = SR.EntityPropertyDescriptionDescription,
                                                            Name = SR.EntityPropertyDescriptionLabel
                                                        }},
                                    {"Hidden", new Descriptor
                                                   {
                                                       Description = SR.EntityPropertyHiddenDescription,
                                                       Name = SR.EntityPropertyHiddenLabel
                                                   }},
                                    {"CollapseInRelations", new Descriptor
                                                                {
                                                                    Name =
                                                                        SR.EntityPropertyCollapseInRelationsLabel,
                                                                    Description =
                                                                        SR.EntityPropertyCollapseInRelationsDescription,
                                                                    AccessorProvider =
                                                                        new PropertyAccessorProvider<Entity, bool>(
                                                                        GetCollapseInRoles, SetCollapseInRoles)
                                                                }}
                                };
        }

        private static string GetFormattedBinding(Entity entity)
        {
            // The raw binding name is shown through FormatBinding, and with a null setter the row
            // can only be read.
            return entity.Binding.Name.FormatBinding();
        }

        private static bool GetCollapseInRoles(Entity entity)
        {
            // A missing property, or one whose value is not a bool, reads as false.
            CustomProperty property = entity.CustomProperties.Find(CollapseInRolesPropertyName);
            if (property == null || !(property.Value is bool))
            {
                return false;
            }

            return (bool) property.Value;
        }

        private static void SetCollapseInRoles(Entity entity, bool value)
        {
            CustomProperty property = entity.CustomProperties.Find(CollapseInRolesPropertyName);

            // Absence means false, so setting false removes the property and setting true adds it
            // when missing or overwrites its value. Setting false when no property exists does
            // nothing.
            if (!value && property != null)
            {
                entity.CustomProperties.Remove(property);
            }
            else if (value && property == null)
            {
                property = new CustomProperty(CollapseInRolesPropertyName, value);
                entity.CustomProperties.Add(property);
            }
            else if (property != null)
            {
                property.Value = value;
            }
        }

        /// <summary>
        /// Runs as the Name row's verificator before a new name is set; an exception rejects the
        /// edit and shows its message.
        /// </summary>
        private void VerifyName(IPropertyDescription description, object value)
        {
            var name = (string)value;
            // Null, empty, or not matching the logical table and column name expression all throw
            // the same ArgumentException.
            if (string.IsNullOrEmpty(name) ||
                !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
            {
                throw new ArgumentException(SR.Exception_EntityNameIsRequiredAndShouldNotContainSpecialCharacters);
            }

            // A name already found in the model's entity collection is rejected, so names stay
            // unique within the model.
            if (_instance.SemanticModel.Entities.Contains(name))
            {
                throw new ArgumentException(SR.PropertyEditorEntityNameAlreadyExists);
            }
        }

        protected override Dictionary<string, Descriptor> Descriptions
        {
            get
            {
                // format builds a call with the entity id as its quoted argument: for a function
                // name editFilter and id 42 it gives editFilter('42');.
                Func<string, string> format = call => string.Format("{0}('{1}');", call, _instance.Id);

                // A new dictionary is built from _descriptions on each read, so adding the
                // id-based entries never changes the shared set and repeated reads cannot fail on
                // duplicate keys.
                return new Dictionary<string, Descriptor>(_descriptions)
                           {
                               {"DefaultSecurityFilter", new Descriptor
                                                             {
                                                                 Name = SR.EntityProperty_SecurityFilterLabel,
                                                                 Description =
                                                                     SR.EntityProperty_SecurityFilterDescription,
                                                                 CustomEditor = new SecurityFilterCustomEditor(
                                                                     string.Format("{0}('entity', '{{0}}')",
                                                                                   _selectItemCall),
                                                                     format(_editSecurityFilterCall),
                                                                     format(_removeSecurityFilterCall))
                                                             }},
                               {"DefaultAggregateAttributes", new Descriptor
                                                                  {
                                                                      Name =
                                                                          SR.EntityPropertyDefaultAggregateAttributesLabel,
                                                                      Description =
                                                                          SR.EntityPropertyDefaultAggregateAttributesDescription,
                                                                      CustomEditor = new CollectionCustomEditor(
                                                                          "DefaultAggregateAttributes@" + _instance.Id,
                                                                          _editAttrRefColCall)
                                                                  }},
                               {"DefaultDetailAttributes", new Descriptor
                                                               {
                                                                   Name =
                                                                       SR.EntityPropertyDefaultDetailAttributesLabel,
                                                                   Description =
                                                                       SR.EntityPropertyDefaultDetailAttributesDescription,
                                                                   CustomEditor = new CollectionCustomEditor(
                                                                       "DefaultDetailAttributes@" + _instance.Id,
                                                                       _editAttrRefColCall)
                                                               }},
                               {"IdentifyingAttributes", new Descriptor
                                                             {
                                                                 Name =
                                                                     SR.EntityPropertyIdentifyingAttributesLabel,
                                                                 Description =
                                                                     SR.EntityPropertyIdentifyingAttributesDescription,
                                                                 CustomEditor = new CollectionCustomEditor(
                                                                     "IdentifyingAttributes@" + _instance.Id,
                                                                     _editAttrRefColCall)
                                                             }}
                           };
            }
        }

        #region Nested classes

        /// <summary>
        /// Shows the entity's default security filter and offers Add, or Edit and Remove, buttons
        /// that run the supplied client calls.
        /// </summary>
        private sealed class SecurityFilterCustomEditor : ICustomEditor
        {
            private readonly string _selectItemCall;
            private readonly string _editSecFilterCall;
            private readonly string _removeSecFilterCall;

            public SecurityFilterCustomEditor(string selectItemCall, string editSecFilterCall, string removeSecFilterCall)
            {
                _selectItemCall = selectItemCall;
                _editSecFilterCall = editSecFilterCall;
                _removeSecFilterCall = removeSecFilterCall;
            }

            private string FormatReference(AttributeReference attributeReference)
            {
                if (attributeReference == null)
                {
                    throw new ArgumentNullException("attributeReference");
                }

                // A reference that is not actual gives an error span; one without a path is local
                // to the entity and is shown as name and expression; one with a path is shown
                // through the visitor, which adds links for the roles along the path.
                return !attributeReference.IsActual()
                           ? string.Format("<span class=\"error\">{0}</span>",
                                           InputOutputProcessor.HtmlEncode(SR.FieldNullReference))
                           : attributeReference.Path == null || attributeReference.Path.Count == 0
                                 ? FormatLocalReference(attributeReference)
                                 : FormatRemoteReference(attributeReference);
            }

            private static string FormatLocalReference(AttributeReference attributeReference)
            {
                Attribute attribute = attributeReference.Attribute;
                // Both the attribute name and its formatted expression are HTML-encoded, since the
                // result is inserted into the page as markup.
                return string.Format("{0}: {1}", InputOutputProcessor.HtmlEncode(attribute.Name),
                                     InputOutputProcessor.HtmlEncode(attribute.Expression.Format()));
            }

            private string FormatRemoteReference(AttributeReference attributeReference)
            {
                // The select call given here still holds a {0} slot, which the visitor fills with
                // each role's related entity id.
                return attributeReference.Format(new AttributeReferenceVisitor(_selectItemCall));
            }

            #region Implementation of ICustomEditor

            public string RenderValue(object value)
            {
                // A null value means the entity has no default security filter, so the cell is
                // left empty and only the Add button is offered.
                return value == null
                           ? string.Empty
                           : FormatReference((AttributeReference) value);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                // Add and Edit both use the edit call; only its label differs with whether a
                // filter exists.
                if (value == null)
                {
                    yield return new DialogButton
                                     {
                                         Name = SR.SecurityFilterCustomEditor_Add,
                                         Handler = _editSecFilterCall
                                     };
                }
                else
                {
                    yield return new DialogButton
                                     {
                                         Name = SR.SecurityFilterCustomEditor_Edit,
                                         Handler = _editSecFilterCall
                                     };
                    yield return new DialogButton
                                     {
                                         Name = SR.SecurityFilterCustomEditor_Remove,
                                         Handler = _removeSecFilterCall
                                     };
                }
            }

            #endregion

            private class AttributeReferenceVisitor : IAttributeReferenceVisitor
            {
                /// <summary>
                /// {0} is the encoded role name shown as the link text, and {1} is the script
                /// placed in onclick; the href of "#" keeps the page in place.
                /// </summary>
                private const string Template = "<span><a href=\"#\" onclick=\"{1}\">{0}</a></span>";

                private readonly string _selectItemCall;

                public AttributeReferenceVisitor(string selectItemCall)
                {
                    _selectItemCall = selectItemCall;
                }

                #region Implementation of IAttributeReferenceVisitor

                public string Format(Entity entity)
                {
                    return entity == null
                               ? string.Empty
                               : InputOutputProcessor.HtmlEncode(entity.Name);
                }

                public string Format(Attribute attribute)
                {
                    return attribute == null
                               ? string.Empty
                               : InputOutputProcessor.HtmlEncode(attribute.Name);
                }

                public string Format(RolePathItem pathItem)
                {
                    string roleName = pathItem.Role.Name;
                    // The select call was built as "name('entity', '{0}')", so for a role whose
                    // related entity has id 7 this gives name('entity', '7').
                    string javaScriptCall = string.Format(_selectItemCall, pathItem.Role.RelatedEntity.Id);

                    return string.Format(Template, InputOutputProcessor.HtmlEncode(roleName), javaScriptCall);
                }

                #endregion
            }
        }

        /// <summary>
        /// Shows the size of an attribute-reference collection and offers one Edit button that
        /// opens the collection editor for it.
        /// </summary>
        private sealed class CollectionCustomEditor : ICustomEditor
        {
            private readonly string _key;
            private readonly string _call;

            public CollectionCustomEditor(string key, string call)
            {
                _key = key;
                _call = call;
            }

            #region Implementation of ICustomEditor

            public string RenderValue(object value)
            {
                var collection = value as ICollection;
                // A collection of three items renders as "(3)"; a value that is not an ICollection
                // renders as an empty string.
                return collection == null ? "" : string.Format("({0})", collection.Count);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                // For key "IdentifyingAttributes@42" and call name editAttrs the handler is
                // editAttrs('IdentifyingAttributes@42');, and it is offered whether or not the
                // collection is empty.
                return new List<DialogButton>{new DialogButton{Name = SR.PropertyEditorEditAction, Handler = _call + "('" + _key + "');"}};
            }

            #endregion
        }

        #endregion
    }
}
