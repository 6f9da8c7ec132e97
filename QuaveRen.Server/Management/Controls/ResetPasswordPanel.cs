/*
 * Lets an administrator set a new password for a named user. On pre-render the control builds its
 * own markup: a panel holding a two-column table with rows for the user name, the new password and
 * its confirmation. Each element carries a cid attribute (user, pwd, pwd2, Content) in the
 * rendered HTML. The Change command looks the user up in the membership provider, replaces the
 * password and reports the outcome through its two out parameters rather than by throwing.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.ComponentModel;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ResetPasswordPanel : CommandBasedCallbackableControl, IStatusProvider
    {
        private static class Css
        {
            public const string Main = "sw-password-panel";
        }
        public ResetPasswordPanel()
        {
            this.CssClass = "sw-password-panel";
        }
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.ResetPasswordPanel.js";
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Both lambdas below capture this table. createCell wraps one control in a cell, and
            // addRow appends a row of two such cells. The three addRow calls that follow therefore
            // produce three rows in call order.
            Table table = new Table();
            Func<WebControl, TableCell> createCell = (WebControl c) => new TableCell
            {
                Controls =
				{
					c
				}
            };
            Action<WebControl, WebControl> addRow = delegate(WebControl c1, WebControl c2)
            {
                TableRow item = new TableRow();
                item.Cells.Add(createCell(c1));
                item.Cells.Add(createCell(c2));
                table.Rows.Add(item);
            };
            Label userLabel = new Label();
            userLabel.Attributes.Add("cid", "user");
            addRow(new Label
            {
                Text = SR.ResetPassword_UserName
            }, userLabel);
            TextBox passwordBox = new TextBox
            {
                TextMode = TextBoxMode.Password
            };
            passwordBox.Attributes.Add("cid", "pwd");
            addRow(new Label
            {
                Text = SR.ResetPassword_NewPassword
            }, passwordBox);
            TextBox confirmBox = new TextBox
            {
                TextMode = TextBoxMode.Password
            };
            confirmBox.Attributes.Add("cid", "pwd2");
            addRow(new Label
            {
                Text = SR.ResetPassword_ConfirmNewPassword
            }, confirmBox);
            Panel panel = new Panel();
            panel.Attributes.Add("cid", "Content");
            panel.Controls.Add(table);
            this.Controls.Add(panel);
        }
        [ClientProperty("StatusListener")]
        public IStatusListener Listener
        {
            get;
            set;
        }
        [Command]
        internal void Change(string username, string newPwd, out string message, out bool isSuccess)
        {
            // Both outputs start at failure values. Every path that finds no user, gets false back
            // or throws leaves isSuccess false; only ChangePassword can set it true.
            isSuccess = false;
            message = null;
            try
            {
                MembershipUser user = Membership.GetUser(username);
                if (user == null)
                {
                    message = SR.ResetPassword_UserNotFound;
                }
                else
                {
                    // ResetPassword stores a newly generated password and returns it. Passing that
                    // value as the old password lets ChangePassword succeed without knowing the
                    // user's current password.
                    isSuccess = user.ChangePassword(user.ResetPassword(), newPwd);
                    if (!isSuccess)
                    {
                        // A false result is explained by approval state: unapproved users get the
                        // disabled-user message, all others the generic failure text.
                        message = (user.IsApproved ? SR.ResetPassword_PasswordChangeUnsuccess : SR.ResetPassword_PasswordChangeUnsuccessUserDisabled);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from either membership call becomes the message text instead of
                // reaching the caller.
                message = ex.Message;
            }
        }
    }
}
