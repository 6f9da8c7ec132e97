/*
 * The new-user dialog of the user list. OnInit builds a dialog whose content is a user editor with
 * a Create button. RenderScript gives the client component the dialog instance and the editor's
 * client id. The client then posts the entered name, password, its confirmation, e-mail and
 * description to the Create command, which hands them to the editor.
 */
using System;
using System.ComponentModel;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// The dialog of the user list that creates a user: a user editor (name, password and its
    /// confirmation, e-mail, description) whose values the client component sends to the Create
    /// command.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class CreateUserWizard : CommandBasedCallbackableControl, IStatusProvider
    {
        private readonly UserList _list;
        private Dialog _dialog;
        /// <summary>
        /// This field is set only when the dialog's content template runs. RenderScript and Create
        /// both need that to have happened first.
        /// </summary>
        private UserEditor _editor;

        public CreateUserWizard(UserList list)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            _list = list;
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.CreateUserWizard.js"; }
        }

        public IStatusListener Listener { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 420,
                Height = 340,
                Title = SR.CreateUserWizard_Title,
                Buttons = { new DialogButton { Name = SR.CreateUserWizard_Create, CustomId = "_createButton", Handler = InstanceName + "._onCreateButtonClick()" } },
                Content = new Template(x => x.Controls.Add(_editor = new UserEditor { ID = "_editor" }))
            };
            Controls.Add(_dialog);
            // Status messages sent to this control appear in the dialog's status bar.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters =
                {
                    new Const { Value = _dialog.InstanceName },
                    new Const { Type = typeof(string), Value = _editor.ClientID }
                }
            };
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
        }

        /// <summary>
        /// This entry point is invoked by the client component's create request.
        /// </summary>
        [Command]
        internal void Create(string name, string password, string confirmPassword, string email, string description)
        {
            // The user is created through the editor. Only the description is normalized here: a
            // null description becomes an empty string, and the other values pass unchanged.
            _editor.CreateUser(name, password, confirmPassword, email, description ?? string.Empty);
        }
    }
}
