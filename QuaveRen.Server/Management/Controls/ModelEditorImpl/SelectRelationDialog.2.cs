/*
 * A dialog that lets the user pick relations, made of a Dialog whose content is a
 * CollectionEditor. Its single OK button calls the client object's onOkButtonClick. The editor
 * asks for a collection provider by key; the key is parsed as a Guid, and the entity with that id
 * in the current semantic model feeds a RelationCollectionProvider. RenderScript calls the
 * client-side initialize with the dialog's and editor's instance names. It reads
 * _relationCollectionEditor, which is set only when the dialog instantiates its content template,
 * so it relies on that having happened before rendering. The dialog's status bar serves as this
 * control's status listener.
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
    public class SelectRelationDialog : ClientControl, IStatusProvider
    {
        /// <summary>
        /// Created in OnInit, added as the only child and read again in RenderScript.
        /// </summary>
        private Dialog _dialog;
        /// <summary>
        /// Assigned inside the content template delegate, not in OnInit itself.
        /// </summary>
        private CollectionEditor _relationCollectionEditor;
        private readonly ISemanticModelProvider _semanticModelProvider;
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.SelectRelationDialog.js";
            }
        }

        private SemanticModel EditingModel
        {
            get
            {
                return _semanticModelProvider.SemanticModel;
            }
        }

        /// <summary>
        /// The provider is kept rather than the model, so EditingModel always reads the provider's
        /// current model.
        /// </summary>
        internal SelectRelationDialog(ISemanticModelProvider semanticModelProvider)
        {
            if (semanticModelProvider == null)
            {
                throw new ArgumentNullException("semanticModelProvider");
            }
            _semanticModelProvider = semanticModelProvider;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The dialog is built on every init, so the client handler names below must match the
            // instance name given at that time.
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Close,
                Width = 750,
                Height = 500,
                Title = SR.SelectRelationDialogTitle,
                Buttons = 
                {
                    new DialogButton
                    {
                        // The handler text is client script, for example
                        // "relDlg.onOkButtonClick()" when InstanceName is "relDlg".
                        Name = SR.DialogButton_Ok,
                        Handler = InstanceName + ".onOkButtonClick()"
                    }
                },
                Content = new Template(x =>
                {
                    _relationCollectionEditor = new CollectionEditor();
                    _relationCollectionEditor.CollectionProviderRequested += (sender, args) =>
                    {
                        // args.Key must be a Guid string, or the Guid constructor throws
                        // FormatException.
                        var entity = EditingModel.FindItem<Entity>(new Guid(args.Key));
                        args.RequestedItem = new RelationCollectionProvider(entity);
                    };
                    x.Controls.Add(_relationCollectionEditor);
                })
            };
            Controls.Add(_dialog);
            // Status messages sent to Listener are shown in the dialog's own status bar.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();
            // Builds the client call InstanceName.initialize(dialogInstanceName,
            // editorInstanceName) as a script expression.
            var expression = new MethodInvoke(new Const
            {
                Value = InstanceName
            }, "initialize")
            {
                Parameters = 
                {
                    new Const
                    {
                        Value = _dialog.InstanceName
                    },
                    new Const
                    {
                        Value = _relationCollectionEditor.InstanceName
                    }
                }
            };
            // The key includes the instance name, so each instance registers its own block, and a
            // second registration with the same type and key is ignored.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(expression), true);
        }

        #region IStatusProvider Members
        /// <summary>
        /// Set in OnInit; until then it is null.
        /// </summary>
        public IStatusListener Listener { get; set; }
        #endregion
    }
}
