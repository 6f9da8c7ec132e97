/*
 * Inline dialog that lays out a full-width table of three rows: a hidden status bar, the wrapped
 * templated control, and a button. A click on a valid page raises ActionEvent and then redirects
 * to CompleteUrl. An exception thrown there is shown in the status bar as an error instead.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
  public class InlineDialog : InlineDialogBase
  {
    #region Events

    public event EventHandler ActionEvent;

    #endregion

    #region Members

    private readonly TemplatedControl _control;

    private Table _table;

    private StatusBar _statusBar;

    private const string CompleteUrlState = "CompleteUrl";
    private const string CreateLicenseButtonTextState = "CreateLicenseButtonText";

    #endregion

    #region Constructors

    public InlineDialog(TemplatedControl control)
    {
      _control = control;
    }
    #endregion
    #region Properties

    public string CreateLicenseButtonText
    {
      get { return (string)ViewState[CreateLicenseButtonTextState]; }
      set { ViewState[CreateLicenseButtonTextState] = value; }
    }

    public string CompleteUrl
    {
      get { return (string)ViewState[CompleteUrlState]; }
      set { ViewState[CompleteUrlState] = value; }
    }

    #endregion

    #region Methods

    protected override void OnInit(EventArgs e)
    {
      // The status bar is created before base initialization so that _statusBar is not null
      // whenever CreateContent puts it in the first table row.
      CreateControls();
      base.OnInit(e);
    }

    protected override Control CreateContent()
    {
      var result = new Panel();

      _table = new Table() { Width = new Unit(100, UnitType.Percentage) };
      // Adds a status bar
      _table.Rows.Add(CreateRow(_statusBar));
      // Adds the control to the control table.
      _table.Rows.Add(CreateRow(_control));
      // Adds the button
      _table.Rows.Add(CreateControlRow(CreateLicenseButtonText, OnButtonClick));

      result.Controls.Add(_table);
      return result;
    }

    private void RaiseActionEvent()
    {
      ActionEvent?.Invoke(this, EventArgs.Empty);
    }

    private void OnButtonClick(object sender, EventArgs e)
    {
      // Nothing happens unless page validation passed, so validators inside the wrapped control
      // can block the action.
      if (Page != null && Page.IsValid)
      {
        try
        {
          RaiseActionEvent();
          Page.Response.Redirect(CompleteUrl);
        }
        catch (Exception ex)
        {
          _statusBar.State = StatusListenerState.Error;
          _statusBar.Message = ex.Message;
        }

        // The status bar stays hidden unless a message was set.
        if (!string.IsNullOrEmpty(_statusBar.Message))
        {
          _statusBar.Visible = true;
        }
      }
    }

    private static TableRow CreateControlRow(string label, EventHandler handler)
    {
      var ct = new TableCell { CssClass = Css.ControlRowClass };

      var btn = new Button { Text = label };
      btn.Click += handler;
      ct.Controls.Add(btn);

      // The empty second cell gives the button row two cells, while the other rows have one.
      return CreateRow(ct, new TableCell());
    }

    private static TableRow CreateRow(Control control)
    {
      var cell = new TableCell();
      cell.Controls.Add(control);
      return CreateRow(cell);
    }

    private static TableRow CreateRow(params TableCell[] cells)
    {
      var row = new TableRow();
      row.Cells.AddRange(cells);
      return row;
    }

    private void CreateControls()
    {
      _statusBar = new StatusBar { Visible = false };
    }

    #endregion

    #region Css

    private static class Css
    {
      public const string ControlRowClass = "sw-configuration-control-row";
    }

    #endregion
  }
}
