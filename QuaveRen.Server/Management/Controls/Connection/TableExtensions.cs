/*
 * Extension helpers that let the panels build Web Forms tables fluently. The row and cell creators
 * attach the new row or cell to its parent before returning it. Apply and AddAttribute return the
 * same control so calls can be chained, and WrapInput puts a control inside a one-cell table with
 * no padding or spacing.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls.Connection
{
	internal static class TableExtensions
	{
		public static TableRow CreateRow(this Table table)
		{
			var row = new TableRow();
			table.Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Each pair's Key is the column span and its Value is the cell content.
		/// </summary>
		public static TableRow CreateRow(this Table table, params System.Collections.Generic.KeyValuePair<int, Control>[] controls)
		{
			var row = new TableRow();
			foreach (var control in controls)
			{
				row.CreateCell(control.Value, control.Key);
			}
			table.Rows.Add(row);
			return row;
		}

		public static TableRow CreateRow(this Table table, params Control[] controls)
		{
			var row = new TableRow();
			foreach (var control in controls)
			{
				row.CreateCell(control);
			}
			table.Rows.Add(row);
			return row;
		}

		/// <summary>
		/// A null control gives an empty cell that still takes up its span.
		/// </summary>
		public static TableCell CreateCell(this TableRow row, Control control, int span)
		{
			var cell = new TableCell { ColumnSpan = span };
			if (control != null)
			{
				cell.Controls.Add(control);
			}
			row.Cells.Add(cell);
			return cell;
		}

		public static TableCell CreateCell(this TableRow row, Control control)
		{
			return CreateCell(row, control, 1);
		}

		/// <summary>
		/// Returns the same instance with its own type, so the call can sit inside a constructor
		/// expression.
		/// </summary>
		public static T AddAttribute<T>(this T control, string key, string value) where T : WebControl
		{
			control.Attributes.Add(key, value);
			return control;
		}

		/// <summary>
		/// Returns the control, with its own type, so that calls can be chained.
		/// </summary>
		public static T Apply<T>(this T control, Action<T> action) where T : WebControl
		{
			action(control);
			return control;
		}

		/// <summary>
		/// The wrapper table has zero padding and spacing, so it adds no gaps around the control.
		/// </summary>
		public static WebControl WrapInput(this Control control)
		{
			return new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				Rows =
					{
						new TableRow
						{
							Cells = { new TableCell { Controls = { control } } }
						}
					}
			};
		}
	}
}
