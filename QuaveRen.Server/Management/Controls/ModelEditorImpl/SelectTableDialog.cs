/*
 * Builds a server control that shows an 800 by 600 dialog listing the tables of the edited model's
 * relational data source view in a collection editor. OnInit creates the dialog, the editor and
 * the status bar wiring. RenderScript then emits a client call that hands the dialog and editor to
 * the script instance, and it serializes the client properties, including the status listener.
 */
using System;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    [System.ComponentModel.ToolboxItem(false)]
    public class SelectTableDialog : ClientControl, IStatusProvider
    {
        private readonly ISemanticModelProvider _semanticModelProvider;
        private Dialog _dialog;
        private CollectionEditor _tableCollectionEditor;

        internal SelectTableDialog(ISemanticModelProvider semanticModelProvider)
        {
            if (semanticModelProvider == null)
                throw new ArgumentNullException(nameof(semanticModelProvider));

            _semanticModelProvider = semanticModelProvider;
        }

        protected override string ResourceScript => "QuaveRen.Server.Management.Resources.Scripts.SelectTableDialog.js";

        /// <summary>
        /// The model is read from the provider on every access, so a model replaced after
        /// construction is still picked up.
        /// </summary>
        private SemanticModel EditingModel => _semanticModelProvider.SemanticModel;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Close,
                Width = Unit.Pixel(800),
                Height = Unit.Pixel(600),
                Title = SR.SelectTableDialogTitle,
                Buttons =
                {
                    new DialogButton
                    {
                        // The OK button runs the client-side onOkButtonClick of this instance,
                        // defined in the embedded SelectTableDialog.js resource.
                        Name = SR.DialogButton_Ok,
                        Handler = $"{InstanceName}.onOkButtonClick()"
                    }
                },
                Content = new Template(
                    x =>
                    {
                        // The editor is assigned only when the Content template runs. RenderScript
                        // dereferences it, so the template must have been instantiated before
                        // rendering.
                        _tableCollectionEditor = new CollectionEditor();
                        _tableCollectionEditor.CollectionProviderRequested += (sender, args) =>
                        {
                            // The explicit cast throws InvalidCastException if the data source
                            // view is not a RelationalDataSourceView.
                            args.RequestedItem = new TableCollectionProvider((RelationalDataSourceView)EditingModel.DataSourceView);
                        };

                        x.Controls.Add(_tableCollectionEditor);
                    })
            };

            Controls.Add(_dialog);

            // Only error states become visible in the status bar.
            _dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error };
            // The status bar becomes the listener that is sent to the client under the name
            // StatusListener.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            var statement = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _tableCollectionEditor.ToExpression());

            // The key includes InstanceName, so each instance on a page registers its own
            // initialize block.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), $"{InstanceName}_initialize", ScriptWriter.Write(statement), addScriptTags: true);
            ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }
    }
}
