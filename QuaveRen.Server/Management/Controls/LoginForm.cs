/*
 * Runs an admin sign-in page from an embedded template and switches between a login form and a
 * password recovery form; the current mode is kept in view state. On load, a local request made
 * while no user holds the Administrator role is redirected to ConfigurationUrl, and "logout=true"
 * signs the admin out. After a successful login a token from the security provider is stored in an
 * admin cookie. A user outside the Administrator role is redirected back with notadmin and user
 * query values, which OnPreRender turns into a pre-filled name and an invalid-credentials message.
 */
using System;
using System.ComponentModel;
using System.Configuration.Provider;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class LoginForm : TemplatedControl
	{
		#region Variables

		private bool IsRecoveryMode
		{
			// Convert.ToBoolean(null) is false, so a new page starts in login mode.
			get { return Convert.ToBoolean(ViewState["IsRecoveryMode"]); }
			set { ViewState["IsRecoveryMode"] = value; }
		}

		private HttpRequest Request { get { return Page.Request; } }
		private HttpResponse Response { get { return Page.Response; } }

		public string ConfigurationUrl
		{
			get { return (string) ViewState["ConfigurationUrl"] ?? string.Empty; }
			set { ViewState["ConfigurationUrl"] = value; }
		}

		#endregion

		#region Overridden Methods

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath
				("QuaveRen.Server.Management.Resources.Templates.Login.ascx"));
		}

		protected override void InitializeTemplate()
		{
			// On callbacks, or with no page, no handlers are wired.
			if (Page == null || Page.IsCallback)
				return;
			With<Login>("_login", login =>
				{
					login.LoggedIn += OnLoggedIn;
					login.LoginError += OnLoginError;
					// LoginButton and _passwordRecoveryLink are looked up inside the Login
					// control, because they belong to its template.
					With<Button>(login, "LoginButton", x => x.Style.Add("background", 
						string.Format("#ffffff url('{0}') no-repeat", GetResourceUrl("login_button"))));
					With<LinkButton>(login, "_passwordRecoveryLink", x =>
					                                                 x.Click += OnPasswordRecovery);
				});
			With<LinkButton>("_loginLink", x => x.Click += OnLoginPageRedirect);
			// The same button is looked up twice: first to wire the click handler, then to set its
			// background image.
			With<Button>("_submitButton", x => x.Click += OnResetPassword);
			With<Button>("_submitButton", x => x.Style.Add("background", 
				string.Format("#ffffff url('{0}') no-repeat", GetResourceUrl("login_submit"))));
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Response.Redirect(string) ends the response, so the logout check below does not run
			// after this redirect.
			if (Request.IsLocal && Roles.GetUsersInRole("Administrator").Length == 0)
			{
				Response.Redirect(ConfigurationUrl);
			}
			if (Request["logout"] == "true")
				AuthImpl.AdminSignOut();
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (Request["notadmin"] == "true")
			{
				With<Login>("_login", x => x.UserName = Request["user"]);
				ShowDefaultMessage();
			}

			With<Login>("_login", x => x.Visible = !IsRecoveryMode);
			With<WebControl>("_passwordRecovery", x => x.Visible = IsRecoveryMode);
			// Focus goes to the recovery UserName box in recovery mode and to the Login control
			// otherwise.
			With<WebControl>(IsRecoveryMode ? "UserName" : "_login", x => x.Focus());
			// The info panel is visible only while _infoMessage has text. This also decides
			// visibility after ShowMessage has run.
			With<HtmlControl>("_infoPanel", x => x.Visible = With<Literal, bool>("_infoMessage", info => !string.IsNullOrEmpty(info.Text)));
		}

		#endregion

		#region Event handlers

		private void OnPasswordRecovery(object sender, EventArgs e)
		{
			IsRecoveryMode = true;
			// Carries the typed user name into the recovery form. OnLoginPageRedirect copies it
			// back the other way.
			With<TextBox>("UserName", x => 
				x.Text = With<Login, string>("_login", y => y.UserName));
		}

		private void OnLoginPageRedirect(object sender, EventArgs e)
		{
			IsRecoveryMode = false;
			With<Login, string>("_login", x => x.UserName =
				With<TextBox, string>("UserName", y => y.Text));
		}

		private void OnLoggedIn(object sender, EventArgs e)
		{
			string userName = With<Login, string>("_login", x => x.UserName);
			string password = With<Login, string>("_login", x => x.Password);
			bool isRememberMeSet =  With<Login, bool>("_login", x => x.RememberMeSet);
			var securityProvider = ControllerProxyFactory.Create<ISecurityProvider>();
			// The token is created, and the cookie appended, before the role check, so users
			// outside the Administrator role also get the cookie.
			string tokenString = securityProvider.CreateToken(userName, password, string.Empty);
			HttpContext.Current.Response.AppendCookie(AuthImpl.CreateAdminCookie(
					tokenString, isRememberMeSet));
			if (Roles.IsUserInRole(userName, "Administrator"))
				return;
			string linkWithMessage = Request.Url.ToString();
			// Query values are added only once. When notadmin is already present, the current URL
			// is used as is. With no query and user "bob", "/login.aspx" becomes
			// "/login.aspx?notadmin=true&user=bob".
			if (Request["notadmin"] == null)
			{
				// Uses "&" when the URL already has a query string, for example "?a=1" becomes
				// "?a=1&notadmin=true".
				linkWithMessage += Request.QueryString.Count > 0 ? "&" : "?";
				linkWithMessage += "notadmin=true";
				if (Request["user"] == null)
					linkWithMessage += "&user=" + userName;
			}
			// Passing true ends the response, so no further page processing runs.
			Response.Redirect(linkWithMessage, true);
		}

		private void OnResetPassword(object sender, EventArgs e)
		{
			string alias = With<TextBox, string>("UserName", x => x.Text);
			string email = With<TextBox, string>("EMail", x => x.Text);
			var builder = new UriBuilder(Request.Url) { Path = ResolveUrl("~/"), Query = "" };
			try
			{
				// A false result and a ProviderException both show the generic fault message. An
				// SmtpException instead shows its own localized message.
				ShowMessage(PasswordRecovery.SendMail(alias, email, builder.ToString()) ?
					SR.Login_ResetPasswordSuccess :
					SR.Login_ResetPasswordFault);
			}
			catch (ProviderException)
			{
				ShowMessage(SR.Login_ResetPasswordFault);
			}
			catch (System.Net.Mail.SmtpException exception)
			{
				ShowMessage(exception.GetLocalizedMessage(SR.ResourceManager));
			}
		}

		private void OnLoginError(object sender, EventArgs e)
		{
			ShowDefaultMessage();
		}		

		#endregion

		#region Private Methods

		private void ShowDefaultMessage()
		{
			ShowMessage(SR.Login_InvalidCredentials);
		}

		private void ShowMessage(string message)
		{
			With<HtmlControl>("_infoPanel", x => x.Visible = true);
			With<Literal>("_infoMessage", x => x.Text = message);
		}

		#endregion
	}
}
