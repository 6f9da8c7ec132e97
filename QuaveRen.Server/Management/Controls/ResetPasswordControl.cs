/*
 * Drives a password reset page reached through a link whose query string is the reset key. On
 * template initialization it checks that some user's stored PasswordKey value equals that key. If
 * so, it shows the recovery panel, sets the email validator and wires the submit button; otherwise
 * it shows only an error. On submit it checks the entered email and both passwords, finds the user
 * whose data matches the key and whose email matches the input, sets the new password and clears
 * the stored value. All messages go through ShowInformation into the error panel.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Security;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ResetPasswordControl : TemplatedControl
    {
        /// <summary>
        /// User data key under which a pending reset key is stored; the stored value is compared as
        /// a string with the URL's query.
        /// </summary>
        private const string PasswordKey = "PasswordKey";

        #region Methods

        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(
                EmbeddedResourceManager.GetVirtualPath(
                    "QuaveRen.Server.Management.Resources.Templates.ResetPasswordControl.ascx"));
        }

        private bool IsValidRequest()
        {
            //checking whether the request is valid (a pending password request with this key exists)
            var provider = System.Web.Security.Membership.Provider as IExtensibleMembershipProvider;
            // Resets need a membership provider that also implements
            // IExtensibleMembershipProvider; without one the request counts as invalid and an
            // error is traced.
            if (provider == null)
            {
                DiagContext.Global.TraceError("The membership provider does not support password recovering.");
                return false;
            }
            string key = ResolveKey(Page.Request.Url);
            return provider.FindUserDataByKey(PasswordKey).Select(userData => SerializationExtension.GetString(userData.Value)).Any(data => key == data);
        }
        
        protected override void InitializeTemplate()
        {
            if (!IsValidRequest())
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_ResourceNoLongerExists);
                return;
            }
            With("_recoveryPanel", (Panel x) => x.Visible = true);
            With("_emailValidator",
                 (RegularExpressionValidator x) => x.ValidationExpression = InputOutputProcessor.EmailValidationExpression);
            With("_submit", (Button x) => x.Click += OnResetPasswordClick);
        }
        
        private void OnResetPasswordClick(object sender, EventArgs e)
        {
            With("_errorPanel", (Panel x) => x.Visible = false);
            string email = With("_email", (TextBox x) => x.Text);
            if (string.IsNullOrEmpty(email))
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_EmailIsEmpty);
                return;
            }
            string password = With("_password", (TextBox x) => x.Text);
            if (string.IsNullOrEmpty(password))
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_PasswordIsEmpty);
                return;
            }
            string confirm = With("_confirmPassword", (TextBox x) => x.Text);
            if (string.IsNullOrEmpty(confirm))
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_ConfirmPasswordIsEmpty);
                return;
            }
            if (password != confirm)
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_PasswordsMustMatch);
                return;
            }

            //validate user data
            var provider = System.Web.Security.Membership.Provider as IExtensibleMembershipProvider;
            if (provider == null)
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_PasswordCantRecovered);
                return;
            }
            string key = ResolveKey(Page.Request.Url);
            var userData = provider.FindUserDataByKey(PasswordKey).FirstOrDefault(x => SerializationExtension.GetString(x.Value) == key);
            var user = System.Web.Security.Membership.FindUsersByEmail(email).OfType<System.Web.Security.MembershipUser>().
                FirstOrDefault(x => x.UserName == userData.Key);
            if (user != null)
            {
                if (user.IsLockedOut)
                    user.UnlockUser();
                // ResetPassword returns a newly generated password, which serves as the old
                // password that ChangePassword requires. A locked-out user is unlocked first,
                // since the standard membership providers refuse to reset a locked-out user's
                // password.
                var success = user.ChangePassword(user.ResetPassword(), password);
                if (success)
                {
                    // After a successful change, sets the user's stored value under PasswordKey to
                    // null, replacing the value this link's key was matched against.
                    provider.UpdateUserData(user.UserName, PasswordKey, null);
                    With("_recoveryPanel", (Panel x) => x.Visible = false);
                    ShowInformation(SR.ResetPasswordControl_PasswordRecovery, SR.ResetPasswordControl_PasswordUpdated);
                }
            }
            else
            {
                ShowInformation(SR.ResetPasswordControl_Error, SR.ResetPasswordControl_EmailIsWrong);
            }
        }

        private void ShowInformation(string caption, string message)
        {
            With("_errorPanel", (Panel x) => x.Visible = true);
            // The caption is wrapped in a paragraph and the message follows it; the Literal writes
            // both into the page as given.
            With("_failureText", (Literal x) => x.Text = string.Format("<p>{0}</p> {1}", caption, message));
        }

        private static string ResolveKey(Uri url)
        {
            // The key is the whole query string, unescaped and without its leading '?'; e.g.
            // "?a%2Bb" becomes "a+b".
            return Uri.UnescapeDataString(url.Query).TrimStart('?');
        }

        #endregion
    }
}
