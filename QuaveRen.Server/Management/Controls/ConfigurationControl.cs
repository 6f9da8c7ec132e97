using System.ComponentModel;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// The configuration page of a new installation, where LoginForm sends a local visitor while no
    /// user has the role Administrator: a wizard whose credentials step creates the first
    /// administrator through the site's membership provider and gives it that role through the role
    /// provider, then leads to the sign-in page. Other machines, and anyone once an administrator
    /// exists, are refused.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class ConfigurationControl : TemplatedControl
    {
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.Configuration.ascx"));
        }

        protected override void InitializeTemplate()
        {
            if (Page == null)
                return;
            With<System.Web.UI.WebControls.CreateUserWizard>("_wizard", x =>
            {
                x.CreatingUser += (sender, e) => e.Cancel = Refused(true);
                x.CreatedUser += (sender, e) => Roles.AddUserToRole(x.UserName, Role.AdministratorRole);
            });
            Refused(false);
        }

        /// <summary>
        /// Hides the wizard behind the refusal, if any: a request from another machine, or an
        /// administrator that exists on a first visit or when a user is about to be created (the
        /// steps after the creation only lead on).
        /// </summary>
        private bool Refused(bool creating)
        {
            var message = !Page.Request.IsLocal ? SR.Configuration_OnlyLocalRequestsAllowed
                : (creating || !Page.IsPostBack) && Roles.GetUsersInRole(Role.AdministratorRole).Length > 0 ? SR.Configuration_AccessDenied
                : null;
            if (message == null)
                return false;
            With<Control>("_wizard", x => x.Visible = false);
            With<Control>("_infoPanel", x => x.Visible = true);
            With<Literal>("_infoMessage", x => x.Text = message);
            return true;
        }
    }
}
