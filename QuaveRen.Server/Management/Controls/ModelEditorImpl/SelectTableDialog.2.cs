/*
 * A dialog that lets the user pick tables from the model's data source view, made of a Dialog
 * containing a CollectionEditor. Each provider request gets a new TableCollectionProvider over the
 * editing model's relational data source view. Its status bar shows only error states and serves
 * as Listener. RenderScript registers a client initialize call with the dialog and editor, then
 * serializes the client properties, where Listener appears as "StatusListener". Like the relation
 * dialog, it depends on the content template having run before rendering, since that is where the
 * editor is created.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    [ToolboxItem(false)]
    public class SelectTableDialog : ClientControl, IStatusProvider
    {
        private readonly ISemanticModelProvider _semanticModelProvider;
        private Dialog _dialog;
        private CollectionEditor _tableCollectionEditor;

        /// <summary>
        /// Throws at once on a null provider, so EditingModel can dereference it without a check.
        /// </summary>
        internal SelectTableDialog(ISemanticModelProvider semanticModelProvider)
        {
            if (semanticModelProvider == null)
            {
                throw new ArgumentNullException("semanticModelProvider");
            }
            _semanticModelProvider = semanticModelProvider;
        }

        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.SelectTableDialog.js";
            }
        }

        private SemanticModel EditingModel
        {
            get
            {
                return _semanticModelProvider.SemanticModel;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Close,
                Width = 800,
                Height = 600,
                Title = SR.SelectTableDialogTitle,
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
                    _tableCollectionEditor = new CollectionEditor();
                    // The cast through object throws InvalidCastException if the data source view
                    // is not relational; a new provider is made for each request.
                    _tableCollectionEditor.CollectionProviderRequested += (sender, args) => args.RequestedItem = new TableCollectionProvider((DataModel.RelationalProvider.Definition.RelationalDataSourceView)(object)EditingModel.DataSourceView);
                    x.Controls.Add(_tableCollectionEditor);
                })
            };
            Controls.Add(_dialog);
            // Only errors reach the status bar; other states sent to Listener are not shown.
            _dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error };
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();
            // The same call shape as in SelectRelationDialog, built with ToExpression helpers:
            // this.initialize(dialog, editor).
            var init = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _tableCollectionEditor.ToExpression());
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(init), true);
            // Runs after the initialize block is registered, sending properties marked with
            // ClientProperty, such as Listener, to the client object.
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

        /// <summary>
        /// Exposed to client script under the name "StatusListener".
        /// </summary>
        [ClientProperty("StatusListener")] 
        public IStatusListener Listener { get; set; }

    }
}
