using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Used to manage user roles.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class UserRolesDialog : ClientControl, IStatusProvider
    {
        /// <summary>
        /// Dialog that hosts the roles editor.
        /// </summary>
        private Dialog _dialog;

        /// <summary>
        /// Used to edit user roles.
        /// </summary>
        private CollectionEditor _rolesEditor;
        
        /// <summary>
        /// Gets the name of the JavaScript file containing the declaration of the client component.
        /// </summary>
        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.UserRolesDialog.js"; }
        }

        /// <summary>
        /// Initializes the instance of the class.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);

            // The Apply button calls the client component by InstanceName, so the handler string
            // needs the name already set during OnInit.
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 400,
                Height = 300,
                Title = SR.UserRolesDialog_Title,
                Buttons =
                {
                    new DialogButton
                    {
                        Name = SR.DialogButton_Apply,
                        Handler = InstanceName + "._onApplyButtonClick()"
                    }
                },
                Content = new Template(x =>
                {
                    _rolesEditor = new CollectionEditor();
                    // A roles provider is built for each requested key, so the editor loads the
                    // roles of whichever user it asks for.
                    _rolesEditor.CollectionProviderRequested += (sender, args) =>
                        args.RequestedItem = new UserRolesProvider(args.Key);
                    x.Controls.Add(_rolesEditor);
                })
            };

            this.Controls.Add(_dialog);
            // Status messages from this control go to the dialog's status bar.
            this.Listener = _dialog.StatusBar;
        }
        
        /// <summary>
        /// Writes JavaScript used to initialize the client component with the dialog and roles editor instances.
        /// </summary>
        protected override void RenderScript()
        {
            base.RenderScript();

            // The client component receives the dialog and editor instance names, so _rolesEditor
            // must exist before rendering; the template is assumed to have run by then.
            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters =
                {
                    new Const { Value = _dialog.InstanceName },
                    new Const { Value = _rolesEditor.InstanceName },
                }
            };
            // The key includes InstanceName, so each instance registers its own initializer once
            // per page.
            this.Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", this.ScriptWriter.Write(initialize), true);
        }

        /// <summary>
        /// Gets or sets a instance which listens for operation status description.
        /// </summary>
        public IStatusListener Listener { get; set; }
    }
}
