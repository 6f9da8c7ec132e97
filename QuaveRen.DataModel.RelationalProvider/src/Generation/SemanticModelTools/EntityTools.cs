using System;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// Chooses how instances of an entity are picked from the number of rows of its table:
    /// up to 100 from a drop-down list, up to 10000 from a list, up to a million from a filtered
    /// list, more only through a filter.
    /// </summary>
    public class EntityStatisticsAnalyzer : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            object value;
            if (table == null || !table.StatisticalProperties.TryGetValue(TableStatisticsProvider.RowCount, out value))
            {
                return;
            }

            var rows = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            entity.InstanceSelection = rows <= 100 ? InstanceSelectionType.Dropdown
                : rows <= 10000 ? InstanceSelectionType.List
                : rows <= 1000000 ? InstanceSelectionType.FilteredList
                : InstanceSelectionType.MandatoryFilter;
        }
    }

    /// <summary>
    /// Adds an attribute for each column of the entity's table that no attribute is bound to.
    /// </summary>
    public class AttributeGenerator : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            if (table == null)
            {
                return;
            }

            foreach (var column in table.Columns)
            {
                if (entity.Attributes.Any(x => x.Binding != null && x.Binding.Type == BindingType.Column && x.Binding.Name == column.Name))
                {
                    continue;
                }

                var attribute = ModelGeneration.CreateAttribute(column);
                if (attribute.DataType == DataType.Unknown)
                {
                    continue;
                }

                attribute.Name = ModelGeneration.Unique(attribute.Name, x => ModelGeneration.IsFieldNameTaken(entity, attribute, x));
                entity.Fields.Add(attribute);
            }
        }
    }

    /// <summary>
    /// Hides the attributes of key columns: the columns of foreign keys and a single-column
    /// integer primary key.
    /// </summary>
    public class HiddenAttributeGenerator : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            if (table == null)
            {
                return;
            }

            var keyColumns = table.ForeignKeyConstraints.SelectMany(x => x.Columns).ToList();
            var primaryKey = table.PrimaryKey;
            if (primaryKey != null && primaryKey.Columns.Count == 1 && ModelGeneration.GetDataType(primaryKey.Columns[0].Type) == DataType.Integer)
            {
                keyColumns.Add(primaryKey.Columns[0]);
            }

            foreach (var attribute in entity.Attributes)
            {
                var column = ModelGeneration.GetColumn(attribute);
                if (column != null && keyColumns.Contains(column))
                {
                    attribute.Hidden = true;
                }
            }
        }
    }

    /// <summary>
    /// Adds a count of the entity's instances ("#Orders") as its default aggregate.
    /// </summary>
    public class EntityAggregateGenerator : EntityTool
    {
        protected override void Process(Entity entity)
        {
            if (entity.DefaultAggregateAttributes.Count > 0)
            {
                return;
            }

            var count = new FunctionNode(FunctionNames.Count);
            count.Arguments.Add(new Expression { Node = new EntityReferenceNode(entity) });
            var name = "#" + (string.IsNullOrEmpty(entity.CollectionName) ? entity.Name : entity.CollectionName);
            var attribute = new Attribute(ModelGeneration.Unique(name, x => ModelGeneration.IsFieldNameTaken(entity, null, x)))
            {
                DataType = DataType.Integer,
                IsAggregate = true,
                Format = "N0",
                Expression = new Expression { Node = count }
            };
            entity.Fields.Add(attribute);
            entity.DefaultAggregateAttributes.Add(new AttributeReference(attribute));
        }
    }

    /// <summary>
    /// Marks as lookups the entities other entities refer to whose tables hold few rows and at
    /// most two visible attributes, one of them text (a list of names or codes).
    /// </summary>
    public class LookupFinder : EntityTool
    {
        private const ulong MaxLookupRows = 1000;

        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            if (table == null || !table.DataSourceView.Relations.Any(x => x.DestinationTable == table))
            {
                return;
            }

            object rows;
            if (table.StatisticalProperties.TryGetValue(TableStatisticsProvider.RowCount, out rows) && Convert.ToUInt64(rows, CultureInfo.InvariantCulture) > MaxLookupRows)
            {
                return;
            }

            var visible = entity.Attributes.Where(x => !x.Hidden && !x.IsAggregate).ToList();
            entity.IsLookup = visible.Count > 0 && visible.Count <= 2 && visible.Any(x => x.DataType == DataType.String);
        }
    }

    /// <summary>
    /// Makes the attributes of the primary key (else of the first unique key) of the entity's
    /// table its identifying attributes, when it has none.
    /// </summary>
    public class IdentifyingAttributeBuilder : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            if (table == null || entity.IdentifyingAttributes.Count > 0)
            {
                return;
            }

            var key = table.PrimaryKey ?? table.UniqueConstraints.FirstOrDefault();
            if (key == null)
            {
                return;
            }

            var attributes = key.Columns.Select(c => entity.Attributes.FirstOrDefault(x => ModelGeneration.GetColumn(x) == c)).ToList();
            if (attributes.Contains(null))
            {
                return;
            }

            foreach (var attribute in attributes)
            {
                entity.IdentifyingAttributes.Add(new AttributeReference(attribute));
            }
        }
    }

    /// <summary>
    /// Makes the visible attributes of an entity (not aggregates or binary data) its default
    /// detail attributes, when it has none.
    /// </summary>
    public class DefaultDetailAttributeBuilder : EntityTool
    {
        protected override void Process(Entity entity)
        {
            if (entity.DefaultDetailAttributes.Count > 0)
            {
                return;
            }

            foreach (var attribute in entity.Attributes.Where(x => !x.Hidden && !x.IsAggregate && x.DataType != DataType.Binary))
            {
                entity.DefaultDetailAttributes.Add(new AttributeReference(attribute));
            }
        }
    }

    /// <summary>
    /// Names entities after their tables when unnamed, and makes names unique in the model.
    /// </summary>
    public class EntityNameProvider : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var model = entity.SemanticModel;
            if (string.IsNullOrEmpty(entity.Name))
            {
                var table = ModelGeneration.GetTable(entity);
                entity.Name = table == null ? "Entity" : ModelGeneration.Singular(ModelGeneration.Humanize(table.FriendlyName));
            }

            entity.Name = ModelGeneration.Unique(entity.Name, x => model.Entities.Any(e => e != entity && string.Equals(e.Name, x, StringComparison.OrdinalIgnoreCase)));
            if (string.IsNullOrEmpty(entity.CollectionName))
            {
                entity.CollectionName = ModelGeneration.Plural(entity.Name);
            }
        }
    }

    /// <summary>
    /// Adds the pair of roles of each relation of the view between the entity and another entity
    /// of the model that has no roles bound to it yet.
    /// </summary>
    public class RoleGenerator : EntityTool
    {
        protected override void Process(Entity entity)
        {
            var table = ModelGeneration.GetTable(entity);
            if (table == null)
            {
                return;
            }

            var model = entity.SemanticModel;
            foreach (var relation in table.DataSourceView.Relations.Where(x => x.SourceTable == table || x.DestinationTable == table))
            {
                bool bound = model.Entities.SelectMany(x => x.Roles).Any(x => x.Binding != null && x.Binding.Type == BindingType.Relation && x.Binding.Name == relation.Name);
                if (bound)
                {
                    continue;
                }

                var source = relation.SourceTable == table ? entity : model.Entities.FirstOrDefault(x => ModelGeneration.GetTable(x) == relation.SourceTable);
                var destination = relation.DestinationTable == table ? entity : model.Entities.FirstOrDefault(x => ModelGeneration.GetTable(x) == relation.DestinationTable);
                if (source == null || destination == null)
                {
                    continue;
                }

                ModelGeneration.CreateRolePair(source, new RelationBinding(relation.Name, RelationEnd.Target),
                    destination, new RelationBinding(relation.Name, RelationEnd.Source), relation.SourceColumns.Any(x => x.IsNullable));
            }
        }
    }
}
