/*
 * Hosts a dialog with Back, Next and Finish buttons, loaded with client script from an embedded
 * resource, and exposes two server commands that the script can call. OnInit builds the dialog and
 * makes its status bar the Listener, showing only error states. RenderScript registers a call that
 * passes the dialog to the script's initialize method, then serializes client properties such as
 * StatusListener. The commands strip dashes from keys before calling LicenseDataSource, one to get
 * an activation key for a product key and one to insert the license.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	internal sealed class LicenseWizard : CommandBasedCallbackableControl, IStatusProvider
	{
		#region Fields

		private Dialog _dialog;
		
		#endregion

		#region Properties

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.LicenseWizard.js"; }
		}

		/// <summary>
		/// Serialized to the client under the name "StatusListener" by the
		/// ClientPropertiesSerializer call in RenderScript.
		/// </summary>
		[ClientProperty("StatusListener")] 
		public IStatusListener Listener { get; set; }

		#endregion

		#region Protected Methods

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// Only the Finish button gets a handler, which calls onFinishButtonClick on the client
			// instance named InstanceName. Back and Next carry only a CustomId.
			_dialog = new Dialog
			{
				ShowCloseButton = true,
				ShowStatusBar = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = 360,
				Height = 240,
				Title = SR.LicenseWizard_Title,
				Buttons = 
				{
					new DialogButton { Name = SR.DialogButton_Back, CustomId = "_backButton" },
					new DialogButton { Name = SR.DialogButton_Next, CustomId = "_nextButton" },
					new DialogButton { Name = SR.DialogButton_Finish, CustomId = "_finishButton",
						Handler = InstanceName + ".onFinishButtonClick()"
					},
				},
				Content = new UserTemplate(EmbeddedResourceManager.GetVirtualPath(
						"QuaveRen.Server.Management.Resources.Templates.LicenseWizard.ascx"))
			};

			Controls.Add(_dialog);

		    // The status bar shows only Error states. It then becomes the Listener that is
		    // serialized to the client.
		    _dialog.StatusBar.VisibleStates = new[] {StatusListenerState.Error};
			Listener = _dialog.StatusBar;
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			var call = this.ToExpression().Invoke("initialize", _dialog.ToExpression());
			Page.ClientScript.RegisterClientScriptBlock(typeof(LicenseWizard), InstanceName + "_initialize", 
				ScriptWriter.Write(call), true);
			ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
		}

		#endregion

		#region Commands

		/// <summary>
		/// The returned key is handed back to the caller under the parameter name "activationKey".
		/// </summary>
		[Command]
		[return: CommandParameter("activationKey")]
		internal string GetActivationKey(string productKey)
		{
			TrimKey(ref productKey);
			return LicenseDataSource.GetActivationKey(productKey);
		}

		[Command]
		internal void Create(string productKey, string activationKey, string licenseKey)
		{
			TrimKey(ref productKey);
			TrimKey(ref activationKey);
			TrimKey(ref licenseKey);
			LicenseDataSource.Insert(productKey, activationKey, licenseKey);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Removes every dash, so "AB-CD-EF" becomes "ABCDEF". A null or empty key is left
		/// unchanged.
		/// </summary>
		private static void TrimKey(ref string key)
		{
			if (!string.IsNullOrEmpty(key))
				key = key.Replace("-", "");
		}

		#endregion
	}
}
