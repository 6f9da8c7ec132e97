using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provides collection of items that describe database tables and procedures.
    /// </summary>
    internal sealed class TableCollectionProvider : ICollectionProvider, ICollectionDescriptor, ICollectionUpdater
    {
        /// <summary>
        /// Snapshot of the tables taken once in the constructor. Later changes to the data source
        /// view are not reflected.
        /// </summary>
        private readonly List<object> _items;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TableCollectionProvider"/> class 
        /// with the specified data source view.
        /// </summary>
        /// <param name="dataSourceView">The data source view.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dataSourceView" /> must not be null.</exception>
        public TableCollectionProvider(RelationalDataSourceView dataSourceView)
        {
            if (dataSourceView == null)
                throw new ArgumentNullException("dataSourceView");
            // Every element is expected to be a TableContract, since DescribeItem casts each item
            // back to that type.
            _items = TablesDataSource.SelectTables(dataSourceView).Cast<object>().ToList();
        }

        /// <summary>
        /// Gest the items collection.
        /// </summary>
        public IList<object> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Name of the collection that is displayed as a part of the page header.
        /// </summary>
        public string Name
        {
            // Fixed label for the page header, not read from resources.
            get { return "Tables"; }
        }

        /// <summary>
        /// Always returns <b>false</b>.
        /// </summary>
        public bool Reordable
        {
            get { return false; }
        }

        /// <summary>
        /// Always returns <b>true</b>.
        /// </summary>
        public bool IsReadOnly
        {
            // Read-only and not reorderable, in line with Add, Reorder and RemoveAt, which all
            // throw NotSupportedException.
            get { return true; }
        }

        /// <summary>
        /// Always returns <b>true</b>.
        /// </summary>
        public bool SupportSelection
        {
            get { return true; }
        }

        /// <summary>
        /// Returns this instance.
        /// </summary>
        public ICollectionDescriptor Descriptor
        {
            // The same instance acts as provider, descriptor and updater.
            get { return this; }
        }

        /// <summary>
        /// Returns this instance.
        /// </summary>
        public ICollectionUpdater Updater
        {
            get { return this; }
        }

        /// <summary>
        /// Always throws <see cref="NotSupportedException" /> exception.
        /// </summary>
        /// <param name="data">The data of new item.</param>
        /// <exception cref="NotSupportedException">Any time when method is invoked.</exception>
        public void Add(object data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws <see cref="NotSupportedException" /> exception.
        /// </summary>
        /// <param name="reorderedIndices">Indices in the new order.</param>
        /// <exception cref="NotSupportedException">Any time when method is invoked.</exception>
        public void Reorder(ICollection<int> reorderedIndices) 
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws <see cref="NotSupportedException" /> exception.
        /// </summary>
        /// <param name="index">The index of item.</param>
        /// <exception cref="NotSupportedException">Any time when method is invoked.</exception>
        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets descriptions of columns in a collection.
        /// </summary>
        /// <param name="provider">The provider of data source.</param>
        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider) 
        {
            // These column Names are the same four used for the fields in DescribeItem ("Type",
            // "Friendly Name", "Name", "Description"). Keep the two lists in step.
            return new List<ColumnDescription>
                {
                    new ColumnDescription
                        {
                            // Every column is non-editable, as the collection is.
                            IsEditable = false, 
                            Name = "Type", 
                            Label = SR.TableListTypeHeader, 
                            Type = typeof (string)
                        },
                    new ColumnDescription
                        {
                            IsEditable = false, 
                            Name = "Friendly Name", 
                            Label = SR.TableListFriendNameHeader, 
                            Type = typeof (string)
                        },
                    new ColumnDescription
                        {
                            IsEditable = false, 
                            Name = "Name", 
                            Label = SR.TableListDatabaseNameHeader, 
                            Type = typeof (string)
                        },
                    new ColumnDescription
                        {
                            IsEditable = false, 
                            Name = "Description", 
                            Label = SR.TableListDescriptionHeader, 
                            Type = typeof (string)
                        }
                    };
        }

        /// <summary>
        /// Describes the specified items.
        /// </summary>
        /// <param name="item">Items to describe.</param>
        /// <returns>The collection of provider items descriptions.</returns>
        /// <exception cref="System.InvalidCastException">Any item in <paramref name="item"/> collection must be of type <see cref="TableContract"/> type.</exception>
        public CollectionItemDescription DescribeItem(object item) 
        {
            // Any other item type throws InvalidCastException. A null item passes the cast and
            // then fails on the Binding access with NullReferenceException.
            var table = (TableContract)item;
            var binding = table.Binding;
            var fields = new List<FieldDescription>
                {
                    new FieldDescription { Name = "Type", Value = ToString(table.Type) },
                    new FieldDescription { Name = "Friendly Name", Value = table.FriendlyName },
                    new FieldDescription { Name = "Name", Value = binding.FormatBinding() }
                };
            // A missing description is shown as an empty string instead of null.
            fields.Add(new FieldDescription { Name = "Description", Value = table.Description ?? "" });
            // Restricted tables still get a row, but it carries the "hidden" class and no
            // SelectionKey. For other tables the key is the raw enum name, then ">", then the
            // binding's own string form. For example, a stored procedure's key starts with
            // "StoredProcedure>", not "Procedure>", and the key does not use the FormatBinding
            // text shown in the Name column.
            return new CollectionItemDescription(fields) 
                { 
                    CssClass = table.IsRestricted ? "hidden" : null,
                    SelectionKey = table.IsRestricted ? null : table.Type + ">" + binding
                };
        }

        /// <summary>
        /// Returns the display text for the specified table type.
        /// </summary>
        /// <param name="value">The table type.</param>
        /// <returns>The display text for the table type.</returns>
        private static string ToString(QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableType value)
        {
            // Stored procedures are labelled "Procedure" for display. Other members show their
            // enum name.
            if (value == DataModel.SemanticModeling.RelationalModel.Definition.TableType.StoredProcedure)
                return "Procedure";
            return value.ToString();
        }
    }
}
