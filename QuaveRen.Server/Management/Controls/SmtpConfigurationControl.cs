/*
 * Provides an inline dialog for editing the SMTP settings held in the configuration service.
 * Controls are built in OnInit and placed into a table by CreateContent. On the first request
 * only, OnLoad copies the stored settings into them, and later postbacks keep the user's edits
 * through view state. OnPreRender hides the credential rows or attaches their required validators,
 * depending on the authentication checkbox. OnSave reads the stored settings again so an untouched
 * password can be kept, writes the merged values back and redirects.
 */
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Servicing;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class SmtpConfigurationControl : InlineDialogBase
	{
		/// <summary>
		/// Marker rendered into the password box when a password is already stored. The real
		/// password never reaches the page, and OnSave treats this exact text as "keep the stored
		/// password".
		/// </summary>
		const string EmptyPassword = "@#*^!%";

		Table _table;
		TextBox _host;
		TextBox _port;
		TextBox _senderEmail;
		TextBox _senderName;
		CheckBox _useAuth;
		TextBox _username;
		TextBox _password;
		CheckBox _useSsl;
		TableRow _usernameRow;
		TableRow _passwordRow;
		/// <summary>
		/// Redirect target after a successful save; when null, OnSave reloads the current path and
		/// query.
		/// </summary>
		public string CompleteUrl
		{
			get { return (string)ViewState["CompleteUrl"]; }
			set { ViewState["CompleteUrl"] = value; }
		}
		/// <summary>
		/// Button text for the save row; falls back to the localized default when nothing was set.
		/// </summary>
		public string CompleteLabel
		{
			get { return (string)ViewState["CompleteLabel"] ?? SR.SmtpConfiguration_Save; }
			set { ViewState["CompleteLabel"] = value; }
		}
		/// <summary>
		/// Resolved from the service factory on every access rather than cached.
		/// </summary>
		private static IConfiguration Configuration
		{
			get { return ServiceFactory.Instance.Get<IConfiguration>(); }
		}

		/// <summary>
		/// The input controls are created before base.OnInit because CreateContent places these
		/// same instances into the table.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			Title = SR.SmtpConfiguration_Title;
			CreateControls();
			base.OnInit(e);
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The flag lives in view state, so it is missing only on the first request. Reloading
			// the settings on a postback would overwrite what the user typed.
			if (ViewState["initialized"] == null)
			{
				// Initialize hostname, port number, etc
				InitializeValues();
				ViewState["initialized"] = true;
			}
		}
		private void InitializeValues()
		{
			string fromAddress;
			int port;
			string host, username, password;
			bool useSsl;
			InitializeValues(out fromAddress, out host, out port, out username, out password, out useSsl);
			string displayName;
			string senderMail;
			// Extract display name and e-mail from mail address
			MatchAddress(fromAddress, out displayName, out senderMail);
			_senderName.Text = displayName;
			_senderEmail.Text = senderMail;
			_host.Text = host;
			_port.Text = Convert.ToString(port);
			_username.Text = username;
			// A password box does not echo its Text on render, so the marker is set as a raw value
			// attribute instead. An empty stored password leaves the box blank.
			if (!string.IsNullOrEmpty(password))
			{
				// Pass pre-defined invalid password
				_password.Attributes.Add("value", EmptyPassword);
			}
			// Authentication counts as on exactly when a username is stored, since no separate
			// flag is saved.
			_useAuth.Checked = !string.IsNullOrEmpty(username);
			_useSsl.Checked = useSsl;
		}
		/// <summary>
		/// Splits text of the form name, optional space, then an address in angle brackets. The
		/// lazy name group stops before the space, so "Sales &lt;box&gt;" gives name "Sales" and
		/// email "box", and the " &lt;box&gt;" that OnSave writes for an empty sender name gives an
		/// empty name. Text without angle brackets leaves both outputs null.
		/// </summary>
		private static void MatchAddress(string address, out string username, out string email)
		{
			username = null;
			email = null;
			if (address == null)
			{
				return;
			}
			Regex regex = new Regex("(?<name>.*?) ?\\<(?<email>[^\\>]+)\\>", RegexOptions.Singleline);
			Match match = regex.Match(address);
			if (match.Success && match.Groups["name"] != null && match.Groups["email"] != null)
			{
				username = match.Groups["name"].Value;
				email = match.Groups["email"].Value;
			}
		}
		/// <summary>
		/// Leaves every output at its default (null, 0, false) when the SMTP section is missing or
		/// empty.
		/// </summary>
		private static void InitializeValues(out string fromAddress, out string host, out int port, out string username, out string password, out bool useSsl)
		{
			fromAddress = null;
			host = null;
			port = 0;
			username = null;
			password = null;
			useSsl = false;
			var configuration = Configuration.Get(ConfigurationSection.Smtp);
			if (configuration != null && configuration.Count > 0)
			{
				InitializeFromConfiguration(configuration, out fromAddress, out host, out port, out username, out password, out useSsl);
			}
		}
		/// <summary>
		/// Keys that are absent keep their defaults. The port and SSL values are parsed with
		/// Convert, which reads back the strings written by UpdateSettingsInConfiguration.
		/// </summary>
		private static void InitializeFromConfiguration(IDictionary<string, string> settings, out string fromAddress, out string host, out int port, out string username, out string password, out bool useSsl)
		{
			fromAddress = null;
			host = null;
			port = 0;
			username = null;
			password = null;
			useSsl = false;
			string val;
			if (settings.TryGetValue(SmtpService.Settings.From, out val))
			{
				fromAddress = val;
			}
			if (settings.TryGetValue(SmtpService.Settings.Host, out val))
			{
				host = val;
			}
			if (settings.TryGetValue(SmtpService.Settings.Port, out val))
			{
				port = Convert.ToInt32(val);
			}
			if (settings.TryGetValue(SmtpService.Settings.Username, out val))
			{
				username = val;
			}
			if (settings.TryGetValue(SmtpService.Settings.Password, out val))
			{
				password = val;
			}
			if (settings.TryGetValue(SmtpService.Settings.UseSsl, out val))
			{
				useSsl = Convert.ToBoolean(val);
			}
		}
		protected override void OnPreRender(EventArgs e)
		{
			// Without authentication the rows are hidden before rendering, and their required
			// validators are never added. Adding the validators here, rather than in
			// CreateContent, makes them apply only when the checkbox is on.
			if (!_useAuth.Checked)
			{
				// Hidden, not removed: the next postback loads its view state into the same rows.
				_usernameRow.Visible = false;
				_passwordRow.Visible = false;
			}
			else
			{
				// Rows built by CreateRow(label, input) have two cells, so the last one is the
				// input cell and the validator renders beside the box.
				TableCell cell = _usernameRow.Cells[_usernameRow.Cells.Count - 1];
				cell.Controls.Add(InputOutputProcessor.CreateRequiredValidator(_username, SR.SmtpConfiguration_SMTP_UserName));
				cell = _passwordRow.Cells[_passwordRow.Cells.Count - 1];
				cell.Controls.Add(InputOutputProcessor.CreateRequiredValidator(_password, SR.SmtpConfiguration_SMTP_Password));
			}
			Message = SR.SmtpConfiguration_SMTP_Hint;
			base.OnPreRender(e);
		}
		/// <summary>
		/// Row order sets the on-screen order. The credential rows are kept in fields so
		/// OnPreRender can hide them or add their validators.
		/// </summary>
		protected override Control CreateContent()
		{
			// Create table of controls
			_table = new Table { Width = Unit.Percentage(100) };
			_table.Rows.Add(CreateRow(SR.SmtpConfiguration_SMTP_Host, _host, InputOutputProcessor.CreateHostValidator(_host)));
			_table.Rows.Add(CreateRow(SR.SmtpConfiguration_SMTP_Port, _port, InputOutputProcessor.CreateNumberValidator(_port, SR.SmtpConfiguration_SMTP_Port)));
			_table.Rows.Add(CreateRow(_useAuth));
			_usernameRow = CreateRow(SR.SmtpConfiguration_SMTP_UserName, _username);
			_passwordRow = CreateRow(SR.SmtpConfiguration_SMTP_Password, _password);
			_table.Rows.Add(_usernameRow);
			_table.Rows.Add(_passwordRow);
			_table.Rows.Add(CreateRow(SR.SmtpConfiguration_Sender_Email, _senderEmail, InputOutputProcessor.CreateEmailValidator(_senderEmail)));
			_table.Rows.Add(CreateRow(SR.SmtpConfiguration_SenderName, _senderName));
			_table.Rows.Add(CreateRow(_useSsl));
			// Lists every validator message of the dialog in one place above the save button.
			_table.Rows.Add(CreateRow(new ValidationSummary { DisplayMode = ValidationSummaryDisplayMode.List, CssClass = SmtpConfigurationControl.Css.ValidPane }));
			_table.Rows.Add(CreateControlRow(CompleteLabel, OnSave));
			return _table;
		}
		private void OnSave(object sender, EventArgs e)
		{
			// Stops when any validator on the page failed, so nothing is saved and the dialog
			// re-renders with its messages.
			if (Page == null || !Page.IsValid)
			{
				return;
			}
			string fromAddress;
			int port;
			string host, username, password;
			bool useSsl;
			// Reads the stored settings first; only the stored password is used afterwards, and
			// every other value is replaced by form input.
			InitializeValues(out fromAddress, out host, out port, out username, out password, out useSsl);
			var displayName = _senderName.Text == null ? String.Empty : _senderName.Text.Trim();
			var senderMail = _senderEmail.Text == null ? String.Empty : _senderEmail.Text.Trim();
			// Recombines the two boxes into the single from address that MatchAddress splits. For
			// example, name "Sales" and email "box" become "Sales <box>".
			fromAddress = String.Format("{0} <{1}>", displayName, senderMail);
			host = _host.Text;
			// A blank port is stored as 0. Other text goes through int.Parse and is only guarded
			// by the number validator.
			port = _port.Text.Trim() != string.Empty ? int.Parse(_port.Text) : 0;
			username = _useAuth.Checked ? _username.Text : null;
			password = _useAuth.Checked ? password : null;
			// Any text other than the marker, including an empty string, replaces the stored
			// password.
			if (_password.Text != EmptyPassword)
			{
				password = _password.Text;
			}
			useSsl = _useSsl.Checked;
			UpdateSettingsInConfiguration(fromAddress, host, port, username, password, useSsl);
			// Passing true ends the response immediately, so nothing after the redirect runs for
			// this request.
			Page.Response.Redirect(CompleteUrl ?? Page.Request.Url.PathAndQuery, true);
		}
		/// <summary>
		/// Builds a new dictionary holding every key. Username and password are added only when the
		/// username is non-empty, so with authentication off neither key is passed to
		/// Configuration.Set.
		/// </summary>
		private static void UpdateSettingsInConfiguration(string fromAddress, string host, int port, string username, string password, bool useSsl)
		{
			var config = new Dictionary<string, string>();
			config.Add(SmtpService.Settings.From, fromAddress);
			config.Add(SmtpService.Settings.Host, host);
			config.Add(SmtpService.Settings.Port, Convert.ToString(port));
			config.Add(SmtpService.Settings.UseSsl, Convert.ToString(useSsl));
			if (!string.IsNullOrEmpty(username))
			{
				config.Add(SmtpService.Settings.Username, username);
				config.Add(SmtpService.Settings.Password, password);
			}
			Configuration.Set(ConfigurationSection.Smtp, config);
		}
		private void CreateControls()
		{
			_host = new TextBox { ID = Ids.HostID };
			_port = new TextBox { ID = Ids.PortID };
			_senderEmail = new TextBox { ID = Ids.SenderEmailID };
			_senderName = new TextBox { ID = Ids.SenderNameID };
			// AutoPostBack makes the form post as soon as the box is toggled, so OnPreRender can
			// show or hide the credential rows.
			_useAuth = new CheckBox { ID = Ids.UseAuthID, Text = SR.SmtpConfigurationl_UseSmtpAuth, AutoPostBack = true };
			_username = new TextBox { ID = Ids.UsernameID };
			_password = new TextBox { ID = Ids.PasswordID, TextMode = TextBoxMode.Password };
			_useSsl = new CheckBox { ID = Ids.UseSslID, Text = SR.SmtpConfigurationControl_UseSsl };
		}
		/// <summary>
		/// Adds a colon after the label, then puts the input and any validators together in the
		/// second cell.
		/// </summary>
		private static TableRow CreateRow(string label, Control input, params Control[] validators)
		{
			TableCell labelCell = new TableCell { CssClass = SmtpConfigurationControl.Css.LabelClass };
			labelCell.Attributes.Add("align", "right");
			labelCell.Controls.Add(new LiteralControl { Text = label + ":" });
			TableCell inputCell = new TableCell();
			inputCell.Attributes.Add("align", "left");
			inputCell.Controls.Add(input);
			Array.ForEach(validators, inputCell.Controls.Add);
			return CreateRow(labelCell, inputCell);
		}
		private static TableRow CreateRow(params TableCell[] cells)
		{
			TableRow row = new TableRow();
			row.Cells.AddRange(cells);
			return row;
		}
		/// <summary>
		/// A single centered cell spanning three columns, used for checkboxes and the validation
		/// summary.
		/// </summary>
		private static TableRow CreateRow(Control control)
		{
			TableCell tableCell = new TableCell { ColumnSpan = 3, HorizontalAlign = HorizontalAlign.Center };
			tableCell.Controls.Add(control);
			return CreateRow(tableCell);
		}
		/// <summary>
		/// The button cell spans two columns and is followed by an empty third cell, with the
		/// handler attached to the button's Click.
		/// </summary>
		private static TableRow CreateControlRow(string label, EventHandler handler)
		{
			TableCell tableCell = new TableCell { ColumnSpan = 2, CssClass = SmtpConfigurationControl.Css.ControlRowClass };
			Button button = new Button { Text = label };
			button.Click += handler;
			tableCell.Controls.Add(button);
			return CreateRow(tableCell, new TableCell());
		}

		private static class Css
		{
			public const string ControlRowClass = "sw-configuration-control-row";
			public const string LabelClass = "sw-configuration-table-label";
			public const string ValidPane = "sw-configuration-valid-pane";
		}
		/// <summary>
		/// Fixed IDs keep posted values and view state matched to the same controls on every
		/// postback.
		/// </summary>
		private static class Ids
		{
			public const string HostID = "Host";
			public const string PortID = "Port";
			public const string SenderEmailID = "SenderEmail";
			public const string SenderNameID = "SenderName";
			public const string UseAuthID = "UseAuth";
			public const string UsernameID = "Username";
			public const string PasswordID = "Password";
			public const string UseSslID = "UseSsl";
		}
	}
}
