/*
 * A 400 by 300 pixel dialog for editing which users belong to a role, through a collection editor
 * backed by RoleUsersProvider. OnInit builds the dialog with an Apply button and routes status
 * messages to its status bar. RenderScript passes the instance names of the dialog and editor to
 * the client initialize call. The Show command tells the client whether Apply should be offered
 * for a role.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class RoleUsersDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        private Dialog _dialog;
        private CollectionEditor _usersEditor;
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.RoleUsersDialog.js";
            }
        }
        /// <summary>
        /// Set to the dialog's status bar in OnInit. Here it carries no ClientProperty attribute.
        /// </summary>
        public IStatusListener Listener
        {
            get;
            set;
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this._dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = new Unit(400.0, UnitType.Pixel),
                Height = new Unit(300.0, UnitType.Pixel),
                Title = SR.RoleUsersDialog_Title,
                Buttons = 
				{
					new DialogButton
					{
						// CustomId gives the button a fixed name. Its handler calls
						// _onApplyButtonClick on this control's script object.
						Name = SR.DialogButton_Apply,
						CustomId = "_applyButton",
						Handler = base.InstanceName + "._onApplyButtonClick()"
					}
				},
                Content = new Template(delegate(Control x)
                {
                    this._usersEditor = new CollectionEditor();
                    this._usersEditor.CollectionProviderRequested += delegate(object sender, RequestItemByKeyEventArgs<string, ICollectionProvider> args)
                    {
                        args.RequestedItem = new RoleUsersProvider(args.Key);
                    };
                    x.Controls.Add(this._usersEditor);
                })
            };
            base.Controls.Add(this._dialog);
            this.Listener = this._dialog.StatusBar;
        }
        protected override void RenderScript()
        {
            base.RenderScript();
            // The call is built from constant instance names: this control's name is the target,
            // and the dialog and editor names are its two arguments.
            MethodInvoke initialize = new MethodInvoke(new Const
            {
                Value = base.InstanceName
            }, "initialize")
            {
                Parameters =
                {
                    new Const
                    {
                        Value = this._dialog.InstanceName
                    },
                    new Const
                    {
                        Value = this._usersEditor.InstanceName
                    }
                }
            };
            this.Page.ClientScript.RegisterClientScriptBlock(base.GetType(), base.InstanceName + "_initialize", base.ScriptWriter.Write(initialize), true);
        }
        [Command]
        internal void Show(string role, out bool applyVisible)
        {
            applyVisible = true;
            // The comparison ignores case, so everyone or EVERYONE also hides Apply. Any other
            // role, including null, leaves Apply visible.
            if (string.Equals(role, "Everyone", StringComparison.OrdinalIgnoreCase))
            {
                applyVisible = false;
            }
        }
    }
}
