/*
 * Templated control that lists licenses in the "_list" repeater and adds a license wizard and a
 * confirmation dialog as child controls. On non-callback requests, InitializeTemplate binds the
 * list and sets the "_newIcon" image. It wires the "_newLicense" link to open the wizard and post
 * back "Refresh" when the wizard completes, and can open the wizard automatically at startup.
 * Postbacks reach RaisePostBackEvent as "Command$argument": Remove deletes by serial key, rebinds
 * and redirects, and Refresh rebinds.
 */
using QuaveRen.Server.Management.Resources;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class LicenseList : TemplatedControl, IPostBackEventHandler
	{
		/// <summary>
		/// Its InstanceName names the client-side object used in the generated show scripts.
		/// </summary>
		private readonly CommandBasedCallbackableControl _licenseDialog = new LicenseWizard();

		private readonly ConfirmationDialog _confirmationDialog = new ConfirmationDialog()
		{
			Width = Unit.Parse("300px"),
			Height = Unit.Parse("160px")
		};

		internal ConfirmationDialog ConfirmationDialog
		{
			get
			{
				return this._confirmationDialog;
			}
		}

		internal string LicenseIconUrl
		{
			get
			{
				return this.GetImageResourceUrl("LicenseIcon.gif");
			}
		}

		/// <summary>
		/// Must be set before InitializeTemplate runs. Refresh clears it once the list has items,
		/// so the wizard opens automatically only when no licenses exist.
		/// </summary>
		internal bool ShowDialogOnStartup
		{
			get;
			set;
		}

		internal string NewLicenseIconUrl
		{
			get
			{
				return this.GetImageResourceUrl("NewLicenseIcon.gif");
			}
		}

		public LicenseList()
		{
		}

		private string GetImageResourceUrl(string imageName)
		{
			string resourceName = string.Concat("QuaveRen.Server.Management.Resources.Images.", imageName);
			return this.Page.ClientScript.GetWebResourceUrl(base.GetType(), resourceName);
		}

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.LicenseList.ascx"));
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			if (string.IsNullOrEmpty(eventArgument))
			{
				return;
			}
			// For example, "Remove$ABC123" splits into "Remove" and "ABC123", and the second part
			// is the serial key passed to RemoveLicense.
			string[] parts = eventArgument.Split(new char[] { '$' });
			if (parts.Length == 0)
			{
				return;
			}
			string command = parts[0];
			if (command != null)
			{
				if (command == "Remove")
				{
					this.RemoveLicense(parts[1]);
					return;
				}
				else if (command != "Refresh")
				{
					return;
				}
				this.Refresh();
			}
		}

		protected override void InitializeTemplate()
		{
			this.Controls.Add(this._licenseDialog);
			this.Controls.Add(this._confirmationDialog);
			// Callbacks skip the rebinding and script registration, but the dialogs are added
			// first so they exist on every request.
			if (this.Page == null || this.Page.IsCallback)
			{
				return;
			}
			this.Refresh();
			this.With<Image>("_newIcon", (Image x) => x.ImageUrl = this.NewLicenseIconUrl);
			ClientScriptManager clientScript = this.Page.ClientScript;
			string postBackEventReference = clientScript.GetPostBackEventReference(this, "Refresh");
			string instanceName = this._licenseDialog.InstanceName;
			// The doubled braces give literal braces in string.Format. The result is a link that
			// shows the wizard and runs the "Refresh" postback as its completion callback.
			string newLicenseCommand = string.Format("javascript:{0}.show(function() {{ {1} }});", instanceName, postBackEventReference);
			this.With<HyperLink>("_newLicense", (HyperLink x) => x.NavigateUrl = newLicenseCommand);
			if (this.ShowDialogOnStartup)
			{
				// The zero-delay timeout defers showing the wizard until the current script has
				// finished. The key includes the instance name, so the block is registered once
				// per instance.
				this.Page.ClientScript.RegisterStartupScript(base.GetType(), string.Concat(instanceName, "_show"), string.Format("javascript:window.setTimeout(\"{0}.show(function() {{ {1} }});\", 0);", instanceName, postBackEventReference), true);
			}
		}

		/// <summary>
		/// Header items have no license view. A LicenseView gets its back-reference to this list
		/// only when the page has a ScriptManager.
		/// </summary>
		private void OnLicenseCreated(object sender, RepeaterItemEventArgs e)
		{
			if (e.Item.ItemType == ListItemType.Header)
			{
				return;
			}
			ScriptManager current = ScriptManager.GetCurrent(this.Page);
			LicenseView licenseView = e.Item.FindControl("_view") as LicenseView;
			if (current == null || licenseView == null)
			{
				return;
			}
			licenseView.List = this;
		}

		private void Refresh()
		{
			Repeater repeater = base.Container.FindControl<Repeater>("_list");
			if (repeater == null)
			{
				return;
			}
			repeater.DataSource = LicenseList.GetDataSource();
			// Attached before DataBind so the items created by this bind go through
			// OnLicenseCreated.
			repeater.ItemCreated += new RepeaterItemEventHandler(this.OnLicenseCreated);
			repeater.DataBind();
			if (repeater.Items.Count > 0)
			{
				this.ShowDialogOnStartup = false;
			}
			// Asks the update panel around the list to re-render the rebound items.
			this.With<UpdatePanel>("_listHolder", (UpdatePanel x) => x.Update());
		}

		private static ICollection<LicenseContract> GetDataSource()
		{
			return LicenseDataSource.Select();
		}

		private void RemoveLicense(string serialKey)
		{
			LicenseDataSource.Remove(serialKey);
			this.Refresh();
			// Reloads the same URL after removal. Response.Redirect(string) ends the current
			// response, so nothing after this runs.
			this.Page.Response.Redirect(this.Page.Request.Url.AbsoluteUri);
		}

		/// <summary>
		/// These values match the command strings that RaisePostBackEvent compares against and that
		/// InitializeTemplate posts back.
		/// </summary>
		internal static class Command
		{
			public const string Remove = "Remove";

			public const string Refresh = "Refresh";
		}
	}
}
