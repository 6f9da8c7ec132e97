/*
 * Describes a role's editable properties for a model editor and checks edits made through it. The
 * constructor builds a fixed set of descriptors once. Each read of Descriptions copies that set
 * and adds descriptors whose custom editors produce client-side call strings from the role's ids.
 * The recursion flags live in an optional Recursion object, which is created when either flag is
 * set and removed again once both are false. Name edits are rejected when empty or already used by
 * a field of the owning entity. Cardinality values are restricted for inverse relation ends.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    /// <summary>
    /// Property provider for roles.
    /// </summary>
    internal sealed class RolePropertyProvider : PropertyProvider<Role>
    {
        /// <summary>
        /// Descriptions of every property, that should be displayed.
        /// </summary>
        private readonly Dictionary<string, Descriptor> _descriptions;

        /// <summary>
        /// Name of a client-side function; Descriptions appends arguments to it, for example "sel"
        /// becomes "sel('entity', 'E')".
        /// </summary>
        private readonly string _selectMethod;
        /// <summary>
        /// Function name that HiddenFieldsEditor turns into a call with the role id as its only
        /// argument.
        /// </summary>
        private readonly string _editHiddenFieldColCall;

        /// <summary>
        /// Keys are property paths on Role. The dotted recursion keys get explicit accessors
        /// because their getters and setters deal with a missing Recursion object.
        /// </summary>
        public RolePropertyProvider(Role role, string selectMethod, string editHiddenFieldColCall)
            : base(role)
        {
            _selectMethod = selectMethod;
            _editHiddenFieldColCall = editHiddenFieldColCall;
            // Fill the _descriptions dictionary.
            // For properties with custom accessors, the accessors are specified explicitly.
            _descriptions = new Dictionary<string, Descriptor>()
            {
                {"Id", new Descriptor() {Name = SR.RolePropertyIdLabel, Description = SR.RolePropertyIdDescription, Readonly = true}},
                {"Name", new Descriptor() {Name = SR.RolePropertyNameLabel, Description = SR.RolePropertyNameDescription, Verificator = VerifyName}},
                {"Binding", new Descriptor() {Name = SR.RolePropertyBindingLabel, Description = SR.RolePropertyBindingDescription, Readonly = true}},
                {
                    "Cardinality", new Descriptor()
                    {
                        Name = SR.RolePropertyCardinalityLabel, 
                        Description = SR.RolePropertyCardinalityDescription,
                        ValuesFilter = GetCardinalityValuesFilter(role),
                        CustomEditor = new CardinalityEditor(role)
                    }
                },
                {"Description", new Descriptor() {Name = SR.RolePropertyDescriptionLabel, Description = SR.RolePropertyDescriptionDescription}},
                {"Hidden", new Descriptor() {Name = SR.RolePropertyHiddenLabel, Description = SR.RolePropertyHiddenDescription}},
                {"Recursion.Recursive", new Descriptor() { Name = SR.RolePropertyRecursiveLabel, Description = SR.RolePropertyRecursiveDescription, AccessorProvider = new PropertyAccessorProvider<Role, bool>(GetRecursive, SetRecursive) }},
                {"Recursion.IncludeSelf", new Descriptor() { Name = SR.RolePropertyIncludeSelfLabel, Description = SR.RolePropertyIncludeSelfDescription, AccessorProvider = new PropertyAccessorProvider<Role, bool>(GetIncludeSelf, SetIncludeSelf) }},
            };
        }

        /// <summary>
        /// Gets at the predicate that checks if the string value is valid for cardinality.
        /// </summary>
        /// <param name="role">The role instance to be edited.</param>
        /// <returns>Predicate.</returns>
        private static Predicate<string> GetCardinalityValuesFilter(Role role)
        {
            // The `is` check is false for a null binding or a non-relation binding, so only an
            // inverse relation end gets the restricted filter.
            var isInverseEnd = role.Binding is RelationBinding && ((RelationBinding) role.Binding).RelationEnd == RelationEnd.Inverse;
            var cardOneValidValues = new[] { Cardinality.One.ToString(), Cardinality.OptionalOne.ToString() };
            // For an inverse end only the enum names "One" and "OptionalOne" pass, so "Many" is
            // rejected; every other role accepts any string. The cast gives both lambdas of the
            // conditional a common type.
            return isInverseEnd ? s => cardOneValidValues.Contains(s) : (Predicate<string>)(s => true);
        }

        private static bool GetRecursive(Role role)
        {
            // A missing Recursion object reads as not recursive.
            return role.Recursion != null && role.Recursion.Recursive;
        }

        private static void SetRecursive(Role role, bool recursive)
        {
            // The Recursion object is created on demand. After the flag is written it is dropped
            // again if both flags are false. For example, with Recursive true and IncludeSelf
            // false, setting Recursive to false leaves Recursion null.
            if (role.Recursion == null)
                role.Recursion = new Recursion();
            role.Recursion.Recursive = recursive;
            if (!role.Recursion.Recursive && !role.Recursion.IncludeSelf)
                role.Recursion = null;
        }

        private static bool GetIncludeSelf(Role role)
        {
            // A missing Recursion object reads as false, just as GetRecursive does.
            return role.Recursion != null && role.Recursion.IncludeSelf;
        }

        /// <summary>
        /// Mirrors SetRecursive: create on demand, then set the flag, then clear Recursion when
        /// neither flag remains true.
        /// </summary>
        private static void SetIncludeSelf(Role role, bool includeSelf)
        {
            if (role.Recursion == null)
                role.Recursion = new Recursion();
            role.Recursion.IncludeSelf = includeSelf;
            if (!role.Recursion.Recursive && !role.Recursion.IncludeSelf)
                role.Recursion = null;
        }

        /// <summary>
        /// Verifies if name is not empthy before accessor setter gets called.
        /// </summary>
        /// <param name="description">Property description.</param>
        /// <param name="value">Value, that should be set.</param>
        private void VerifyName(IPropertyDescription description, object value)
        {
            // The incoming value has to be a string or null; null is then rejected by the
            // emptiness check.
            var name = (string) value;

            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The name could not be empty.");

            // Any field of the role's entity that has this name causes rejection. The message
            // depends on whether the match is a role or an attribute.
            var item = _instance.Entity.Fields.Find(name);
            if (item != null)
            {
                string msg = item is Role ?
                    SR.PropertyEditorRelationNameAlreadyExists :
                    SR.PropertyEditorAttributeNameAlreadyExists;
                throw new ArgumentException(msg);
            }
        }

        /// <summary>
        /// Gets descriptions of every property, that should be displayed.
        /// </summary>
        protected override Dictionary<string, Descriptor> Descriptions
        {
            get
            {
                // The descriptors are copied so that the additions below do not go into the shared
                // dictionary. Adding the same keys to it on a second read would throw a
                // duplicate-key exception.
                var descriptions = new Dictionary<string, Descriptor>(_descriptions);

                // Those properties has dedicated custom editors.
                descriptions.Add("HiddenFields", new Descriptor
                {
                    Name = SR.RolePropertyHiddenFieldsLabel,
                    Description = SR.RolePropertyHiddenFieldsDescription,
                    CustomEditor = new HiddenFieldsEditor(_instance.Id.ToString(), _editHiddenFieldColCall)
                });

                // RelatedRole is read and written through a reflection-based accessor for that
                // property.
                var relatedRoleProp = new DefaultPropertyAccessorProvider(typeof(Role).GetProperty("RelatedRole"));
                // Every read dereferences RelatedEntity and RelatedRole, so both must be set. With
                // "sel", entity id E and role id R, the handler is "sel('role', 'E','R')".
                descriptions.Add("RelatedRelation", new Descriptor()
                {
                    Name = SR.RolePropertyRelatedRelationLabel,
                    Description = SR.RolePropertyRelatedRelationDescription,
                    AccessorProvider = relatedRoleProp,
                    CustomEditor = new RelatedItem(_selectMethod + "('role', '" + _instance.RelatedEntity.Id + "','" + _instance.RelatedRole.Id + "')")
                });
                // The entity handler passes only the entity id, for example "sel('entity', 'E')".
                descriptions.Add("RelatedEntity", new Descriptor()
                {
                    Name = SR.RolePropertyRelatedEntityLabel,
                    Description = SR.RolePropertyRelatedEntityDescription,
                    CustomEditor = new RelatedItem(_selectMethod + "('entity', '" + _instance.RelatedEntity.Id + "')")
                });
                return descriptions;
            }
        }

        /// <summary>
        /// Related item editor.
        /// </summary>
        private sealed class RelatedItem : ICustomEditor
        {
            /// <summary>
            /// A complete call string that is used unchanged as the handler of the button.
            /// </summary>
            private readonly string _selectCall;

            public RelatedItem(string selectCall)
            {
                _selectCall = selectCall;
            }

            public string RenderValue(object value)
            {
                // A non-null value must be a BindableItem; its name is HTML-encoded before it is
                // returned as markup.
                if (value == null)
                    return "(none)";
                return WebUtility.HtmlEncode(((BindableItem)value).Name);
            }

            public bool IsExtension { get { return false; } }
            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                // Returns a single navigate button whose handler is the stored call.
                return new List<DialogButton>()
                {
                    new DialogButton()
                    {
                        Name = SR.PropertyEditorNavigateAction,
                        Handler = _selectCall
                    }
                };
            }
        }

        /// <summary>
        /// Hidden fields editor.
        /// </summary>
        private sealed class HiddenFieldsEditor : ICustomEditor
        {
            private readonly string _key;
            private readonly string _call;

            public HiddenFieldsEditor(string key, string call)
            {
                _key = key;
                _call = call;
            }

            public string RenderValue(object value)
            {
                // Shows the number of hidden fields in parentheses, for example "(3)".
                return string.Format("({0})", ((HiddenFieldCollection) value).Count);
            }
            public bool IsExtension { get { return false; } }
            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                return new List<DialogButton>()
                {
                    new DialogButton()
                    {
                        // The handler gets a trailing semicolon, for example "edit('42');" for
                        // call "edit" and key "42".
                        Name = SR.PropertyEditorEditAction,
                        Handler = _call + "('" + _key + "');"
                    }
                };
            }
        }

        /// <summary>
        /// Cardinality editor.
        /// </summary>
        private sealed class CardinalityEditor : ICustomEditor
        {
            private readonly Role _role;
            public CardinalityEditor(Role role)
            {
                _role = role;
            }

            /// <summary>
            /// The value is checked only for null; the text comes from _role.Cardinality. The
            /// encoded entity name, related entity name and collection name fill placeholders {0}
            /// to {2} of the chosen template.
            /// </summary>
            public string RenderValue(object value)
            {
                if (value == null) return string.Empty;
                var entityName = WebUtility.HtmlEncode(_role.Entity.Name);
                var relatedEntityName = WebUtility.HtmlEncode(_role.RelatedEntity.Name);
                var relatedCollectionName = WebUtility.HtmlEncode(_role.RelatedEntity.CollectionName);

                string valueMessage = string.Empty;
                // A cardinality outside the four cases leaves the template empty, which renders as
                // "<i></i>".
                switch (_role.Cardinality)
                {
                    case Cardinality.One:
                        valueMessage = SR.CardinalityEditor_DescriptionOne;
                        break;
                    case Cardinality.OptionalOne:
                        valueMessage = SR.CardinalityEditor_DescriptionOptionalOne;
                        break;
                    case Cardinality.Many:
                        valueMessage = SR.CardinalityEditor_DescriptionMany;
                        break;
                    case Cardinality.OptionalMany:
                        valueMessage = SR.CardinalityEditor_DescriptionOptionalMany;
                        break;
                }

                return "<i>" + string.Format(valueMessage, entityName, relatedEntityName, relatedCollectionName) + "</i>";
            }

            /// <summary>
            /// Unlike the other two editors, this one reports itself as an extension and offers no
            /// buttons.
            /// </summary>
            public bool IsExtension { get { return true; } }
            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                return Enumerable.Empty<DialogButton>();
            }
        }
    }
}
