/*
 * Callback-driven dialog for entering a product key. OnInit builds a Dialog with a Finish button
 * that calls the client-side onFinishButtonClick, loads the same embedded template as its content
 * and exposes the dialog's status bar as the status listener. RenderScript then emits a client
 * initialize call that receives the dialog and serializes the client properties, including the
 * listener. The Create command removes hyphens from the submitted key and inserts it through
 * LicenseDataSource.
 */
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Resources;

using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	internal sealed class JpLicenseDialog : CommandBasedCallbackableControl, IStatusProvider
	{
		private Dialog _dialog;

		[ClientProperty("StatusListener")]
		public IStatusListener Listener
		{
			get;
			set;
		}

		protected override string ResourceScript
		{
			get
			{
				return "QuaveRen.Server.Management.Resources.Scripts.JpLicenseDialog.js";
			}
		}

		public JpLicenseDialog()
		{
		}

		/// <summary>
		/// TrimKey skips null or empty keys, so those reach Insert unchanged.
		/// </summary>
		[Command]
		internal void Create(string productKey)
		{
			JpLicenseDialog.TrimKey(ref productKey);
			LicenseDataSource.Insert(productKey, null, null);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			this._dialog = new Dialog()
			{
				ShowCloseButton = true,
				ShowStatusBar = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = Unit.Parse("500px"),
				Height = Unit.Parse("200px"),
				Title = SR.JpLicenseDialog_Title,
				Buttons = { new DialogButton()
				{
					Name = SR.DialogButton_Finish,
					CustomId = "_finishButton",
					Handler = string.Concat(base.InstanceName, ".onFinishButtonClick()")
                } },
				Content = new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.JpLicenseDialog.ascx"))
			};
			this.Controls.Add(this._dialog);
			// Only error states are shown in the status bar.
			this._dialog.StatusBar.VisibleStates = new StatusListenerState[] { StatusListenerState.Error };
			// Exposed to client script as "StatusListener" when RenderScript serializes the client
			// properties.
			this.Listener = this._dialog.StatusBar;
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			MethodInvoke item = ScriptExpressionDslExtension.Invoke(ScriptExpressionDslExtension.ToExpression(this), "initialize", new ScriptExpression[] { ScriptExpressionDslExtension.ToExpression(this._dialog) });
			// The key includes the instance name, so each instance registers its own block, while
			// repeated registration under the same type and key is added to the page once.
			this.Page.ClientScript.RegisterClientScriptBlock(base.GetType(), string.Concat(base.InstanceName, "_initialize"), base.ScriptWriter.Write(item), true);
			ClientPropertiesSerializer.Serialize(this.Page.ClientScript, this);
		}

		private static void TrimKey(ref string key)
		{
			if (!string.IsNullOrEmpty(key))
			{
				key = key.Replace("-", "");
			}
		}
	}
}
