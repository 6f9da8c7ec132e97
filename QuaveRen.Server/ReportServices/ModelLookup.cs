/*
 * Answers a designer lookup query with the distinct combinations of values found for the
 * attributes it groups by. The model and the query are parsed from their serialized forms and the
 * query is bound to the model. Every grouping must be an attribute, all from one entity, and that
 * entity must be bound to a table of the model's relational data source view. The table's bound
 * columns are read, repeated rows are dropped, and one field per grouping comes back holding that
 * column's values in row order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.Server.Errors;
using QuaveRen.Server.ReportServices.Contracts;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The lookups of the designer: the distinct values of the attributes a model query groups by.
    /// The attributes must belong to one entity; its table is read through the model's data
    /// source view.
    /// </summary>
    internal static class ModelLookup
    {
        public static LookupData Execute(byte[] model, string query)
        {
            if (string.IsNullOrEmpty(query)) throw new ArgumentNullException("query");

            var semanticModel = new SemanticModelDefinition(new MemoryStream(model)).Model;
            SemanticQuery semanticQuery;
            using (var reader = XmlReader.Create(new StringReader(query)))
                semanticQuery = new SemanticQuerySerializationManager().Read(reader);
            // Binds the query to the parsed model before its hierarchies and groupings are
            // inspected below.
            semanticQuery.SetSemanticModel(semanticModel);

            var groupings = semanticQuery.Hierarchies.SelectMany(x => x.Groupings).ToArray();
            // A grouping without an expression, or whose node is not an attribute reference, maps
            // to null so the check below rejects it; attributes stays index-aligned with
            // groupings, which the field naming at the end relies on.
            var attributes = groupings.Select(x => x.Expression == null ? null : x.Expression.Node as AttributeReferenceNode)
                .Select(x => x == null ? null : x.Attribute).ToArray();
            if (attributes.Length == 0 || attributes.Any(x => x == null))
                throw new ArsException("InvalidLookupQuery", "A lookup query groups by attributes of the model only.");

            var entities = attributes.Select(x => x.Entity).Distinct().ToArray();
            // For example, two attributes of the same entity give one distinct entity and pass,
            // while attributes of two entities give two and are rejected.
            if (entities.Length != 1)
                throw new ArsException("InvalidLookupQuery", "The attributes of a lookup query belong to one entity.");

            var view = semanticModel.DataSourceView as RelationalDataSourceView;
            // The entity's binding name is looked up among the view's tables; a view that is not
            // relational, an unbound entity or an unknown table name all end in the error below.
            var table = view == null || entities[0].Binding == null ? null : view.Tables.Find(entities[0].Binding.Name);
            if (table == null)
                throw new ArsException("InvalidLookupQuery", string.Format("The entity '{0}' is not bound to a table.", entities[0].Name));
            // Columns follow the order of the attributes, so reader column i belongs to grouping
            // i.
            var columns = attributes.Select(x => GetColumn(table, x)).ToArray();

            var rows = new List<object[]>();
            var seen = new HashSet<string>();
            using (var reader = view.GetTableData(table, columns, GetDataBehavior.Sample, null))
            {
                while (reader.Read())
                {
                    var row = new object[columns.Length];
                    for (var i = 0; i < row.Length; i++)
                    {
                        var value = reader.GetValue(i);
                        row[i] = value is DBNull ? null : value;
                    }
                    // The row key joins invariant-culture strings with a control character;
                    // Convert.ToString turns null into an empty string, so (null, "a") and ("",
                    // "a") count as the same row and only the first is kept.
                    if (seen.Add(string.Join("\u0001", row.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)))))
                        rows.Add(row);
                }
            }

            // RecordCount is the number of distinct rows; every field gets exactly that many
            // values, one per row, so the fields are parallel lists.
            var data = new LookupData { RecordCount = rows.Count, Fields = new LookupField[columns.Length] };
            for (var i = 0; i < columns.Length; i++)
            {
                // A grouping without a name falls back to the attribute's name.
                data.Fields[i] = new LookupField { Name = groupings[i].Name ?? attributes[i].Name };
                data.Fields[i].Values.AddRange(rows.Select(x => x[i]));
            }
            return data;
        }

        private static Column GetColumn(Table table, Attribute attribute)
        {
            // A missing attribute binding, or a binding name that is not a column of the table,
            // raises the lookup error naming both.
            var column = attribute.Binding == null ? null : table.Columns.Find(attribute.Binding.Name);
            if (column == null)
                throw new ArsException("InvalidLookupQuery", string.Format("The attribute '{0}' is not bound to a column of '{1}'.", attribute.Name, table.Name));
            return column;
        }
    }
}
