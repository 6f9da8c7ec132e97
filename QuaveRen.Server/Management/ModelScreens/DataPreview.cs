/*
 * Turns a data reader into HTML tables for the previews: Columns lists each schema column with its
 * data type name, and Rows writes a header of field names followed by at most MaxRows rows. Every
 * name and value is HTML-encoded, and neither method disposes the reader.
 */
using System;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling.Data;
using SchemaColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	/// The previews of the entity and attribute editors: the columns a reader describes, or its
	/// first rows, as an HTML table.
	/// </summary>
	internal static class DataPreview
	{
		/// <summary>
		/// A 50-row sample shows its first 20 rows.
		/// </summary>
		private const int MaxRows = 20;

		public static string Columns(IDataReader reader)
		{
			var html = new StringBuilder("<table class='sw-preview'><tr><th>Column</th><th>Type</th></tr>");
			foreach (var column in reader.GetSchema().OfType<SchemaColumn>())
				html.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", InputOutputProcessor.HtmlEncode(column.Name), InputOutputProcessor.HtmlEncode(column.DataType == null ? "" : column.DataType.Name));
			return html.Append("</table>").ToString();
		}

		public static string Rows(IDataReader reader)
		{
			var html = new StringBuilder("<table class='sw-preview'><tr>");
			for (var i = 0; i < reader.FieldCount; i++)
				html.AppendFormat("<th>{0}</th>", InputOutputProcessor.HtmlEncode(reader.GetName(i)));
			html.Append("</tr>");
			for (var row = 0; row < MaxRows && reader.Read(); row++)
			{
				html.Append("<tr>");
				for (var i = 0; i < reader.FieldCount; i++)
				{
					var value = reader.GetValue(i);
					// null and DBNull both show as empty cells; other values are written with
					// Convert.ToString.
					html.AppendFormat("<td>{0}</td>", InputOutputProcessor.HtmlEncode(value == null || value is DBNull ? "" : Convert.ToString(value)));
				}
				html.Append("</tr>");
			}
			return html.Append("</table>").ToString();
		}
	}
}
