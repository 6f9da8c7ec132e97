/*
 * Server control that renders a dialog for choosing relations of a model entity, with a
 * CollectionEditor as its content. OnInit builds the dialog with an OK button that calls the
 * client object's onOkButtonClick, and it makes the dialog's status bar the Listener. When the
 * editor asks for a collection, the requested key is read as the Guid of an entity in the model
 * being edited. RenderScript then registers a client call to initialize, passing the dialog and
 * editor instance names.
 */
using System;
using System.ComponentModel;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using System.Web.UI.WebControls;
namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  [ToolboxItem(false)]
  public class SelectRelationDialog : ClientControl, IStatusProvider
  {
    private Dialog _dialog;
    private CollectionEditor _relationCollectionEditor;
    private readonly ISemanticModelProvider _semanticModelProvider;

    #region ClientControl

    protected override String ResourceScript
    {
      get { return "QuaveRen.Server.Management.Resources.Scripts.SelectRelationDialog.js"; }
    }

    #endregion ClientControl

    private SemanticModel EditingModel
    {
      get { return _semanticModelProvider.SemanticModel; }
    }

    #region Constructors
    internal SelectRelationDialog(ISemanticModelProvider semanticModelProvider)
    {
      if (semanticModelProvider == null)
        throw new ArgumentNullException("semanticModelProvider");
      _semanticModelProvider = semanticModelProvider;
    }

    #endregion Constructors

    #region Page Life Cycle

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      _dialog = new Dialog
      {
        ShowStatusBar = true,
        ShowCloseButton = true,
        CloseButtonTitle = SR.DialogButton_Close,
        Width = Unit.Pixel(750),
        Height = Unit.Pixel(500),
        Title = SR.SelectRelationDialogTitle,
        Buttons =
            {
              new DialogButton
              {
                Name = SR.DialogButton_Ok,
                Handler = InstanceName + ".onOkButtonClick()"
              }
            },
        Content = new Template(x =>
        {
          // Created inside the template, so the field stays null until the template has run;
          // RenderScript reads its InstanceName and needs it set by then.
          _relationCollectionEditor = new CollectionEditor();
          _relationCollectionEditor.CollectionProviderRequested += (sender, args) =>
          {
            // args.Key must be a Guid string, or the Guid constructor throws before any lookup.
            var source = EditingModel.FindItem<Entity>(new Guid(args.Key));
            args.RequestedItem = new RelationCollectionProvider(source);
          };
          x.Controls.Add(_relationCollectionEditor);
        })
      };
      Controls.Add(_dialog);
      Listener = _dialog.StatusBar;
    }

    protected override void RenderScript()
    {
      base.RenderScript();
      var expression = new MethodInvoke(new Const {Value = InstanceName}, "initialize")
      {
        Parameters =
          {
            new Const {Value = _dialog.InstanceName},
            new Const {Value = _relationCollectionEditor.InstanceName}
          }
      };
      // Keyed by control type and instance name, so each dialog registers its initialize call once
      // per page and several dialogs do not replace each other's script.
      Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(expression), true);
    }

    #endregion Page Life Cycle

    public IStatusListener Listener { get; set; }
  }
}
