/*
 * The permissions dialog of the model and report lists. In OnInit it builds a dialog with an Apply
 * button and a collection editor. When the editor asks for its items, it gets a
 * PermissionsProvider made from the ';'-separated document ids in its key and the subject given at
 * construction. At render time, a script block calls the client component's initialize method with
 * the instance names of the dialog and of the editor.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// The permissions dialog of the model and report lists: a collection editor over the
    /// role-to-permission rows of the documents whose ids (joined with ';') the client shows it
    /// for.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class ChangePermissionsDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        /// <summary>
        /// The subject is fixed for the life of the control and passed to every provider the editor
        /// asks for.
        /// </summary>
        private readonly PermissionSubject _subject;
        private Dialog _dialog;
        private CollectionEditor _permissionsEditor;

        internal ChangePermissionsDialog(PermissionSubject subject)
        {
            _subject = subject;
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.ChangePermissionsDialog.js"; }
        }

        public IStatusListener Listener { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The Apply button calls _onApplyButtonClick on this control's client instance.
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 450,
                Height = 320,
                Title = SR.ChangePermissionsDialog_Title,
                Buttons = { new DialogButton { Name = SR.DialogButton_Apply, CustomId = "_applyButton", Handler = InstanceName + "._onApplyButtonClick()" } },
                Content = new Template(x =>
                {
                    _permissionsEditor = new CollectionEditor();
                    _permissionsEditor.CollectionProviderRequested += (sender, args) =>
                        args.RequestedItem = new PermissionsProvider(args.Key.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), _subject);
                    x.Controls.Add(_permissionsEditor);
                })
            };
            Controls.Add(_dialog);
            // Status messages sent to this control appear in the dialog's status bar.
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // _permissionsEditor is set only inside the content template, so that template must
            // have run before this render step.
            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters =
                {
                    new Const { Value = _dialog.InstanceName },
                    new Const { Value = _permissionsEditor.InstanceName }
                }
            };
            // The script key combines the type and the instance name, so each instance registers
            // its initialize call once per page.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
        }
    }
}
