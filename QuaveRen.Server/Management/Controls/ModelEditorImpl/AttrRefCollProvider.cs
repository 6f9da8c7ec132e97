/*
 * Exposes one of an entity's attribute-reference collections to a generic collection editor,
 * chosen by a string key. Items hands out copies of the chosen collection, Descriptor describes a
 * single read-only "Name" column, and Updater returns an object that changes the entity's live
 * collection. The updater accepts or rejects an added reference by whether its attribute is an
 * aggregate, with different rules per collection. The nested template draws each name as a label
 * inside a panel, with a tooltip when one is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal sealed class AttrRefCollProvider : ICollectionProvider
    {
        /// <summary>
        /// The key picks the entity collection to serve; a key missing from a property's switch
        /// makes that property throw NotSupportedException.
        /// </summary>
        private readonly string _key;
        private readonly Entity _entity;

        public AttrRefCollProvider(string key, Entity entity)
        {
            _key = key;
            _entity = entity;
        }

        #region Implementation of ICollectionProvider

        public IList<object> Items
        {
            get
            {
                // Each read builds a new list with Cast and ToList, so adding to or removing from
                // the returned list leaves the entity untouched; real changes go through Updater.
                switch (_key)
                {
                    case "DefaultAggregateAttributes":
                        return _entity.DefaultAggregateAttributes.Cast<object>().ToList();
                    case "DefaultDetailAttributes":
                        return _entity.DefaultDetailAttributes.Cast<object>().ToList();
                    case "IdentifyingAttributes":
                        return _entity.IdentifyingAttributes.Cast<object>().ToList();
                    case "SecurityFilters":
                        return _entity.SecurityFilters.Cast<object>().ToList();
                    case "SortAttributes":
                        return _entity.SortAttributes.Cast<object>().ToList();
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public string Name
        {
            get { return "Attributes"; }
        }

        public bool Reordable
        {
            get { return true; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool SupportSelection
        {
            get { return false; }
        }

        public ICollectionDescriptor Descriptor
        {
            get
            {
                switch (_key)
                {
                    case "DefaultAggregateAttributes":
                    case "DefaultDetailAttributes":
                    case "IdentifyingAttributes":
                    case "SecurityFilters":
                    case "SortAttributes":
                        // All five keys share the same single-column description, so a new
                        // descriptor is made on every read rather than one per collection.
                        return new AttributeRefCollectionDescriptor();
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public ICollectionUpdater Updater
        {
            get
            {
                // The flags are (allowNonAggregate, allowAggregate): DefaultAggregateAttributes
                // takes only aggregates, DefaultDetailAttributes takes both kinds, and
                // IdentifyingAttributes and SecurityFilters take only non-aggregates.
                switch (_key)
                {
                    case "DefaultAggregateAttributes":
                        return new AttributeRefCollectionUpdater(_entity.DefaultAggregateAttributes, false, true);
                    case "DefaultDetailAttributes":
                        return new AttributeRefCollectionUpdater(_entity.DefaultDetailAttributes, true, true);
                    case "IdentifyingAttributes":
                        return new AttributeRefCollectionUpdater(_entity.IdentifyingAttributes, true, false);
                    case "SecurityFilters":
                        return new AttributeRefCollectionUpdater(_entity.SecurityFilters, true, false);
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        #endregion

        #region Nested classes

        private class FieldTemplate : IFieldTemplate
        {
            #region Implementation of IFieldTemplate

            public void InstantiateIn(Control container, FieldDescription field)
            {
                // A null value means DescribeItem found a reference that is not actual, so an
                // encoded error message with the "error" CSS class is shown instead of a name.
                Label label = field.Value != null
                                  ? new Label {Text = InputOutputProcessor.HtmlEncode(field.Value.ToString())}
                                  : new Label {CssClass = "error", Text = InputOutputProcessor.HtmlEncode(SR.FieldNullReference)};
                var panel = new Panel
                                {
                                    Controls =
                                        {
                                            label
                                        }
                                };
                // The tooltip, which holds the reference's formatted text, becomes the panel's
                // HTML title attribute, so it shows on hover over the whole cell.
                if (!string.IsNullOrEmpty(field.Tooltip))
                {
                    panel.Attributes.Add("title", field.Tooltip);
                }
                container.Controls.Add(panel);
            }

            #endregion
        }

        private class AttributeRefCollectionDescriptor : ICollectionDescriptor
        {
            #region Implementation of ICollectionDescriptor

            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new List<ColumnDescription>
                           {
                               new ColumnDescription
                                   {
                                       // The column is display only; the collection is edited only
                                       // by adding, removing and reordering whole items.
                                       IsEditable = false,
                                       Name = "Name",
                                       Label = SR.AttributeReferenceCollectionEditor_NameColumn,
                                       ShowFilter = true,
                                       Type = typeof (string),
                                       Template = new FieldTemplate()
                                   }
                           };
            }

            public CollectionItemDescription DescribeItem(object item)
            {
                // The cast throws InvalidCastException unless every item in the collection is an
                // AttributeReference.
                var attributeReference = (AttributeReference) item;
                string value = null;
                string format = null;
                string cssClass = null;

                // For a reference that is not actual, value, tooltip and CSS class all stay null,
                // and FieldTemplate then renders the error label.
                if (attributeReference.IsActual())
                {
                    value = item.ToString();
                    format = attributeReference.Format();
                    // A reference to a hidden attribute is marked with the "hidden" class so the
                    // grid can style it apart from visible ones.
                    cssClass = attributeReference.Attribute.Hidden ? "hidden" : null;
                }

                var itemDescription = new CollectionItemDescription(new List<FieldDescription>
                                                                        {
                                                                            new FieldDescription
                                                                                {
                                                                                    Name = "Name",
                                                                                    Value =
                                                                                        value,
                                                                                    Tooltip =
                                                                                        format
                                                                                }
                                                                        });
                itemDescription.CssClass = cssClass;

                return itemDescription;
            }

            #endregion
        }

        private class AttributeRefCollectionUpdater : ICollectionUpdater
        {
            private readonly AttributeReferenceCollection _attributes;
            /// <summary>
            /// Together with _allowAggregate this sets which attributes Add accepts; at least one
            /// must be true for any add to succeed.
            /// </summary>
            private readonly bool _allowNonAggregate;
            private readonly bool _allowAggregate;

            public AttributeRefCollectionUpdater(AttributeReferenceCollection attributes, bool allowNonAggregate, bool allowAggregate)
            {
                _attributes = attributes;
                _allowNonAggregate = allowNonAggregate;
                _allowAggregate = allowAggregate;
            }

            #region Implementation of ICollectionUpdater

            public void Add(object data)
            {
                var attribute = (AttributeReference) data;

                // A reference is added when its attribute's kind is allowed: with (false, true),
                // an aggregate attribute is added and a non-aggregate one is rejected.
                if ((_allowNonAggregate && !attribute.Attribute.IsAggregate) ||
                    (_allowAggregate && attribute.Attribute.IsAggregate))
                {
                    _attributes.Add(attribute);
                }
                else
                {
                    // A rejected add throws InvalidOperationException, checking the non-aggregate
                    // flag first to choose the message; nothing is added.
                    if (!_allowNonAggregate)
                    {
                        throw new InvalidOperationException("This collection doesn't allow non aggregate attributes.");
                    }

                    if (!_allowAggregate)
                    {
                        throw new InvalidOperationException("This collection doesn't allow aggregate attributes.");
                    }
                }
            }

            public void Reorder(ICollection<int> reorderedIndices)
            {
                // reorderedIndices lists old positions in their new order, and items are collected
                // before Clear so the indices still point at the old contents; for example [2, 0,
                // 1] on [A, B, C] gives [C, A, B].
                var items = new List<AttributeReference>();

                foreach (int index in reorderedIndices)
                {
                    items.Add(_attributes[index]);
                }

                // The collection ends up holding exactly the listed items, so the indices are
                // expected to name each old position once.
                _attributes.Clear();
                _attributes.AddRange(items);
            }

            public void RemoveAt(int index)
            {
                // The index counts in the collection's own order, which is the same order Items
                // copies, so a row number from the grid maps directly.
                _attributes.RemoveAt(index);
            }

            #endregion
        }

        #endregion
    }
}
