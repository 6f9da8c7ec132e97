/*
 * A Panel that builds a table-style dialog during OnInit. The table has a title row, a subtitle
 * row, a content row from the subclass's CreateContent and an empty footer row, each between left
 * and right border cells. Title and Message live in view state and are copied into the literals at
 * PreRender. A DialogWidth set before the table exists is held and applied once layout finishes.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	public abstract class InlineDialogBase : Panel, INamingContainer
	{
		private static class Css
		{
			public const string MainClass = "sw-inlinedialog";
			public const string TitleRowClass = "sw-inlinedialog-title";
			public const string SubTitleRowClass = "sw-inlinedialog-subtitle";
			public const string FooterRowClass = "sw-inlinedialog-footer";
			public const string LeftBorderClass = "sw-inlinedialog-table-left";
			public const string RightBorderClass = "sw-inlinedialog-table-right";
		}
		
		private static class ViewStateKey
		{
			public const string Title = "Title";
			public const string Message = "Message";
		}

		/// <summary>
		/// These stay null until OnInit runs LayoutControls; OnPreRender depends on that order.
		/// </summary>
		private LiteralControl _title;
		private LiteralControl _subtitle;
		private Table _table;
		private Unit _dialogWidth = Unit.Empty;

		public string Title
		{
			get { return (string)ViewState[ViewStateKey.Title]; }
			set { ViewState[ViewStateKey.Title] = value; }
		}

		protected string Message
		{
			get { return (string)ViewState[ViewStateKey.Message]; }
			set { ViewState[ViewStateKey.Message] = value; }
		}

		/// <summary>
		/// Gets or sets dialog width.
		/// </summary>
		/// <value>Width of the dialog.</value>
		public Unit DialogWidth
		{
			// Before layout this returns the buffered width. After layout it reads the table style
			// only if one already exists, so a read does not create a style.
			get
			{
				if (_table == null)
					return _dialogWidth;

				return _table.ControlStyleCreated ? _table.ControlStyle.Width : Unit.Empty;
			}
			set
			{
				if (_table == null)
				{
					_dialogWidth = value;
					return;
				}

				_table.ControlStyle.Width = value;
			}
		}

		/// <summary>
		/// Lays out the dialog's child controls on initialization.
		/// </summary>
		protected override void OnInit(System.EventArgs e)
		{
			base.OnInit(e);
			LayoutControls();
		}

		/// <summary>
		/// Called before ASP.NET will render the Control.
		/// </summary>
		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
			// Message is shown in the subtitle row.
			_subtitle.Text = Message;
			_title.Text = Title;
		}

		protected abstract Control CreateContent();

		private void LayoutControls()
		{
			_table = CreateTable();
			_table.Rows.Add(CreateHeaderRow());
			_table.Rows.Add(CreateSubHeaderRow());

			// Custom content.
			TableCell contentCell;
			TableRow contentRow = CreateContentRow(out contentCell);
			contentCell.Controls.Add(CreateContent());
			_table.Rows.Add(contentRow);

			_table.Rows.Add(CreateFooterRow());

			// Now that _table exists, the setter applies the buffered width to the table style.
			if (_dialogWidth != Unit.Empty)
			{
				DialogWidth = _dialogWidth;
			}

			// The table is added to the panel only after all rows are built.
			Controls.Add(_table);
		}

		private static Table CreateTable()
		{
			return new Table
				{
					CellPadding = 0,
					CellSpacing = 0,
					CssClass = Css.MainClass
				};
		}

		private TableRow CreateHeaderRow()
		{
			_title = new LiteralControl();
			var row = CreateRow(_title);
			row.CssClass = Css.TitleRowClass;

			return row;
		}

		private TableRow CreateSubHeaderRow()
		{
			_subtitle = new LiteralControl();
			var row = CreateRow(_subtitle);
			row.CssClass = Css.SubTitleRowClass;

			return row;
		}

		private static TableRow CreateFooterRow()
		{
			var row = CreateRow(new LiteralControl());
			row.CssClass = Css.FooterRowClass;

			return row;
		}

		private static TableRow CreateContentRow(out TableCell contentCell)
		{
			contentCell = new TableCell();
			return CreateRow(contentCell);
		}

		/// <summary>
		/// The TableCell argument binds to the params overload, since an exact match is better than
		/// a conversion to Control, so this call does not recurse.
		/// </summary>
		private static TableRow CreateRow(Control control)
		{
			var contentCell = new TableCell();
			contentCell.Controls.Add(control);

			return CreateRow(contentCell);
		}

		/// <summary>
		/// Every row gets a left border cell, then the given cells, then a right border cell.
		/// </summary>
		private static TableRow CreateRow(params TableCell[] cells)
		{
			var row = new TableRow
				{
					Cells =
						{
							new TableCell
								{
									CssClass = Css.LeftBorderClass
								}
						}
				};

			row.Cells.AddRange(cells);
			row.Cells.Add(new TableCell
				{
					CssClass = Css.RightBorderClass
				});

			return row;
		}
	}
}
