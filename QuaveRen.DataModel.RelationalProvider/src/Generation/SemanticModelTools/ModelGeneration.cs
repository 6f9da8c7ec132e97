using System;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// What the semantic model tools share: finding the tables and columns of the view items are
    /// bound to, making attributes and roles, and naming.
    /// </summary>
    internal static class ModelGeneration
    {
        /// <summary>
        /// The widest width given to an attribute from its column.
        /// </summary>
        private const int MaxWidth = 255;

        public static Table GetTable(Entity entity)
        {
            var view = entity.SemanticModel == null ? null : entity.SemanticModel.DataSourceView as RelationalDataSourceView;
            return view == null || entity.Binding == null || entity.Binding.Type != BindingType.Table ? null : view.Tables.Find(entity.Binding.Name);
        }

        public static Column GetColumn(Attribute attribute)
        {
            var table = attribute.Entity == null ? null : GetTable(attribute.Entity);
            return table == null || attribute.Binding == null || attribute.Binding.Type != BindingType.Column ? null : table.Columns.Find(attribute.Binding.Name);
        }

        /// <summary>
        /// Makes an entity for a table, named after it.
        /// </summary>
        public static Entity CreateEntity(Table table)
        {
            var name = Humanize(table.FriendlyName);
            return new Entity(Singular(name))
            {
                Binding = new TableBinding(table.Name),
                CollectionName = Plural(Singular(name)),
                Description = table.Description
            };
        }

        /// <summary>
        /// Makes an attribute for a column, named after it.
        /// </summary>
        public static Attribute CreateAttribute(Column column)
        {
            object width;
            var attribute = new Attribute(Humanize(column.FriendlyName))
            {
                Binding = new ColumnBinding(column.Name),
                DataType = GetDataType(column.Type),
                Nullable = column.IsNullable,
                Description = column.Description
            };
            attribute.Width = column.StatisticalProperties.TryGetValue(ColumnWidthStatisticsProvider.Width, out width)
                ? Math.Min(Convert.ToInt32(width, CultureInfo.InvariantCulture), MaxWidth)
                : column.Type == typeof(string) && column.Size > 0 ? Math.Min(column.Size, MaxWidth) : 0;
            return attribute;
        }

        /// <summary>
        /// Makes the two roles of a relation: on the source entity, the role to the one
        /// destination row (its binding names the Target end); on the destination entity, the
        /// role to the many source rows (its binding names the Source end).
        /// </summary>
        public static void CreateRolePair(Entity source, Binding sourceBinding, Entity destination, Binding destinationBinding, bool optional)
        {
            var toDestination = new Role { Binding = sourceBinding, Cardinality = optional ? Cardinality.OptionalOne : Cardinality.One };
            var toSource = new Role { Binding = destinationBinding, Cardinality = Cardinality.OptionalMany };
            source.Fields.Add(toDestination);
            destination.Fields.Add(toSource);
            toDestination.RelatedRole = toSource;
            toSource.RelatedRole = toDestination;
        }

        public static DataType GetDataType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return DataType.Boolean;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return DataType.Integer;
                case TypeCode.Single:
                case TypeCode.Double:
                    return DataType.Float;
                case TypeCode.Decimal:
                    return DataType.Decimal;
                case TypeCode.DateTime:
                    return DataType.DateTime;
                case TypeCode.Char:
                case TypeCode.String:
                    return DataType.String;
            }

            if (type == typeof(byte[]))
            {
                return DataType.Binary;
            }

            if (type == typeof(DateTimeOffset))
            {
                return DataType.DateTime;
            }

            return type == typeof(Guid) || type == typeof(TimeSpan) ? DataType.String : DataType.Unknown;
        }

        /// <summary>
        /// Turns a database name into words: "order_items" and "OrderItems" give "Order Items".
        /// </summary>
        public static string Humanize(string name)
        {
            var result = new StringBuilder();
            bool newWord = true;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_' || c == ' ' || c == '-')
                {
                    newWord = true;
                    continue;
                }

                if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]))
                {
                    newWord = true;
                }

                if (newWord && result.Length > 0)
                {
                    result.Append(' ');
                }

                result.Append(newWord ? char.ToUpperInvariant(c) : c);
                newWord = false;
            }

            return result.Length == 0 ? name : result.ToString();
        }

        /// <summary>
        /// The singular of the last word of an English name: "Categories" gives "Category".
        /// </summary>
        public static string Singular(string name)
        {
            if (name.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && name.Length > 4)
            {
                return name.Substring(0, name.Length - 3) + "y";
            }

            if ((name.EndsWith("ses", StringComparison.OrdinalIgnoreCase) || name.EndsWith("xes", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("ches", StringComparison.OrdinalIgnoreCase) || name.EndsWith("shes", StringComparison.OrdinalIgnoreCase)) && name.Length > 4)
            {
                return name.Substring(0, name.Length - 2);
            }

            if (name.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !name.EndsWith("ss", StringComparison.OrdinalIgnoreCase) && name.Length > 3)
            {
                return name.Substring(0, name.Length - 1);
            }

            return name;
        }

        /// <summary>
        /// The plural of the last word of an English name: "Category" gives "Categories".
        /// </summary>
        public static string Plural(string name)
        {
            if (name.Length > 1 && name.EndsWith("y", StringComparison.OrdinalIgnoreCase) && "aeiou".IndexOf(char.ToLowerInvariant(name[name.Length - 2])) < 0)
            {
                return name.Substring(0, name.Length - 1) + "ies";
            }

            if (name.EndsWith("s", StringComparison.OrdinalIgnoreCase) || name.EndsWith("x", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("ch", StringComparison.OrdinalIgnoreCase) || name.EndsWith("sh", StringComparison.OrdinalIgnoreCase))
            {
                return name + "es";
            }

            return name + "s";
        }

        /// <summary>
        /// The name itself when the predicate says it is free, else the name with the first
        /// number from 2 that is free ("Name 2").
        /// </summary>
        public static string Unique(string name, Func<string, bool> isTaken)
        {
            if (!isTaken(name))
            {
                return name;
            }

            int i = 2;
            while (isTaken(name + " " + i.ToString(CultureInfo.InvariantCulture)))
            {
                i++;
            }

            return name + " " + i.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether another field of the entity has the name.
        /// </summary>
        public static bool IsFieldNameTaken(Entity entity, Field field, string name)
        {
            return entity.Fields.Any(x => x != field && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
