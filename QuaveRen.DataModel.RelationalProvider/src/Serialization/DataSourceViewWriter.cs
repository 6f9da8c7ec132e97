/*
 * Writes a RelationalDataSourceView as the XML that the reader parses. The root attributes come
 * first, then the DataSources, Tables and Relations sections in that order. This puts tables ahead
 * of the relations that name them and, inside each table, columns ahead of the constraints that
 * refer to them. Zero numbers and false flags are left out, and the reader turns those absent
 * attributes back into 0 and false. Parameter defaults and statistics are encoded by WriteValue as
 * a TypeCode name plus invariant text, which ReadValue reverses. WriteBinding writes a single
 * binding element for ReadBinding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.RelationalProvider.Serialization
{
    /// <summary>
    /// Writes a relational data source view as the DataSourceView element of a semantic model
    /// file (namespace <see cref="XmlNamespace.DataSourceViewNamespace"/>):
    /// <code>
    /// &lt;DataSourceView Provider="..." Name="..."&gt;
    ///   &lt;DataSources&gt;&lt;DataSource Name="" Provider="SQLITE"&gt;&lt;ConnectionString&gt;...&lt;/ConnectionString&gt;&lt;/DataSource&gt;&lt;/DataSources&gt;
    ///   &lt;Tables&gt;
    ///     &lt;Table Type="Table" DataSource="" DbTableName="" DbSchemaName=""&gt;
    ///       &lt;Column DbColumnName="" Type="System.Int32" .../&gt; &lt;LogicalColumn ...&gt;&lt;Expression/&gt;&lt;/LogicalColumn&gt;
    ///       &lt;UniqueConstraint Name="" PrimaryKey="true"&gt;&lt;ColumnRef Name=""/&gt;&lt;/UniqueConstraint&gt;
    ///       &lt;ForeignKeyConstraint Name="" ReferencedSchema="" ReferencedTable=""&gt;&lt;ColumnRef Name="" ReferencedName=""/&gt;&lt;/ForeignKeyConstraint&gt;
    ///       &lt;Statistic Name="RowCount" Type="UInt64" Value="3"/&gt;
    ///     &lt;/Table&gt;
    ///     &lt;LogicalTable ...&gt;&lt;QueryText/&gt;...&lt;/LogicalTable&gt; &lt;StoredProcedureTable ...&gt;&lt;Parameter .../&gt;...&lt;/StoredProcedureTable&gt;
    ///   &lt;/Tables&gt;
    ///   &lt;Relations&gt;&lt;Relation Name="" SourceTable="" DestinationTable=""&gt;&lt;ColumnPair Source="" Destination=""/&gt;&lt;/Relation&gt;&lt;/Relations&gt;
    /// &lt;/DataSourceView&gt;
    /// </code>
    /// </summary>
    internal sealed class DataSourceViewWriter : IDataSourceViewWriter
    {
        /// <summary>
        /// Every element and attribute is written in the namespace the reader looks for.
        /// </summary>
        private static readonly XmlNamespace Ns = XmlNamespace.DataSourceViewNamespace;

        public void Write(DataSourceView dataSourceView, LancerXmlWriter writer)
        {
            // Only relational views can be written; a null view or another view type throws, and
            // the message shows "null" or the type name.
            var view = dataSourceView as RelationalDataSourceView;
            if (view == null)
            {
                throw new SerializationException(string.Format("The data source view of type {0} is not relational.", dataSourceView == null ? "null" : dataSourceView.GetType().ToString()));
            }

            writer.WriteStartElement(Ns, Names.DataSourceView);
            writer.WriteAttribute(Ns, Names.Provider, view.Provider);
            writer.WriteAttributeIfNotDefault(Ns, Names.Name, view.Name);
            writer.WriteAttributeIfNotDefault(Ns, Names.Description, view.Description);
            writer.WriteAttributeIfNotDefault(Ns, Names.SchemaVersion, view.SchemaVersion);

            // Each data source writes its connection string as a child element, and only when it
            // is not the default; that is the only child the reader accepts there.
            writer.WriteStartElement(Ns, Names.DataSources);
            foreach (var dataSource in view.DataSources)
            {
                writer.WriteStartElement(Ns, Names.DataSource);
                writer.WriteAttributeIfNotDefault(Ns, Names.Name, dataSource.Name);
                writer.WriteAttributeIfNotDefault(Ns, Names.Provider, dataSource.Provider);
                writer.WriteAttributeIfNotDefault(Ns, Names.Description, dataSource.Description);
                writer.WriteElementIfNotDefault(Ns, Names.ConnectionString, dataSource.ConnectionString);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // Tables go before Relations because the reader resolves a relation's table names
            // against the tables it has already read.
            writer.WriteStartElement(Ns, Names.Tables);
            foreach (var table in view.Tables)
            {
                WriteTable(table, writer);
            }

            writer.WriteEndElement();

            writer.WriteStartElement(Ns, Names.Relations);
            foreach (var relation in view.Relations)
            {
                // The element name records whether this is a LogicalRelation, and the reader picks
                // the class from it.
                writer.WriteStartElement(Ns, relation is LogicalRelation ? Names.LogicalRelation : Names.Relation);
                writer.WriteAttribute(Ns, Names.Name, relation.Name);
                writer.WriteAttributeIfNotDefault(Ns, Names.Description, relation.Description);
                // Tables are referenced by Name, the string the reader passes to view.Tables.Find.
                writer.WriteAttribute(Ns, Names.SourceTable, relation.SourceTable.Name);
                writer.WriteAttribute(Ns, Names.DestinationTable, relation.DestinationTable.Name);
                // Writes one ColumnPair per source column and indexes DestinationColumns in
                // parallel, so that list must have at least as many entries.
                for (int i = 0; i < relation.SourceColumns.Count; i++)
                {
                    writer.WriteStartElement(Ns, Names.ColumnPair);
                    writer.WriteAttribute(Ns, Names.Source, relation.SourceColumns[i].Name);
                    writer.WriteAttribute(Ns, Names.Destination, relation.DestinationColumns[i].Name);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // Closes Relations and then DataSourceView.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a binding as an element named after its type with a Name attribute (and the
        /// RelationEnd of a relation binding).
        /// </summary>
        public void WriteBinding(Binding binding, LancerXmlWriter writer)
        {
            if (binding == null)
            {
                throw new ArgumentNullException("binding");
            }

            // The element name is the binding's Type enum text (Table, Column or Relation), which
            // ReadBinding switches on; a null Name is written as an empty string.
            writer.WriteStartElement(Ns, binding.Type.ToString());
            writer.WriteAttribute(Ns, Names.Name, binding.Name ?? string.Empty);
            var relationBinding = binding as RelationBinding;
            if (relationBinding != null)
            {
                writer.WriteAttribute(Ns, Names.RelationEnd, relationBinding.RelationEnd.ToString());
            }

            writer.WriteEndElement();
        }

        private static void WriteTable(Table table, LancerXmlWriter writer)
        {
            var logicalTable = table as LogicalTable;
            var procedure = table as StoredProcedureTable;
            // The element name follows the runtime class. Only a plain Table gets a Type
            // attribute, and the reader requires it only there.
            writer.WriteStartElement(Ns, logicalTable != null ? Names.LogicalTable : procedure != null ? Names.StoredProcedureTable : Names.Table);
            if (logicalTable == null && procedure == null)
            {
                writer.WriteAttribute(Ns, Names.Type, table.Type.ToString());
            }

            writer.WriteAttributeIfNotDefault(Ns, Names.DataSource, table.DataSource);
            writer.WriteAttribute(Ns, Names.DbTableName, table.DbTableName);
            writer.WriteAttributeIfNotDefault(Ns, Names.DbSchemaName, table.DbSchemaName);
            // FriendlyName is written only when it differs from DbTableName; for example,
            // DbTableName "Orders" with FriendlyName "Orders" writes no FriendlyName.
            if (table.FriendlyName != table.DbTableName)
            {
                writer.WriteAttribute(Ns, Names.FriendlyName, table.FriendlyName);
            }

            writer.WriteAttributeIfNotDefault(Ns, Names.Description, table.Description);
            if (logicalTable != null)
            {
                // QueryText is always written for a logical table; the reader rejects one whose
                // query text is missing or empty.
                writer.WriteElement(Ns, Names.QueryText, logicalTable.QueryText);
            }

            if (procedure != null)
            {
                foreach (var parameter in procedure.Parameters)
                {
                    writer.WriteStartElement(Ns, Names.Parameter);
                    writer.WriteAttribute(Ns, Names.Name, parameter.Name);
                    writer.WriteAttribute(Ns, Names.Type, TypeName(parameter.DataType));
                    writer.WriteAttribute(Ns, Names.Mode, parameter.Mode.ToString());
                    writer.WriteAttributeIfNotDefault(Ns, Names.NativeType, parameter.NativeType);
                    // A null default writes no ValueType, and the reader turns that back into
                    // null.
                    WriteValue(writer, parameter.DefaultValue);
                    writer.WriteEndElement();
                }
            }

            // Columns come before constraints because the reader resolves each ColumnRef against
            // the columns already added to the table.
            foreach (var column in table.Columns)
            {
                WriteColumn(column, writer);
            }

            // All unique constraints are written before all foreign keys; the reader adds both
            // kinds to the same Constraints collection. PrimaryKey is always written as the
            // literal true or false.
            foreach (var constraint in table.UniqueConstraints)
            {
                writer.WriteStartElement(Ns, Names.UniqueConstraint);
                writer.WriteAttributeIfNotDefault(Ns, Names.Name, constraint.DbConstraintName);
                writer.WriteAttribute(Ns, Names.PrimaryKey, constraint.IsPrimaryKey ? "true" : "false");
                foreach (var column in constraint.Columns)
                {
                    writer.WriteStartElement(Ns, Names.ColumnRef);
                    writer.WriteAttribute(Ns, Names.Name, column.Name);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            foreach (var constraint in table.ForeignKeyConstraints)
            {
                writer.WriteStartElement(Ns, Names.ForeignKeyConstraint);
                writer.WriteAttributeIfNotDefault(Ns, Names.Name, constraint.DbConstraintName);
                writer.WriteAttributeIfNotDefault(Ns, Names.ReferencedSchema, constraint.ReferencedTable.SchemaName);
                writer.WriteAttribute(Ns, Names.ReferencedTable, constraint.ReferencedTable.TableName);
                // Columns and ReferencedColumns are paired by index, giving one ColumnRef per
                // local column with its referenced name; ReferencedColumns must have at least as
                // many entries.
                for (int i = 0; i < constraint.Columns.Count; i++)
                {
                    writer.WriteStartElement(Ns, Names.ColumnRef);
                    writer.WriteAttribute(Ns, Names.Name, constraint.Columns[i].Name);
                    writer.WriteAttribute(Ns, Names.ReferencedName, constraint.ReferencedColumns[i]);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // Statistics come last among the table's children, after columns and constraints.
            WriteStatistics(writer, table.StatisticalProperties);
            writer.WriteEndElement();
        }

        private static void WriteColumn(Column column, LancerXmlWriter writer)
        {
            var logicalColumn = column as LogicalColumn;
            writer.WriteStartElement(Ns, logicalColumn != null ? Names.LogicalColumn : Names.Column);
            writer.WriteAttribute(Ns, Names.DbColumnName, column.DbColumnName);
            writer.WriteAttribute(Ns, Names.Type, TypeName(column.Type));
            if (column.FriendlyName != column.DbColumnName)
            {
                writer.WriteAttribute(Ns, Names.FriendlyName, column.FriendlyName);
            }

            writer.WriteAttributeIfNotDefault(Ns, Names.Description, column.Description);
            WriteNumber(writer, Names.Size, column.Size);
            // Nullable is always written, while AutoIncrement and Long appear only when true; the
            // reader treats an absent flag as false.
            writer.WriteAttribute(Ns, Names.Nullable, column.IsNullable ? "true" : "false");
            if (column.IsAutoIncrement)
            {
                writer.WriteAttribute(Ns, Names.AutoIncrement, "true");
            }

            if (column.IsLong)
            {
                writer.WriteAttribute(Ns, Names.Long, "true");
            }

            WriteNumber(writer, Names.Precision, column.NumericPrecision);
            WriteNumber(writer, Names.Scale, column.NumericScale);
            if (logicalColumn != null)
            {
                // Expression is written only for logical columns, the only element on which the
                // reader accepts it.
                writer.WriteElement(Ns, Names.Expression, logicalColumn.Expression);
            }

            WriteStatistics(writer, column.StatisticalProperties);
            writer.WriteEndElement();
        }

        private static void WriteStatistics(LancerXmlWriter writer, IDictionary<string, object> statistics)
        {
            // Null-valued statistics are skipped entirely, so no Statistic element without a value
            // is written.
            foreach (var statistic in statistics.Where(x => x.Value != null))
            {
                writer.WriteStartElement(Ns, Names.Statistic);
                writer.WriteAttribute(Ns, Names.Name, statistic.Key);
                WriteValue(writer, statistic.Value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a simple value as its TypeCode name and invariant text; nothing for null.
        /// </summary>
        private static void WriteValue(LancerXmlWriter writer, object value)
        {
            if (value == null)
            {
                return;
            }

            // Values that are not IConvertible report TypeCode.Object and cannot be written; a
            // Guid, for example, throws here.
            var typeCode = Convert.GetTypeCode(value);
            if (typeCode == TypeCode.Object)
            {
                throw new SerializationException(string.Format("A value of type {0} cannot be written.", value.GetType()));
            }

            writer.WriteAttribute(Ns, Names.ValueType, typeCode.ToString());
            // DateTime uses the round-trip "o" format, which the reader parses with RoundtripKind.
            // DBNull writes only its type name and no Value.
            if (typeCode == TypeCode.DateTime)
            {
                writer.WriteAttribute(Ns, Names.Value, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            }
            else if (typeCode != TypeCode.DBNull)
            {
                // Double and Single use "R" so the text parses back to the same value; for
                // example, 0.1 stays 0.1. Other types use invariant Convert.ToString, so true
                // becomes "True", which ChangeType reads back as a Boolean.
                writer.WriteAttribute(Ns, Names.Value, typeCode == TypeCode.Double ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
                    : typeCode == TypeCode.Single ? ((float)value).ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Zero is left out because the reader's Number maps an absent attribute back to 0;
        /// negative values are written as they are.
        /// </summary>
        private static void WriteNumber(LancerXmlWriter writer, string name, int value)
        {
            if (value != 0)
            {
                writer.WriteAttribute(Ns, name, value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The full name of a type of the core library, else its assembly-qualified name.
        /// </summary>
        internal static string TypeName(Type type)
        {
            // A null type is written as System.Object.
            if (type == null)
            {
                type = typeof(object);
            }

            // Core library types are written by full name, for example typeof(int) as
            // System.Int32. All others get the assembly-qualified name so the reader's
            // Type.GetType can load them.
            return type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName;
        }
    }
}
