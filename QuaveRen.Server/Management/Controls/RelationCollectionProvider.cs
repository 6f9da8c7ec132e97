/*
 * Presents the relations of one entity's table as a read-only, selectable collection named
 * Relations. Items finds each model entity's table, takes the relations RelationsDataSource
 * selects for this entity's table, and adds a row for every entity bound to the table at the other
 * end. Each row is labelled with whether that table acts as source, target or both.
 * RelationsDescriptor turns rows into four non-editable string columns plus a selection key.
 * RelationsUpdater supports only removal, which deletes the relation by name from the data source
 * view.
 */
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using GuidEntityKeyValuePair = System.Collections.Generic.KeyValuePair<QuaveRen.DataModel.SemanticModeling.Definition.Entity, QuaveRen.DataModel.RelationalProvider.Definition.Table>;

namespace QuaveRen.Server.Management.Controls
{
    sealed class RelationCollectionProvider
        : ICollectionProvider
    {
        private sealed class RelationsDescriptor
            : ICollectionDescriptor
        {
            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new List<ColumnDescription>
                { 
                    new ColumnDescription
                    {
                        // No column is editable, which matches IsReadOnly, and only Binding and
                        // Entity offer a filter.
                        IsEditable = false,
                        Name = "Binding",
                        Label = SR.RoleListBindingHeader,
                        ShowFilter = true,
                        Type = typeof(string)
                    },
                    new ColumnDescription
                    {
                        IsEditable = false,
                        Name = "Entity",
                        Label = SR.RoleListEntityHeader,
                        ShowFilter = true,
                        Type = typeof(string)
                    },
                    new ColumnDescription
                    {
                        IsEditable = false,
                        Name = "Act As",
                        Label = SR.RoleListActAsHeader,
                        Type = typeof(string)
                    },
                    new ColumnDescription
                    {
                        IsEditable = false,
                        Name = "Description",
                        Label = SR.RoleListDescriptionHeader,
                        Type = typeof(string)
                    },
                };
            }

            /// <summary>
            /// item must be an ItemDescription as built by Items; any other type throws
            /// InvalidCastException.
            /// </summary>
            public CollectionItemDescription DescribeItem(object item)
            {
                var cast = (ItemDescription)item;

                var description = new CollectionItemDescription(
                    new List<FieldDescription>
                    {
                        new FieldDescription{Name = "Binding",      Value = cast.Binding},
                        new FieldDescription{Name = "Entity",       Value = cast.Entity},
                        new FieldDescription{Name = "Act As",       Value = cast.ActAs},
                        new FieldDescription{Name = "Description",  Value = cast.Description},
                    });

                // The selection key joins entity id and relation name with '>', so id 42 and
                // binding R1 give "42>R1".
                description.SelectionKey = cast.EntityId + ">" + cast.Binding;

                return description;
            }
        }

        private sealed class RelationsUpdater 
            : ICollectionUpdater
        {
            private readonly RelationCollectionProvider _provider;


            public RelationsUpdater(RelationCollectionProvider provider)
            {
                _provider = provider;
            }


            public void Add(object data)
            {
                throw new NotSupportedException();
            }

            public void Reorder(ICollection<int> reorderedIndices)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// index refers to the list Items returns now, and Items is rebuilt on every read, so
            /// it must match what the caller saw. A relation already missing from the view is
            /// ignored.
            /// </summary>
            public void RemoveAt(int index)
            {
                var item = (ItemDescription)_provider.Items[index];

                var name = item.Relation.Name;
                var relation = _provider._dsv.Relations.Find(name);

                if (relation != null)
                {
                    _provider._dsv.Relations.Remove(relation);
                }
            }
        }

        /// <summary>
        /// One row: a relation seen from an entity bound to its other end, plus the role text.
        /// </summary>
        private sealed class ItemDescription
        {
            private readonly Entity _entity;
            private readonly RelationContract _relation;

            private readonly string _actAs;


            public ItemDescription(Entity entity, RelationContract relation, string actAs)
            {
                _entity = entity;
                _relation = relation;

                _actAs = actAs;
            }


            public string Binding
            {
                get { return _relation.Name; }
            }

            public string Entity
            {
                get { return _entity.Name; }
            }

            public string EntityId
            {
                get { return _entity.Id.ToString(); }
            }

            public string Description
            {
                get { return _relation.Description; }
            }

            public string ActAs
            {
                get { return _actAs; }
            }


            internal RelationContract Relation
            {
                get { return _relation; }
            }
        }


        private readonly Entity _entity;
        private readonly RelationalDataSourceView _dsv;
        private readonly Table _table;


        /// <summary>
        /// The model's DataSourceView must be a RelationalDataSourceView or the cast throws. _table
        /// is the table bound to this entity, found by binding name.
        /// </summary>
        public RelationCollectionProvider(Entity entity)
        {
            _entity = entity;
            _dsv = (RelationalDataSourceView)_entity.SemanticModel.DataSourceView;
            _table = _dsv.Tables.Find(_entity.Binding.Name);
        }


        public IList<object> Items
        {
            get
            {
                // The map is rebuilt on every read, and Dictionary.Add throws if the model lists
                // the same entity twice.
                var entities = new Dictionary<Entity, Table>();
                foreach (Entity e in _entity.SemanticModel.Entities)
                {
                    entities.Add(e, _dsv.Tables.Find(e.Binding.Name));
                }

                var items = new List<object>();

                // Each selected relation adds zero, one or several rows, one for every entity
                // whose table matches the other end.
                RelationsDataSource.SelectRelations(_dsv, _table)
                    .ForEach(x =>
                    {
                        items.AddRange(GetRelationEntityDescriptions(entities, x));
                    });

                return items;
            }
        }

        public string Name
        {
            get { return "Relations"; }
        }

        public bool Reordable
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool SupportSelection
        {
            get { return true; }
        }

        public ICollectionDescriptor Descriptor
        {
            // A new descriptor and a new updater are created on each access, and the updater reads
            // Items again when removing.
            get { return new RelationsDescriptor(); }
        }

        public ICollectionUpdater Updater
        {
            get { return new RelationsUpdater(this); }
        }


        /// <summary>
        /// bindableName is the source table when it differs from this entity's table, otherwise the
        /// target. For a self-relation both ends are this table, so it matches this entity's own
        /// table.
        /// </summary>
        private System.Collections.Generic.IEnumerable<object> GetRelationEntityDescriptions(
            IEnumerable<GuidEntityKeyValuePair> entities,
            RelationContract relation)
        {
            // Search for the entity based on binding info
            var bindableName = (relation.SourceTableName != _table.DbTableName)
                ? relation.SourceTableName
                : relation.TargetTableName;

            // Every entity bound to that table yields a row, so two entities sharing one table
            // both appear.
            foreach (var e in entities)
            {
                if (e.Value.DbTableName != bindableName)
                {
                    continue;
                }

                var actAs = new List<string>();
                // For a self-relation both checks pass, and ActAs joins the source and destination
                // labels with ", ".
                if (bindableName == relation.SourceTableName)
                    actAs.Add(QuaveRen.Server.Management.Resources.SR.RoleListActAsSourceLabel);

                if (bindableName == relation.TargetTableName)
                    actAs.Add(QuaveRen.Server.Management.Resources.SR.RoleListActAsDestionationLabel);

                yield return new ItemDescription(e.Key, relation, string.Join(", ", actAs.ToArray()));
            }
        }
    }
}
