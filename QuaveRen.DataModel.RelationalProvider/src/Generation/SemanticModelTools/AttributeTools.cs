using System;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// Uses the uniqueness of an attribute's column: nearly unique values (90 % or more of the
    /// rows) are discouraged for grouping; few distinct values are picked from a drop-down list
    /// (up to 50) or a list (up to 500).
    /// </summary>
    public class AttributeUniquenessAnalyzer : AttributeTool
    {
        protected override void Process(Attribute attribute)
        {
            var column = ModelGeneration.GetColumn(attribute);
            object uniqueness, distinct;
            if (column == null)
            {
                return;
            }

            if (column.StatisticalProperties.TryGetValue(ColumnUniquenessStatisticsProvider.Uniqueness, out uniqueness)
                && Convert.ToDouble(uniqueness, CultureInfo.InvariantCulture) >= 0.9)
            {
                attribute.DiscourageGrouping = true;
            }

            if (column.StatisticalProperties.TryGetValue(ColumnUniquenessStatisticsProvider.DistinctCount, out distinct))
            {
                var count = Convert.ToUInt64(distinct, CultureInfo.InvariantCulture);
                attribute.ValueSelection = count <= 50 ? ValueSelection.Dropdown : count <= 500 ? ValueSelection.List : ValueSelection.None;
            }
        }
    }

    /// <summary>
    /// Adds the date variations of a date attribute: its year, quarter, month, month name and
    /// date, each marked with its <see cref="DateTimeVariationType"/>.
    /// </summary>
    public class VariationGenerator : AttributeTool
    {
        public const string VariationTypeProperty = "DateTimeVariationType";

        protected override void Process(Attribute attribute)
        {
            if (attribute.DataType != DataType.DateTime || attribute.IsAggregate || attribute.Variations.Count > 0)
            {
                return;
            }

            Add(attribute, DateTimeVariationType.Year, "Year", DataType.DateTime, "yyyy",
                Date(Function(FunctionNames.Year, attribute), Literal(1), Literal(1)));
            Add(attribute, DateTimeVariationType.QuarterNumber, "Quarter", DataType.Integer, "#",
                Function(FunctionNames.Quarter, attribute));
            Add(attribute, DateTimeVariationType.Month, "Month", DataType.DateTime, "Y",
                Date(Function(FunctionNames.Year, attribute), Function(FunctionNames.Month, attribute), Literal(1)));
            Add(attribute, DateTimeVariationType.MonthName, "Month Name", DataType.DateTime, "MMMM",
                Date(Literal(2000), Function(FunctionNames.Month, attribute), Literal(1)));
            Add(attribute, DateTimeVariationType.Date, "Date", DataType.DateTime, "D",
                Function(FunctionNames.DateOnly, attribute));
        }

        private static void Add(Attribute attribute, DateTimeVariationType type, string suffix, DataType dataType, string format, ExpressionNode node)
        {
            var variation = new Attribute(attribute.Name + " " + suffix)
            {
                DataType = dataType,
                Nullable = attribute.Nullable,
                Format = format,
                Expression = new Expression { Node = node }
            };
            variation.CustomProperties.Add(new CustomProperty(VariationTypeProperty, type.ToString()));
            attribute.Variations.Add(variation);
        }

        private static FunctionNode Function(string name, Attribute attribute)
        {
            var node = new FunctionNode(name);
            node.Arguments.Add(new Expression { Node = new AttributeReferenceNode(attribute) });
            return node;
        }

        private static FunctionNode Date(ExpressionNode year, ExpressionNode month, ExpressionNode day)
        {
            var node = new FunctionNode(FunctionNames.Date);
            node.Arguments.Add(new Expression { Node = year });
            node.Arguments.Add(new Expression { Node = month });
            node.Arguments.Add(new Expression { Node = day });
            return node;
        }

        private static LiteralNode Literal(int value)
        {
            return new LiteralNode { DataType = DataType.Integer, Value = value };
        }
    }

    /// <summary>
    /// Gives attributes with no format one from their data: dates "d", decimal and float
    /// numbers "N" with the scale of their column (2 when unknown).
    /// </summary>
    public class ExtendedFormatProvider : AttributeTool
    {
        protected override void Process(Attribute attribute)
        {
            if (!string.IsNullOrEmpty(attribute.Format))
            {
                return;
            }

            switch (attribute.DataType)
            {
                case DataType.DateTime:
                    attribute.Format = "d";
                    break;
                case DataType.Decimal:
                case DataType.Float:
                    var column = ModelGeneration.GetColumn(attribute);
                    object scale;
                    int digits = column != null && column.StatisticalProperties.TryGetValue(ColumnScaleStatisticsProvider.Scale, out scale)
                        ? Convert.ToInt32(scale, CultureInfo.InvariantCulture) : 2;
                    attribute.Format = "N" + digits.ToString(CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    /// <summary>
    /// Names unnamed attributes after their columns and makes the names of the fields of an
    /// entity unique.
    /// </summary>
    public class AttributeNameProvider : AttributeTool
    {
        protected override void Process(Attribute attribute)
        {
            var entity = attribute.Entity;
            if (string.IsNullOrEmpty(attribute.Name))
            {
                var column = ModelGeneration.GetColumn(attribute);
                attribute.Name = column == null ? "Attribute" : ModelGeneration.Humanize(column.FriendlyName);
            }

            attribute.Name = ModelGeneration.Unique(attribute.Name, x => ModelGeneration.IsFieldNameTaken(entity, attribute, x));
        }
    }

    /// <summary>
    /// Makes the names of the roles of an entity unique: a role whose name another field of the
    /// entity has gets the names of its relation's columns added ("Customer (Billing Id)").
    /// </summary>
    public class RoleNameProvider : RoleTool
    {
        protected override void Process(Role role)
        {
            var entity = role.Entity;
            if (!ModelGeneration.IsFieldNameTaken(entity, role, role.Name))
            {
                return;
            }

            var view = entity.SemanticModel.DataSourceView as Definition.RelationalDataSourceView;
            var relation = view == null || role.Binding == null ? null : view.Relations.Find(role.Binding.Name);
            var name = role.Name;
            if (relation != null)
            {
                name += " (" + string.Join(", ", relation.SourceColumns.Select(x => ModelGeneration.Humanize(x.FriendlyName)).ToArray()) + ")";
            }

            role.Name = ModelGeneration.Unique(name, x => ModelGeneration.IsFieldNameTaken(entity, role, x));
        }
    }
}
