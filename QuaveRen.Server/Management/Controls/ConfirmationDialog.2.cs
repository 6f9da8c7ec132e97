/*
 * Wraps a Dialog child that asks for a Yes/No answer and connects it to a client-side script
 * object. The requested Width and Height are kept in fields and copied into the dialog once OnInit
 * has created it. OnInit builds the dialog with two buttons and a hint panel. At render time a
 * script block is registered that calls initialize on this control's client instance and passes
 * the dialog's client instance name. ShowDialogCommand is a format string for a client call that
 * opens the dialog and runs a callback.
 */
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    internal sealed class ConfirmationDialog : ClientControl
    {
        /// <summary>
        /// Placeholder {0} is the client instance expression, {1} to {3} are placed inside
        /// single-quoted script strings, and {4} becomes the body of the callback function. The
        /// doubled braces are escapes for string.Format and come out as literal braces.
        /// </summary>
        public const string ShowDialogCommand = "javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});";

        /// <summary>
        /// Stays null until OnInit runs, which is why UpdateSize checks it.
        /// </summary>
        private Dialog _dialog;

        public override System.Web.UI.WebControls.Unit Width
        {
            get => _width;
            set
            {
                _width = value;
                UpdateSize();
            }
        }

        public override System.Web.UI.WebControls.Unit Height
        {
            get => _height;
            set
            {
                _height = value;
                UpdateSize();
            }
        }

        /// <summary>
        /// Before OnInit there is no dialog, so the method returns and the new size is only stored
        /// in the fields. OnInit later reads _width and _height when it creates the dialog, so a
        /// size set early still takes effect.
        /// </summary>
        private void UpdateSize()
        {
            if (_dialog == null)
            {
                return;
            }
            _dialog.Width = _width;
            _dialog.Height = _height;
        }

        /// <summary>
        /// Manifest resource name of the client script that is supplied to the ClientControl base
        /// class.
        /// </summary>
        protected override string ResourceScript => "QuaveRen.Server.Management.Resources.Scripts.ConfirmationDialog.js";

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            // The status bar and close button are turned off, so only Yes and No are shown. The
            // content is a panel with the hint CSS class that holds one empty Label. InstanceName
            // must already resolve here, because both button handlers are built from it.
            _dialog = new Dialog
            {
                ID = "_dialog",
                ShowStatusBar = false,
                ShowCloseButton = false,
                Width = _width,
                Height = _height,
                Title = Resources.SR.ConfirmationDialog_Title,
                Buttons =
                {
                    new DialogButton
                    {
                        // Each Handler is a script expression that calls a method on this
                        // control's client instance. Dialog places it inside the button's click
                        // function.
                        Name = Resources.SR.DialogButton_Yes,
                        CustomId = "_yesButton",
                        Handler = InstanceName + "._onYesButtonClick()"
                    },
                    new DialogButton
                    {
                        Name = Resources.SR.DialogButton_No,
                        CustomId = "_noButton",
                        Handler = InstanceName + "._onNoButtonClick()"
                    }
                },
                Content = new Template(x => x.Controls.Add(new System.Web.UI.WebControls.Panel { CssClass = "sw-confirmation-dialog-hint", Controls = { new System.Web.UI.WebControls.Label() } }))
            };
            // Adding the dialog as a child lets it go through its own init and render lifecycle,
            // including its own script registration.
            Controls.Add(_dialog);
        }

        protected override void RenderScript()
        {
            base.RenderScript();
            // Builds the call InstanceName.initialize(dialogInstanceName), and ScriptWriter turns
            // it into script text.
            var method = new MethodInvoke(new Const {Value = InstanceName}, "initialize")
            {
                Parameters =
                {
                    new Const{Value = _dialog.InstanceName}
                }
            };
            // The key includes the instance name, so each confirmation dialog on a page registers
            // its own block. A second registration with the same type and key is ignored. The
            // final true wraps the block in script tags.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), $"{InstanceName}_initialize", ScriptWriter.Write(method), true);
        }

        /// <summary>
        /// An int converts to a pixel Unit, so the defaults are 300px by 140px.
        /// </summary>
        private System.Web.UI.WebControls.Unit _width = 300;
        private System.Web.UI.WebControls.Unit _height = 140;
    }
}
