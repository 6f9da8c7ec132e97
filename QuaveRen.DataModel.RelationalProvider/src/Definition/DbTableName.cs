using System;
using System.Text;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// The database name of a table: schema and table. Its text form, "schema.table" or "table",
    /// is the name of the table in a data source view and of the table bindings of a model; a part
    /// holding a dot or a bracket is written in brackets ("[my.schema].[a]]b]").
    /// </summary>
    public sealed class DbTableName : IEquatable<DbTableName>
    {
        /// <summary>
        /// Initializes a new instance from the text form of a name ("schema.table" or "table").
        /// </summary>
        public DbTableName(string name)
        {
            var parsed = Parse(name);
            SchemaName = parsed[0];
            TableName = parsed[1];
        }

        /// <summary>
        /// Initializes a new instance from its parts; a null schema is stored as an empty one.
        /// </summary>
        public DbTableName(string schemaName, string tableName)
        {
            SchemaName = schemaName ?? string.Empty;
            TableName = tableName ?? string.Empty;
        }

        public string SchemaName { get; private set; }

        public string TableName { get; private set; }

        /// <summary>
        /// Reads the name of a table from a binding name.
        /// </summary>
        public static DbTableName ParseFromBinding(string binding)
        {
            if (binding == null)
            {
                throw new ArgumentNullException("binding");
            }

            return new DbTableName(binding);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(SchemaName) ? Quote(TableName) : Quote(SchemaName) + "." + Quote(TableName);
        }

        public bool Equals(DbTableName other)
        {
            return other != null && string.Equals(SchemaName, other.SchemaName, StringComparison.Ordinal)
                && string.Equals(TableName, other.TableName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DbTableName);
        }

        public override int GetHashCode()
        {
            return SchemaName.GetHashCode() ^ (31 * TableName.GetHashCode());
        }

        private static string Quote(string part)
        {
            if (part.IndexOf('.') < 0 && !part.StartsWith("[", StringComparison.Ordinal))
            {
                return part;
            }

            return "[" + part.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Splits the text form into schema and table; the last unbracketed dot separates them.
        /// </summary>
        private static string[] Parse(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            var parts = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            int i = 0;
            while (i < name.Length)
            {
                if (name[i] == '[' && current.Length == 0)
                {
                    int j = i + 1;
                    while (j < name.Length)
                    {
                        if (name[j] == ']')
                        {
                            if (j + 1 < name.Length && name[j + 1] == ']')
                            {
                                current.Append(']');
                                j += 2;
                                continue;
                            }

                            break;
                        }

                        current.Append(name[j]);
                        j++;
                    }

                    i = j + 1;
                }
                else if (name[i] == '.')
                {
                    parts.Add(current.ToString());
                    current.Length = 0;
                    i++;
                }
                else
                {
                    current.Append(name[i]);
                    i++;
                }
            }

            parts.Add(current.ToString());
            if (parts.Count == 1)
            {
                return new[] { string.Empty, parts[0] };
            }

            return new[] { string.Join(".", parts.GetRange(0, parts.Count - 1).ToArray()), parts[parts.Count - 1] };
        }
    }
}
