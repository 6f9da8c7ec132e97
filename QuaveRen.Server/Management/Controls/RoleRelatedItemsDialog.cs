/*
 * A 600 by 300 pixel dialog that shows the items related to a role in a read-only collection
 * editor, and answers whether a role has any such items. OnInit builds the dialog, its OK button
 * and the editor, whose provider is created per requested key. RenderScript passes the dialog and
 * editor to the client initialize call, then serializes client properties such as StatusListener.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    internal sealed class RoleRelatedItemsDialog : CommandBasedCallbackableControl, IStatusProvider
    {
        private Dialog _dialog;
        private CollectionEditor _editor;
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.RoleRelatedItemsDialog.js";
            }
        }
        [ClientProperty("StatusListener")]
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
                CloseButtonTitle = SR.DialogButton_Cancel,
                Width = new Unit(600.0, UnitType.Pixel),
                Height = new Unit(300.0, UnitType.Pixel),
                Title = SR.RoleRelatedItemsDialog_Title,
                Buttons = 
				{
					new DialogButton
					{
						// The OK button runs the client method _onDeleteButtonClick on this
						// control's script object, which is addressed by InstanceName.
						Name = SR.DialogButton_Ok,
						Handler = base.InstanceName + "._onDeleteButtonClick()"
					}
				},
                Content = new Template(delegate(Control x)
                {
                    this._editor = new CollectionEditor();
                    this._editor.CollectionProviderRequested += delegate(object sender, RequestItemByKeyEventArgs<string, ICollectionProvider> args)
                    {
                        // Each request gets a new RoleRelatedItemsProvider for the role in
                        // args.Key. An empty key makes its constructor throw.
                        args.RequestedItem = new RoleRelatedItemsProvider(args.Key);
                    };
                    x.Controls.Add(this._editor);
                })
            };
            base.Controls.Add(this._dialog);
            this.Listener = this._dialog.StatusBar;
        }
        protected override void RenderScript()
        {
            base.RenderScript();
            this.Page.ClientScript.RegisterClientScriptBlock(base.GetType(), base.InstanceName + "_initialize", base.ScriptWriter.Write(this.ToExpression().Invoke("initialize", this._dialog.ToExpression(), this._editor.ToExpression())), true);
            ClientPropertiesSerializer.Serialize(this.Page.ClientScript, this);
        }
        /// <summary>
        /// Any stops at the first related item, so the result is true as soon as the role has one.
        /// The value goes back to the client under the name hasUsers.
        /// </summary>
        [Command]
        [return: CommandParameter("hasUsers")]
        internal bool RoleHasUsers(string role)
        {
            return RolesDataSource.SelectItemsForRole(role).Any<RelatedItemContract>();
        }
    }
}
