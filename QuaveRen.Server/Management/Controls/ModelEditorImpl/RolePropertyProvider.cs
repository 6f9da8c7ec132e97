/*
 * Supplies the property-grid descriptors for a Role in the model editor: labels, descriptions,
 * read-only flags, validation, value filters, custom accessors and custom editors. Fixed
 * descriptors are built once in the constructor. The Descriptions property copies them and adds
 * three that depend on the role's id and its related entity and role, wiring client calls for
 * editing hidden fields and for navigating to related items. The two recursion flags are exposed
 * as boolean properties whose setters create the Recursion object on demand and drop it when both
 * flags are false. Nested editor classes render values as HTML and supply dialog buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    sealed class RolePropertyProvider : PropertyProvider<Role>
    {

        /// <summary>
        /// Descriptors are keyed by property path, and dotted keys such as Recursion.Recursive are
        /// paired with custom accessors.
        /// </summary>
        private readonly Dictionary<string, Descriptor> _descriptions;
        /// <summary>
        /// Client function name used to build the navigation calls for the related relation and the
        /// related entity.
        /// </summary>
        private readonly string _selectMethod;
        /// <summary>
        /// Client function name that HiddenFieldsEditor calls with the role id.
        /// </summary>
        private readonly string _editHiddenFieldColCall;

        public RolePropertyProvider(Role role, string selectMethod, string editHiddenFieldColCall)
            : base(role)
        {
            _selectMethod = selectMethod;
            _editHiddenFieldColCall = editHiddenFieldColCall;

            _descriptions = new Dictionary<string, Descriptor>
            {
                {
                    "Id",
                    new Descriptor
                    {
                        Name = SR.RolePropertyIdLabel,
                        Description = SR.RolePropertyIdDescription,
                        Readonly = true
                    }
                },
                {
                    "Name",
                    new Descriptor
                    {
                        Name = SR.RolePropertyNameLabel,
                        Description = SR.RolePropertyNameDescription,
                        Verificator = VerifyName
                    }
                },
                {
                    "Binding",
                    new Descriptor
                    {
                        Name = SR.RolePropertyBindingLabel,
                        Description = SR.RolePropertyBindingDescription,
                        Readonly = true
                    }
                },
                {
                    "Cardinality",
                    new Descriptor
                    {
                        Name = SR.RolePropertyCardinalityLabel,
                        Description = SR.RolePropertyCardinalityDescription,
                        ValuesFilter = GetCardinalityValuesFilter(role),
                        CustomEditor = new CardinalityEditor(role)
                    }
                },
                {
                    "Description",
                    new Descriptor
                    {
                        Name = SR.RolePropertyDescriptionLabel,
                        Description = SR.RolePropertyDescriptionDescription
                    }
                },
                {
                    "Hidden",
                    new Descriptor
                    {
                        Name = SR.RolePropertyHiddenLabel,
                        Description = SR.RolePropertyHiddenDescription
                    }
                },
                {
                    "Recursion.Recursive",
                    new Descriptor
                    {
                        Name = SR.RolePropertyRecursiveLabel,
                        Description = SR.RolePropertyRecursiveDescription,
                        AccessorProvider = new PropertyAccessorProvider<Role, bool>(GetRecursive, SetRecursive)
                    }
                },
                {
                    "Recursion.IncludeSelf",
                    new Descriptor
                    {
                        Name = SR.RolePropertyIncludeSelfLabel,
                        Description = SR.RolePropertyIncludeSelfDescription,
                        AccessorProvider = new PropertyAccessorProvider<Role, bool>(GetIncludeSelf, SetIncludeSelf)
                    }
                }
            };
        }

        /// <summary>
        /// For a role bound through a RelationBinding at the Many end, only One and OptionalOne
        /// pass the filter, so Many and OptionalMany are rejected. Every other role accepts any
        /// value.
        /// </summary>
        private static Predicate<string> GetCardinalityValuesFilter(Role role)
        {
            var many2one = (role.Binding is RelationBinding) && ((role.Binding as RelationBinding).RelationEnd == RelationEnd.Many);
            var cardOneValidValues = new[] { Cardinality.One, Cardinality.OptionalOne }.Select(c => c.ToString()).ToArray();

            if (many2one)
            {
                return s => cardOneValidValues.Contains(s);
            }

            return s => true;
        }

        /// <summary>
        /// A missing Recursion object reads as false.
        /// </summary>
        private static bool GetRecursive(Role role)
        {
            return role.Recursion != null && role.Recursion.Recursive;
        }

        /// <summary>
        /// Creates Recursion on demand and discards it once both flags are false. For example, with
        /// Recursive true and IncludeSelf false, setting Recursive to false leaves Recursion null,
        /// which the getters still read as false.
        /// </summary>
        private static void SetRecursive(Role role, bool recursive)
        {
            if (role.Recursion == null)
            {
                role.Recursion = new Recursion();
            }

            role.Recursion.Recursive = recursive;

            if (!role.Recursion.Recursive && !role.Recursion.IncludeSelf)
            {
                role.Recursion = null;
            }
        }

        private static bool GetIncludeSelf(Role role)
        {
            return role.Recursion != null && role.Recursion.IncludeSelf;
        }

        /// <summary>
        /// Mirrors SetRecursive, so through these setters Recursion is kept only while at least one
        /// flag is true.
        /// </summary>
        private static void SetIncludeSelf(Role role, bool includeSelf)
        {
            if (role.Recursion == null)
            {
                role.Recursion = new Recursion();
            }

            role.Recursion.IncludeSelf = includeSelf;

            if (!role.Recursion.Recursive && !role.Recursion.IncludeSelf)
            {
                role.Recursion = null;
            }
        }

        /// <summary>
        /// Rejects null or empty names, then any name that Entity.Fields.Find already returns. It
        /// uses the relation message when the match is a Role and the attribute message otherwise.
        /// </summary>
        private void VerifyName(IPropertyDescription description, object value)
        {
            var name = (string)value;
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The name could not be empty.");
            }

            var existingItem = _instance.Entity.Fields.Find(name);
            if (existingItem != null)
            {
                throw new ArgumentException(existingItem is Role ? SR.PropertyEditorRelationNameAlreadyExists : SR.PropertyEditorAttributeNameAlreadyExists);
            }
        }

        /// <summary>
        /// Editor for related relation and entity values: it shows the HTML-encoded name, or (none)
        /// for null, and offers one navigate button that runs the prepared select call.
        /// </summary>
        private sealed class RelatedItem : ICustomEditor
        {
            private readonly string _selectCall;

            public RelatedItem(string selectCall)
            {
                _selectCall = selectCall;
            }

            public string RenderValue(object value)
            {
                if (value == null)
                {
                    return "(none)";
                }

                // The value must be a BindableItem, and its name is encoded before it goes into
                // HTML.
                return InputOutputProcessor.HtmlEncode(((BindableItem)value).Name);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                return new List<DialogButton>
                {
                    new DialogButton
                    {
                        Name = SR.PropertyEditorNavigateAction,
                        Handler = _selectCall
                    }
                };
            }
        }

        /// <summary>
        /// Shows the hidden-field count in parentheses, for example (3), with an edit button that
        /// calls the client function with the role id as a quoted string.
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
                return string.Format("({0})", ((HiddenFieldCollection)value).Count);
            }

            public bool IsExtension
            {
                get { return false; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                return new List<DialogButton>
                {
                    new DialogButton
                    {
                        // With a call of editHidden and a key of 7, the handler becomes
                        // editHidden('7');.
                        Name = SR.PropertyEditorEditAction,
                        Handler = _call + "('" + _key + "');"
                    }
                };
            }
        }

        /// <summary>
        /// Renders a sentence describing the role's current cardinality and is marked as an
        /// extension that offers no buttons.
        /// </summary>
        private sealed class CardinalityEditor : ICustomEditor
        {
            private readonly Role _role;

            public CardinalityEditor(Role role)
            {
                _role = role;
            }

            public string RenderValue(object value)
            {
                if (value == null)
                {
                    return String.Empty;
                }

                string entityName = InputOutputProcessor.HtmlEncode(_role.Entity.Name);
                string relatedEntityName = InputOutputProcessor.HtmlEncode(_role.RelatedEntity.Name);
                string pluralizedName = InputOutputProcessor.HtmlEncode(_role.RelatedEntity.CollectionName);

                string description = String.Empty;
                // The text is chosen from _role.Cardinality, not from value, which only decides
                // between empty output and the sentence. An unmatched cardinality leaves the
                // description empty and yields <i></i>.
                switch (_role.Cardinality)
                {
				    case Cardinality.One:
					    description = SR.CardinalityEditor_DescriptionOne;
					    break;

				    case Cardinality.OptionalOne:
					    description = SR.CardinalityEditor_DescriptionOptionalOne;
					    break;

				    case Cardinality.Many:
					    description = SR.CardinalityEditor_DescriptionMany;
					    break;

				    case Cardinality.OptionalMany:
					    description = SR.CardinalityEditor_DescriptionOptionalMany;
					    break;
                }

                // The format string receives {0} the entity name, {1} the related entity name and
                // {2} its collection name, all HTML-encoded beforehand.
                return "<i>" + String.Format(description, entityName, relatedEntityName, pluralizedName) + "</i>";                    
            }


            public bool IsExtension
            {
                get { return true; }
            }

            public IEnumerable<DialogButton> RequestButtons(object value)
            {
                return Enumerable.Empty<DialogButton>();
            }
        }       

        protected override Dictionary<string, Descriptor> Descriptions
        {
            get
            {
                // Copies the fixed descriptors so the per-call entries below go into a fresh
                // dictionary. Adding them to _descriptions itself would throw on the second read,
                // because Dictionary.Add rejects existing keys.
                var res = new Dictionary<string, Descriptor>(_descriptions);

                res.Add("HiddenFields", new Descriptor
                {
                    Name = SR.RolePropertyHiddenFieldsLabel,
                    Description = SR.RolePropertyHiddenFieldsDescription,
                    CustomEditor = new HiddenFieldsEditor(_instance.Id.ToString(), _editHiddenFieldColCall)
                });

                // RelatedRole is read and written through reflection on the Role type's property
                // of that name.
                var relatedRoleAccessor = new DefaultPropertyAccessorProvider(typeof(Role).GetProperty("RelatedRole"));
                // For example, with _selectMethod select, related entity id 4 and related role id
                // 9, the navigation call is select('role', '4','9').
                res.Add("RelatedRelation", new Descriptor
                {
                    Name = SR.RolePropertyRelatedRelationLabel,
                    Description = SR.RolePropertyRelatedRelationDescription,
                    AccessorProvider = relatedRoleAccessor,
                    CustomEditor = new RelatedItem(_selectMethod + "('role', '" + _instance.RelatedEntity.Id + "','" + _instance.RelatedRole.Id + "')"),
                });

                // The entity call passes only the related entity id, for example select('entity',
                // '4').
                res.Add("RelatedEntity", new Descriptor
                {
                    Name = SR.RolePropertyRelatedEntityLabel,
                    Description = SR.RolePropertyRelatedEntityDescription,
                    CustomEditor = new RelatedItem(_selectMethod + "('entity', '" + _instance.RelatedEntity.Id + "')")
                });

                return res;
            }
        }
    }
}
