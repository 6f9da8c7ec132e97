/*
 * Parses a relational data source view from XML, reversing the writer's layout. Read takes the
 * root attributes, then hands each DataSources, Tables and Relations section to a per-element
 * reader through ReadChildren. ReadChildren enters an element, runs a callback for each child
 * element and then reads the end element. Names are resolved against what has already been read:
 * relations look up tables already in the view, and constraint column references look up columns
 * already added to the same table, so that order in the XML is required. Unknown elements, missing
 * required attributes, bad enum text, unknown types and unparsable values raise
 * SerializationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;

namespace QuaveRen.DataModel.RelationalProvider.Serialization
{
    /// <summary>
    /// Reads the DataSourceView element that <see cref="DataSourceViewWriter"/> writes.
    /// </summary>
    internal sealed class DataSourceViewReader : IDataSourceViewReader
    {
        /// <summary>
        /// Every element and attribute is looked up in this one namespace, the same one the writer
        /// uses.
        /// </summary>
        private static readonly XmlNamespace Ns = XmlNamespace.DataSourceViewNamespace;

        /// <summary>
        /// Expects the reader on the DataSourceView start element; its attributes are taken first,
        /// while the reader is still on that element, and Enter then moves inside it.
        /// </summary>
        public DataSourceView Read(LancerXmlReader reader)
        {
            var view = new RelationalDataSourceView
            {
                Name = Attribute(reader, Names.Name),
                Description = Attribute(reader, Names.Description),
                SchemaVersion = Attribute(reader, Names.SchemaVersion),
            };
            // An absent or empty Provider attribute leaves the view's own Provider value untouched
            // rather than setting it to null.
            var provider = Attribute(reader, Names.Provider);
            if (!string.IsNullOrEmpty(provider))
            {
                view.Provider = provider;
            }

            Enter(reader, Names.DataSourceView);
            // Sections may come in any order and may repeat, with each repeat adding to the same
            // collection, but a Relations section must come after the Tables it names or FindTable
            // throws.
            while (reader.MoveToNextDescendant())
            {
                switch (reader.CurrentNodeName)
                {
                    case Names.DataSources:
                        ReadChildren(reader, Names.DataSources, () => view.DataSources.Add(ReadDataSource(reader)));
                        break;
                    case Names.Tables:
                        ReadChildren(reader, Names.Tables, () => view.Tables.Add(ReadTable(reader)));
                        break;
                    case Names.Relations:
                        ReadChildren(reader, Names.Relations, () => view.Relations.Add(ReadRelation(reader, view)));
                        break;
                    default:
                        throw Unexpected(reader);
                }
            }

            reader.ReadEndElement();
            // Runs only after every table and relation has been added, so it sees the complete
            // view.
            Generation.RelationalDataSourceViewGenerator.LinkForeignKeys(view);
            return view;
        }

        /// <summary>
        /// Reads a binding written by <see cref="DataSourceViewWriter.WriteBinding"/>.
        /// </summary>
        public Binding ReadBinding(LancerXmlReader reader)
        {
            // The Name attribute is optional here and may be null; the element name alone picks
            // the binding kind, matching the text the writer gets from binding.Type.
            var name = Attribute(reader, Names.Name);
            Binding binding;
            switch (reader.CurrentNodeName)
            {
                case "Table":
                    binding = new TableBinding(name);
                    break;
                case "Column":
                    binding = new ColumnBinding(name);
                    break;
                case "Relation":
                    // A missing RelationEnd reaches Enum as null, fails TryParse and throws.
                    binding = new RelationBinding(name, Enum<RelationEnd>(Attribute(reader, Names.RelationEnd)));
                    break;
                default:
                    throw Unexpected(reader);
            }

            // Moves past the binding element so the caller continues at the next node.
            reader.Skip();
            return binding;
        }

        private static RelationalDataSource ReadDataSource(LancerXmlReader reader)
        {
            var dataSource = new RelationalDataSource(Attribute(reader, Names.Name), Attribute(reader, Names.Provider), null)
            {
                Description = Attribute(reader, Names.Description)
            };
            // ConnectionString is the only child allowed; if it appears twice, the later value
            // replaces the earlier one.
            ReadChildren(reader, Names.DataSource, () =>
            {
                if (reader.CurrentNodeName != Names.ConnectionString)
                {
                    throw Unexpected(reader);
                }

                dataSource.ConnectionString = reader.ReadStringElement(Ns, Names.ConnectionString);
            });
            return dataSource;
        }

        private static Table ReadTable(LancerXmlReader reader)
        {
            // The element name is captured before any child is read, because ReadChildren must
            // later be given the same name to enter.
            string element = reader.CurrentNodeName;
            string dataSource = Attribute(reader, Names.DataSource);
            string name = Required(reader, Names.DbTableName);
            string schema = Attribute(reader, Names.DbSchemaName);
            Table table;
            LogicalTable logicalTable = null;
            StoredProcedureTable procedure = null;
            // logicalTable and procedure keep a typed reference to the new table, so the child
            // cases can tell which kind they are in: QueryText is accepted only in a LogicalTable
            // and Parameter only in a StoredProcedureTable. A plain Table also requires a Type
            // attribute.
            switch (element)
            {
                case Names.Table:
                    table = new Table(dataSource, name, schema, Enum<TableType>(Required(reader, Names.Type)));
                    break;
                case Names.LogicalTable:
                    table = logicalTable = new LogicalTable(dataSource, name, schema, null);
                    break;
                case Names.StoredProcedureTable:
                    table = procedure = new StoredProcedureTable(dataSource, name, schema);
                    break;
                default:
                    throw Unexpected(reader);
            }

            table.FriendlyName = Attribute(reader, Names.FriendlyName);
            table.Description = Attribute(reader, Names.Description);
            ReadChildren(reader, element, () =>
            {
                switch (reader.CurrentNodeName)
                {
                    case Names.QueryText:
                        if (logicalTable == null)
                        {
                            throw Unexpected(reader);
                        }

                        logicalTable.QueryText = reader.ReadStringElement(Ns, Names.QueryText);
                        break;
                    case Names.Parameter:
                        if (procedure == null)
                        {
                            throw Unexpected(reader);
                        }

                        // Name, Type and Mode are required; DefaultValue is null when the element
                        // has no ValueType attribute.
                        procedure.Parameters.Add(new FunctionParameter(Required(reader, Names.Name), TypeOf(Required(reader, Names.Type)), Enum<ParameterMode>(Required(reader, Names.Mode)))
                        {
                            NativeType = Attribute(reader, Names.NativeType),
                            DefaultValue = ReadValue(reader)
                        });
                        // A parameter carries only attributes, so Skip is enough to finish the
                        // element.
                        reader.Skip();
                        break;
                    case Names.Column:
                    case Names.LogicalColumn:
                        table.Columns.Add(ReadColumn(reader));
                        break;
                    // PrimaryKey defaults to false when absent. Each ColumnRef must name a column
                    // that appeared earlier in this table element, otherwise FindColumn throws.
                    case Names.UniqueConstraint:
                    {
                        var constraintName = Attribute(reader, Names.Name);
                        var isPrimaryKey = Boolean(reader, Names.PrimaryKey);
                        var columns = new List<Column>();
                        ReadChildren(reader, Names.UniqueConstraint, () => columns.Add(ColumnRef(reader, table)));
                        table.Constraints.Add(new UniqueConstraint(constraintName, isPrimaryKey, columns));
                        break;
                    }
                    case Names.ForeignKeyConstraint:
                    {
                        var constraintName = Attribute(reader, Names.Name);
                        var referencedTable = new DbTableName(Attribute(reader, Names.ReferencedSchema), Required(reader, Names.ReferencedTable));
                        var columns = new List<Column>();
                        var referencedColumns = new List<string>();
                        ReadChildren(reader, Names.ForeignKeyConstraint, () =>
                        {
                            // ReferencedName is kept as a plain string and not looked up, so the
                            // referenced table need not have been read yet. The local column,
                            // however, must already exist in this table.
                            referencedColumns.Add(Required(reader, Names.ReferencedName));
                            columns.Add(ColumnRef(reader, table));
                        });
                        table.Constraints.Add(new ForeignKeyConstraint(constraintName, columns, referencedTable, referencedColumns));
                        break;
                    }
                    case Names.Statistic:
                        ReadStatistic(reader, table.StatisticalProperties);
                        break;
                    default:
                        throw Unexpected(reader);
                }
            });
            // Checked after all children are read, because QueryText is a child element; a logical
            // table with no QueryText, or an empty one, fails here.
            if (logicalTable != null && string.IsNullOrEmpty(logicalTable.QueryText))
            {
                throw new SerializationException(string.Format("The logical table '{0}' has no query text.", table.Name));
            }

            return table;
        }

        private static Column ReadColumn(LancerXmlReader reader)
        {
            string element = reader.CurrentNodeName;
            // DbColumnName and Type are required. The numeric attributes default to 0 and the
            // flags to false when absent; for example, a column without Size gets Size 0, which is
            // also the value the writer leaves out.
            var name = Required(reader, Names.DbColumnName);
            var type = TypeOf(Required(reader, Names.Type));
            LogicalColumn logicalColumn = null;
            var column = element == Names.LogicalColumn ? logicalColumn = new LogicalColumn(name, type, null) : new Column(name, type);
            column.FriendlyName = Attribute(reader, Names.FriendlyName);
            column.Description = Attribute(reader, Names.Description);
            column.Size = Number(reader, Names.Size);
            column.IsNullable = Boolean(reader, Names.Nullable);
            column.IsAutoIncrement = Boolean(reader, Names.AutoIncrement);
            column.IsLong = Boolean(reader, Names.Long);
            column.NumericPrecision = Number(reader, Names.Precision);
            column.NumericScale = Number(reader, Names.Scale);
            ReadChildren(reader, element, () =>
            {
                // Expression is accepted only when the element is a LogicalColumn; on a plain
                // Column it falls through to the error.
                if (reader.CurrentNodeName == Names.Expression && logicalColumn != null)
                {
                    logicalColumn.Expression = reader.ReadStringElement(Ns, Names.Expression);
                }
                else if (reader.CurrentNodeName == Names.Statistic)
                {
                    ReadStatistic(reader, column.StatisticalProperties);
                }
                else
                {
                    throw Unexpected(reader);
                }
            });
            return column;
        }

        private static Relation ReadRelation(LancerXmlReader reader, RelationalDataSourceView view)
        {
            string element = reader.CurrentNodeName;
            if (element != Names.Relation && element != Names.LogicalRelation)
            {
                throw Unexpected(reader);
            }

            var name = Required(reader, Names.Name);
            var description = Attribute(reader, Names.Description);
            // Both tables must already be in view.Tables. Column pairs resolve the source name in
            // the source table and the destination name in the destination table, so the two lists
            // stay aligned by index. A relation with no ColumnPair gets two empty lists.
            var sourceTable = FindTable(reader, view, Required(reader, Names.SourceTable));
            var destinationTable = FindTable(reader, view, Required(reader, Names.DestinationTable));
            var sources = new List<Column>();
            var destinations = new List<Column>();
            ReadChildren(reader, element, () =>
            {
                if (reader.CurrentNodeName != Names.ColumnPair)
                {
                    throw Unexpected(reader);
                }

                sources.Add(FindColumn(reader, sourceTable, Required(reader, Names.Source)));
                destinations.Add(FindColumn(reader, destinationTable, Required(reader, Names.Destination)));
                reader.Skip();
            });
            var relation = element == Names.LogicalRelation
                ? new LogicalRelation(name, sources, destinations)
                : new Relation(name, sources, destinations);
            relation.Description = description;
            return relation;
        }

        private static void ReadStatistic(LancerXmlReader reader, IDictionary<string, object> statistics)
        {
            // The indexer overwrites, so if a statistic name repeats, the last one wins. A
            // Statistic element without ValueType stores null.
            statistics[Required(reader, Names.Name)] = ReadValue(reader);
            reader.Skip();
        }

        /// <summary>
        /// Reads a value written as a TypeCode name and its invariant text; null when absent.
        /// </summary>
        private static object ReadValue(LancerXmlReader reader)
        {
            // Example: ValueType="UInt64" Value="3" parses to TypeCode.UInt64, and
            // Convert.ChangeType("3", ...) then gives 3 as a ulong.
            var typeName = Attribute(reader, Names.ValueType);
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            var typeCode = Enum<TypeCode>(typeName);
            // DBNull carries no Value attribute, so it returns before the text is read.
            if (typeCode == TypeCode.DBNull)
            {
                return DBNull.Value;
            }

            // A missing Value becomes the empty string. That gives "" for String, but for numeric
            // types it fails and is reported as a SerializationException below.
            var text = reader.ReadStringAttribute(Ns, Names.Value) ?? string.Empty;
            try
            {
                // DateTime is parsed with RoundtripKind so the Kind written by the writer's "o"
                // format is kept; every other type goes through Convert with invariant culture.
                // Only FormatException is wrapped, so text such as 300 for Byte surfaces as
                // Convert's OverflowException.
                return typeCode == TypeCode.DateTime
                    ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(text, typeCode, CultureInfo.InvariantCulture);
            }
            catch (FormatException ex)
            {
                throw new SerializationException(string.Format("The value '{0}' is not a valid {1}.", text, typeCode), ex);
            }
        }

        /// <summary>
        /// Only ColumnRef children are allowed; each one resolves its Name in the given table and
        /// is then skipped.
        /// </summary>
        private static Column ColumnRef(LancerXmlReader reader, Table table)
        {
            if (reader.CurrentNodeName != Names.ColumnRef)
            {
                throw Unexpected(reader);
            }

            var column = FindColumn(reader, table, Required(reader, Names.Name));
            reader.Skip();
            return column;
        }

        private static Table FindTable(LancerXmlReader reader, RelationalDataSourceView view, string name)
        {
            var table = view.Tables.Find(name);
            if (table == null)
            {
                // Carries the reader's line and position so the bad reference can be located in
                // the file.
                throw new SerializationException(string.Format("The data source view has no table '{0}'.", name)) { LineNumber = reader.LineNumber, LinePosition = reader.LinePosition };
            }

            return table;
        }

        private static Column FindColumn(LancerXmlReader reader, Table table, string name)
        {
            var column = table.Columns.Find(name);
            if (column == null)
            {
                throw new SerializationException(string.Format("The table '{0}' has no column '{1}'.", table.Name, name)) { LineNumber = reader.LineNumber, LinePosition = reader.LinePosition };
            }

            return column;
        }

        /// <summary>
        /// Enters the current element and calls readChild on each of its child elements.
        /// </summary>
        private static void ReadChildren(LancerXmlReader reader, string element, Action readChild)
        {
            // Each readChild callback consumes its child completely, through Skip,
            // ReadStringElement or a nested ReadChildren, so the next MoveToNextDescendant starts
            // from a sibling.
            Enter(reader, element);
            while (reader.MoveToNextDescendant())
            {
                readChild();
            }

            reader.ReadEndElement();
        }

        private static void Enter(LancerXmlReader reader, string element)
        {
            // Fails when the current start element is not the expected name in Ns.
            if (!reader.ReadStartElement(Ns, element))
            {
                throw Unexpected(reader);
            }
        }

        private static string Attribute(LancerXmlReader reader, string name)
        {
            return reader.ReadStringAttribute(Ns, name);
        }

        private static string Required(LancerXmlReader reader, string name)
        {
            var value = Attribute(reader, name);
            // Null and empty are treated alike, so an attribute written as DbTableName="" counts
            // as missing.
            if (string.IsNullOrEmpty(value))
            {
                throw new SerializationException(string.Format("The element '{0}' has no '{1}' attribute.", reader.CurrentNodeName, name)) { LineNumber = reader.LineNumber, LinePosition = reader.LinePosition };
            }

            return value;
        }

        private static bool Boolean(LancerXmlReader reader, string name)
        {
            var value = Attribute(reader, name);
            // Absent or empty means false. Other text goes to XmlConvert, which accepts true,
            // false, 1 and 0 and throws FormatException for anything else.
            return !string.IsNullOrEmpty(value) && System.Xml.XmlConvert.ToBoolean(value);
        }

        private static int Number(LancerXmlReader reader, string name)
        {
            var value = Attribute(reader, name);
            // Absent or empty means 0; other text must be an invariant-culture integer.
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static T Enum<T>(string value) where T : struct
        {
            T result;
            // TryParse also accepts numeric text, so IsDefined is what rejects a number such as
            // "99" that names no member.
            if (!System.Enum.TryParse(value, out result) || !System.Enum.IsDefined(typeof(T), result))
            {
                throw new SerializationException(string.Format("'{0}' is not a {1} value.", value, typeof(T).Name));
            }

            return result;
        }

        private static Type TypeOf(string name)
        {
            // With throwOnError false, an unresolvable name returns null and is reported here.
            // Core library types resolve from a full name such as System.Int32; others need the
            // assembly-qualified name that the writer emits.
            var type = Type.GetType(name, false);
            if (type == null)
            {
                throw new SerializationException(string.Format("The type '{0}' is unknown.", name));
            }

            return type;
        }

        /// <summary>
        /// Returned rather than thrown, so each caller can write throw and end its branch.
        /// </summary>
        private static SerializationException Unexpected(LancerXmlReader reader)
        {
            return new SerializationException(string.Format("Unexpected element '{0}' in the data source view.", reader.CurrentNodeName))
            {
                LineNumber = reader.LineNumber,
                LinePosition = reader.LinePosition
            };
        }
    }
}
