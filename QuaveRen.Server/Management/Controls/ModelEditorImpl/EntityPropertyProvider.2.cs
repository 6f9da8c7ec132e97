/*
 * Supplies the property-editor descriptors for a semantic-model entity. The constructor builds a
 * fixed table of plain properties: a validated name, a read-only formatted binding, and a boolean
 * kept in the entity's custom properties. Each read of Descriptions copies that table and adds
 * four entries whose custom editors carry script-call strings. Those strings are built from the
 * injected call names and the current entity's Id. The editors render a value as HTML or as an
 * item count and offer dialog buttons whose handlers are those script strings, while
 * security-filter references are formatted through a visitor that turns path roles into clickable
 * links.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    /// <summary>
    /// Represents an <see cref="Entity"/> property provider.
    /// </summary>
    internal sealed class EntityPropertyProvider : PropertyProvider<Entity>
    {
        /// <summary>
        /// Key in entity.CustomProperties behind the "CollapseInRelations" entry; the getter and
        /// setter both look it up by this exact name, so they must stay in step.
        /// </summary>
        private const string CollapseInRolesPropertyName = "CollapseInRoles";

        /// <summary>
        /// Entries that do not depend on the entity's Id, built once here and copied by
        /// Descriptions on every read.
        /// </summary>
        private readonly Dictionary<string, PropertyProvider<Entity>.Descriptor> _descriptions;

        /// <summary>
        /// Names of client-side functions; they are never run here, only pasted into handler
        /// strings such as "name('id');".
        /// </summary>
        private readonly string _editAttrRefColCall;
        private readonly string _selectItemCall;
        private readonly string _editSecurityFilterCall;
        private readonly string _removeSecurityFilterCall;

        public EntityPropertyProvider(Entity entity, string editAttrRefColCall, string selectItemCall, string editSecurityFilterCall, string removeSecurityFilterCall)
            : base(entity)
        {
            // The base constructor has already received entity by the time this check runs.
            if (entity == null) throw new ArgumentNullException("entity");
            // Each call name becomes the prefix of a generated script call, so an empty string is
            // rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(editAttrRefColCall)) throw new ArgumentNullException("editAttrRefColCall");
            if (string.IsNullOrEmpty(selectItemCall)) throw new ArgumentNullException("selectItemCall");
            if (string.IsNullOrEmpty(editSecurityFilterCall)) throw new ArgumentNullException("editSecurityFilterCall");
            if (string.IsNullOrEmpty(removeSecurityFilterCall)) throw new ArgumentNullException("removeSecurityFilterCall");

            _editAttrRefColCall = editAttrRefColCall;
            _selectItemCall = selectItemCall;
            _editSecurityFilterCall = editSecurityFilterCall;
            _removeSecurityFilterCall = removeSecurityFilterCall;

            // Keys are the property names the editor shows; "CollapseInRelations" has its value
            // read and written through GetCollapseInRoles and SetCollapseInRoles instead of a
            // plain accessor.
            _descriptions = new Dictionary<string, PropertyProvider<Entity>.Descriptor>
            {
                { "Id",             new Descriptor { Description = SR.EntityPropertyIdDescription, Readonly = true, Name = SR.EntityPropertyIdLabel } },
                { "Name",           new Descriptor { Description = SR.EntityPropertyNameDescription, Verificator = VerifyName, Name = SR.EntityPropertyNameLabel } },
                { "Binding",        new Descriptor { 
                                            Description = SR.EntityPropertyBindingDescription,
                                            Readonly = true,
                                            Name = SR.EntityPropertyBindingLabel,
                                            AccessorProvider = new PropertyAccessorProvider<Entity, string>(GetFormattedBinding, null) } },
                { "CollectionName", new Descriptor { Description = SR.EntityPropertyCollectionNameDescription, Name = SR.EntityPropertyCollectionNameLabel } },
                { "Description",    new Descriptor { Description = SR.EntityPropertyDescriptionDescription, Name = SR.EntityPropertyDescriptionLabel } },
                { "Hidden",         new Descriptor { Description = SR.EntityPropertyHiddenDescription, Name = SR.EntityPropertyHiddenLabel } },
                { "CollapseInRelations", 
                                    new Descriptor
                                    {
                                        Name = SR.EntityPropertyCollapseInRelationsLabel,
                                        Description = SR.EntityPropertyCollapseInRelationsDescription,
                                        AccessorProvider = new PropertyAccessorProvider<Entity, bool>(GetCollapseInRoles, SetCollapseInRoles)
                                    }
                }
            };
        }

        /// <summary>
        /// Getter for the read-only Binding entry, whose setter is null; entity.Binding is
        /// dereferenced without a null check.
        /// </summary>
        private static string GetFormattedBinding(Entity entity)
        {
            return entity.Binding.Name.FormatBinding();
        }

        /// <summary>
        /// A missing custom property and a value that is not a bool both read as false, so absence
        /// and false look the same in the editor.
        /// </summary>
        private static bool GetCollapseInRoles(Entity entity)
        {
            var result = entity.CustomProperties.Find(CollapseInRolesPropertyName);
            if (result == null) return false;
            if (result.Value == null || !(result.Value is bool)) return false;
            return (bool)result.Value;
        }

        /// <summary>
        /// Keeps the custom property only while it is true: false removes it, and true adds it if
        /// absent. True with an existing entry overwrites its Value, which also replaces a non-bool
        /// value such as "x". False with no entry changes nothing.
        /// </summary>
        private static void SetCollapseInRoles(Entity entity, bool value)
        {
            var existing = entity.CustomProperties.Find(CollapseInRolesPropertyName);
            if (!value && existing != null)
            {
                entity.CustomProperties.Remove(existing);
            }
            else
                if (value && existing == null)
                {
                    existing = new CustomProperty(CollapseInRolesPropertyName, value);
                    entity.CustomProperties.Add(existing);
                }
                else
                    if (existing != null) existing.Value = value;

        }

        /// <summary>
        /// Verificator for Name. A non-string value throws InvalidCastException on the cast. An
        /// empty name or one failing the logical-name pattern is rejected first; a name the model's
        /// Entities already contain is rejected next, both with ArgumentException.
        /// </summary>
        private void VerifyName(IPropertyDescription description, object value)
        {
            var name = (string)value;
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.LogicalTableAndColumnNameValidationExpression))
            {
                throw new ArgumentException(SR.Exception_EntityNameIsRequiredAndShouldNotContainSpecialCharacters);
            }

            if (_instance.SemanticModel.Entities.Contains(name))
            {
                throw new ArgumentException(SR.PropertyEditorEntityNameAlreadyExists);
            }
        }

        /// <summary>
        /// Rebuilt on every read because the four added editors embed _instance.Id. If
        /// _descriptions ever held one of the added keys, the initializer's Add would throw
        /// ArgumentException.
        /// </summary>
        protected override Dictionary<string, PropertyProvider<Entity>.Descriptor> Descriptions
        {
            get
            {
                // Example: with call "editFilter" and Id 42 this yields "editFilter('42');".
                Func<string, string> gen =
                    call => string.Format("{0}('{1}');", call, _instance.Id);

                // The doubled braces keep a placeholder: with _selectItemCall "select" the editor
                // receives "select('entity', '{0}')", which the visitor later fills with a related
                // entity's Id.
                return new Dictionary<string, Descriptor>(_descriptions)
                {
                    { "DefaultSecurityFilter", new Descriptor
                    {
                        Name = SR.EntityProperty_SecurityFilterLabel,
                        Description = SR.EntityProperty_SecurityFilterDescription,
                        CustomEditor = new SecurityFilterCustomEditor(string.Format("{0}('entity', '{{0}}')", _selectItemCall), gen(_editSecurityFilterCall), gen(_removeSecurityFilterCall))
                    } },
                    { "DefaultAggregateAttributes", new Descriptor
                    {
                        Name = SR.EntityPropertyDefaultAggregateAttributesLabel,
                        Description = SR.EntityPropertyDefaultAggregateAttributesDescription,
                        CustomEditor = new CollectionCustomEditor("DefaultAggregateAttributes@" + _instance.Id, _editAttrRefColCall)
                    } },
                    { "DefaultDetailAttributes", new Descriptor
                    {
                        Name = SR.EntityPropertyDefaultDetailAttributesLabel,
                        Description = SR.EntityPropertyDefaultDetailAttributesDescription,
                        CustomEditor = new CollectionCustomEditor("DefaultDetailAttributes@" + _instance.Id, _editAttrRefColCall)
                    } },
                    { "IdentifyingAttributes", new Descriptor
                    {
                        Name = SR.EntityPropertyIdentifyingAttributesLabel,
                        Description = SR.EntityPropertyIdentifyingAttributesDescription,
                        CustomEditor = new CollectionCustomEditor("IdentifyingAttributes@" + _instance.Id, _editAttrRefColCall)
                    } }
                };
            }
        }

        #region Nested types

        #region SecurityFilterCustomEditor

        /// <summary>
        /// Editor for DefaultSecurityFilter; the value it renders is either null or an
        /// AttributeReference.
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

            /// <summary>
            /// A reference that is not actual renders as an encoded error span. A null or empty
            /// Path means the attribute belongs to this entity and is shown directly; otherwise the
            /// role path is rendered through the visitor.
            /// </summary>
            private string FormatReference(AttributeReference attributeReference)
            {
                if (attributeReference == null) throw new ArgumentNullException("attributeReference");

                if (!attributeReference.IsActual())
                {
                    return string.Format("<span class=\"error\">{0}</span>", InputOutputProcessor.HtmlEncode(SR.FieldNullReference));
                }

                var isLocal = attributeReference.Path == null || attributeReference.Path.Count == 0;

                if (!isLocal)
                {
                    return FormatRemoteReference(attributeReference);
                }
                else
                {
                    return FormatLocalReference(attributeReference);
                }
            }

            /// <summary>
            /// Renders "name: expression", with both parts HTML-encoded.
            /// </summary>
            private static string FormatLocalReference(AttributeReference attributeReference)
            {
                var attribute = attributeReference.Attribute;
                return string.Format("{0}: {1}", InputOutputProcessor.HtmlEncode(attribute.Name), InputOutputProcessor.HtmlEncode(attribute.Expression.Format()));
            }

            /// <summary>
            /// Hands the reference to AttributeReference.Format together with a visitor holding the
            /// select-call template, so the shape of the output depends on that Format method.
            /// </summary>
            private string FormatRemoteReference(AttributeReference attributeReference)
            {
                return attributeReference.Format(new AttributeReferenceVisitor(_selectItemCall));
            }

            public string RenderValue(object value)
            {
                // Null renders as an empty string; any value that is not an AttributeReference
                // throws InvalidCastException.
                return value == null ? string.Empty : FormatReference((AttributeReference)value);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            /// <summary>
            /// With no filter only Add is offered; otherwise Edit and Remove. Add and Edit share
            /// the same handler.
            /// </summary>
            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                if (value == null) yield return new DialogButton { Name = SR.SecurityFilterCustomEditor_Add, Handler = _editSecFilterCall };
                else
                {
                    yield return new DialogButton { Name = SR.SecurityFilterCustomEditor_Edit, Handler = _editSecFilterCall };
                    yield return new DialogButton { Name = SR.SecurityFilterCustomEditor_Remove, Handler = _removeSecFilterCall };
                }
            }

            /// <summary>
            /// Entity and attribute names are returned as they are, without HTML encoding, while
            /// each role on the path becomes a link that selects the role's related entity.
            /// </summary>
            private class AttributeReferenceVisitor : IAttributeReferenceVisitor
            {
                /// <summary>
                /// {0} takes the encoded role name and {1} the onclick script.
                /// </summary>
                private const string Template = "<span><a href=\"#\" onclick=\"{1}\">{0}</a></span>";
                private readonly string _selectItemCall;

                public AttributeReferenceVisitor(string selectItemCall)
                {
                    _selectItemCall = selectItemCall;
                }

                public string Format(Entity entity)
                {
                    return entity == null ? string.Empty : entity.Name;
                }

                public string Format(Attribute attribute)
                {
                    return attribute == null ? string.Empty : attribute.Name;
                }

                public string Format(RolePathItem pathItem)
                {
                    var name = pathItem.Role.Name;
                    // Fills the placeholder left in the select call, e.g. "select('entity',
                    // '{0}')" with related Id 7 becomes "select('entity', '7')".
                    var selectCall = string.Format(_selectItemCall, pathItem.Role.RelatedEntity.Id);
                    return string.Format(Template, InputOutputProcessor.HtmlEncode(name), selectCall);
                }
            }

            #endregion
        }

        #region CollectionCustomEditor

        /// <summary>
        /// Editor for the attribute-collection properties; its key has the form
        /// "PropertyName@EntityId".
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

            public string RenderValue(object value)
            {
                // Any ICollection renders as its count in parentheses, e.g. three items give
                // "(3)"; null or a non-collection renders as an empty string.
                var col = value as System.Collections.ICollection;
                return col == null ? "" : string.Format("({0})", col.Count);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                // Always a single Edit button, whatever the value. With call "editCol" and key
                // "IdentifyingAttributes@42" the handler is
                // "editCol('IdentifyingAttributes@42');".
                return new List<DialogButton> { new DialogButton { Name = SR.PropertyEditorEditAction, Handler = _call + "('" + _key + "');" } };
            }
        }
        #endregion

        #endregion
    }
}
