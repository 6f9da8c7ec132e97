/*
 * Server-side yes/no confirmation dialog. On init it builds an inner Dialog with Yes and No
 * buttons that call handlers on this control's client instance, plus a hint panel holding an empty
 * label. On render it registers a script that initializes the client instance with the inner
 * dialog's instance name.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
  /// <summary> 
  /// The control represents a confirmation dialog.
  /// </summary>
  [ToolboxItem(false)]
  internal sealed class ConfirmationDialog : ClientControl
  {
    #region Constants

    /// <summary>
    /// The doubled braces are literal braces, so argument {4} becomes a callback function body.
    /// Arguments {1} to {3} land inside single quotes exactly as given.
    /// </summary>
    public const string ShowDialogCommand = "javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});";

    #endregion

    #region Members

    private Dialog _dialog;
    private Unit _width = 300;
    private Unit _height = 140;

    #endregion

    #region Properties

    public override Unit Width
    {
      get { return _width; }
      set
      {
        _width = value;
        UpdateSize();
      }
    }

    public override Unit Height
    {
      get { return _height; }
      set
      {
        _height = value;
        UpdateSize();
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// A size set before OnInit stays in the fields and is copied into the dialog when it is
    /// created. After that, each setter pushes the new size straight to the dialog.
    /// </summary>
    private void UpdateSize()
    {
      if (_dialog == null)
        return;

      _dialog.Width = _width;
      _dialog.Height = _height;
    }

    #endregion

    #region ClientControl

    protected override string ResourceScript
    {
      get { return "QuaveRen.Server.Management.Resources.Scripts.ConfirmationDialog.js"; }
    }

    #endregion

    #region ClientControl members

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);

      _dialog = new Dialog
      {
        ID = "_dialog",
        ShowStatusBar = false,
        ShowCloseButton = false,
        Width = _width,
        Height = _height,
        Title = SR.ConfirmationDialog_Title,
        Buttons =
        {
          new DialogButton
          {
            Name = SR.DialogButton_Yes,
            CustomId = "_yesButton",
            Handler = InstanceName + "._onYesButtonClick()"
          },
          new DialogButton
          {
            Name = SR.DialogButton_No,
            CustomId = "_noButton",
            Handler = InstanceName + "._onNoButtonClick()"
          }
        },
        Content = new Template(x =>
        {
          var panel = new Panel { CssClass = "sw-confirmation-dialog-hint" };
          panel.Controls.Add(new Label());
          x.Controls.Add(panel);
        })
      };

      Controls.Add(_dialog);
    }

    protected override void RenderScript()
    {
      base.RenderScript();

      var instance = new Const { Value = InstanceName };
      var script = new MethodInvoke(instance, "initialize")
      {
        Parameters = { new Const() { Value = _dialog.InstanceName } }
      };

      // The key includes InstanceName, so each instance registers its own initialize call, and
      // only once per page.
      Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(script), true);
    }

    #endregion
  }
}
