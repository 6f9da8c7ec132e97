/*
 * The new-role dialog of the role list. OnInit builds a dialog with a name box, three right check
 * boxes and a Create button. RenderScript gives the client component the dialog instance and the
 * client ids of those four inputs. The client then sends their values to the Create command, which
 * passes them to the list.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// The dialog of the role list that asks for a new role's name and rights; its client
    /// component sends them to the Create command, which hands them to the list.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class CreateRoleDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        /// <summary>
        /// This list receives every role created here. The constructor rejects null, so it is
        /// always set.
        /// </summary>
        private readonly RoleList _list;
        private Dialog _dialog;

        public CreateRoleDialog(RoleList list)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            _list = list;
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.CreateRoleDialog.js"; }
        }

        public IStatusListener Listener { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The Create button calls _onCreateButtonClick on this control's client instance.
            _dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 400,
                Height = 260,
                Title = SR.CreateRoleDialog_Title,
                Buttons = { new DialogButton { Name = SR.CreateRoleDialog_Create, CustomId = "_createButton", Handler = InstanceName + "._onCreateButtonClick()" } },
                Content = new Template(x =>
                {
                    // RenderScript looks these four inputs up by their IDs, so any ID changed here
                    // must also change there.
                    x.Controls.Add(new TextBox { ID = "_name" });
                    x.Controls.Add(new CheckBox { ID = "_allowUpload", Text = SR.CreateRoleDialog_AllowUpload });
                    x.Controls.Add(new CheckBox { ID = "_allowSchedule", Text = SR.CreateRoleDialog_AllowSchedule });
                    x.Controls.Add(new CheckBox { ID = "_allowAssignSystemTags", Text = SR.CreateRoleDialog_AllowAssignSystemTags });
                })
            };
            Controls.Add(_dialog);
            Listener = _dialog.StatusBar;
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // The client ids are passed as strings, in a fixed order: the name box, then the
            // upload, schedule and system-tag boxes. The client initialize method must take them
            // in that order.
            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters =
                {
                    new Const { Value = _dialog.InstanceName },
                    new Const { Type = typeof(string), Value = _dialog.FindControl("_name").ClientID },
                    new Const { Type = typeof(string), Value = _dialog.FindControl("_allowUpload").ClientID },
                    new Const { Type = typeof(string), Value = _dialog.FindControl("_allowSchedule").ClientID },
                    new Const { Type = typeof(string), Value = _dialog.FindControl("_allowAssignSystemTags").ClientID }
                }
            };
            // The script key combines the type and the instance name, so the call is registered
            // once per instance and page.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initialize), true);
        }

        /// <summary>
        /// This is the entry point that the client component posts to. It does no validation of its
        /// own.
        /// </summary>
        [Command]
        internal void Create(string name, bool allowUpload, bool allowSchedule, bool allowAssignSystemTags)
        {
            // The name and the three rights go to RoleList.CreateRole unchanged, and any check on
            // them happens there.
            _list.CreateRole(name, allowUpload, allowSchedule, allowAssignSystemTags);
        }
    }
}
