/*
 * Edits the site-wide settings: the notification link URL, whether the Everyone role is disabled,
 * and the preview mode. On normal requests the controls are filled from SiteSettings. Submit
 * writes the values back and calls Apply, and the URL is written only when it passes validation.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class SiteConfigurationControl : TemplatedControl
    {
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.SiteConfiguration.ascx"));
        }

        protected override void InitializeTemplate()
        {
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            With<TextBox>("_notificationUrl", x =>
            {
                x.Text = SiteSettings.NotificationLinkUrl;
            });

            With<CheckBox>("_isEveryoneDisabled",
                           x => { x.Checked = SiteSettings.IsEveryoneRoleDisabled; });

            With<DropDownList>("_previewMode", x =>
            {
                // The items are the enum member names, so the selected value can be parsed back
                // into the enum on save.
                foreach (var item in Enum.GetValues(typeof(SiteSettings.PreviewModes)))
                {
                    x.Items.Add(item.ToString());
                }

                x.SelectedValue = SiteSettings.PreviewMode.ToString();
            });

            With<Button>("_submit", x => { x.Click += OnSave; });
        }

        private void OnSave(object sender, EventArgs e)
        {
            var url = With<TextBox, string>("_notificationUrl", x => x.Text);
            var isValid = ValidateLinkUrl(url);
            // An invalid URL shows the error label and keeps the old URL. The other settings are
            // still saved and applied below.
            With<Label>("_validationError", x => { x.Visible = !isValid; });
            if (isValid)
            {
                SiteSettings.NotificationLinkUrl = url;
            }

            SiteSettings.IsEveryoneRoleDisabled =
                With<CheckBox, bool>("_isEveryoneDisabled", x => x.Checked);

            // The parse ignores case, so the item text only needs to match the member name without
            // regard to case.
            SiteSettings.PreviewMode = With<DropDownList, SiteSettings.PreviewModes>("_previewMode", x => (SiteSettings.PreviewModes)Enum.Parse(typeof(SiteSettings.PreviewModes), x.SelectedValue, true));

            SiteSettings.Apply();
        }

        private static bool ValidateLinkUrl(string url)
        {
            // An empty value passes, which clears the link; otherwise only a well-formed absolute
            // URI is accepted, and a relative path fails.
            return String.IsNullOrEmpty(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }
    }
}
