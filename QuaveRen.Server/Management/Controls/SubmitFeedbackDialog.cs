/*
 * Hosts a feedback dialog whose Send button calls into a client script, which invokes the
 * server-side Send command. OnInit builds the dialog and routes status messages to its status bar.
 * RenderScript then registers startup calls that pass the dialog's client identity to the script.
 * Send tries both email delivery to administrators and an external inquiry report, and it fails
 * only when both fail.
 */
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Servicing;
using System;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
	[System.ComponentModel.ToolboxItem(false)]
	public class SubmitFeedbackDialog : CommandBasedCallbackableControl, IStatusProvider
	{
		Dialog _dialog;

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.SubmitFeedbackDialog.js"; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			_dialog = new Dialog()
			{
				ShowStatusBar = true,
				ShowCloseButton = false,
				Width = 510,
				Height = 400,
				Resizable = true,
				Title = SR.SubmitFeedbackDialog_Title,
				CloseButtonTitle = SR.DialogButton_Close,
				Buttons =
				{
					new DialogButton()
					{
						// The button runs the client instance's onOkButtonClick rather than
						// posting back.
						Name = SR.DialogButton_Send,
						CustomId = "_okButton",
						Handler = InstanceName + ".onOkButtonClick()"
					}
				},
				Content = new Template(x => x.Controls.Add(new SubmitFeedbackDialogTemplate()))
			};
			this.Controls.Add(_dialog);
			// The dialog's status bar receives status updates and is exposed to the client as
			// "StatusListener".
			this.Listener = _dialog.StatusBar;
		}
		protected override void RenderScript()
		{
			base.RenderScript();
			ScriptExpression instance = new Const() { Value = InstanceName };
			MethodInvoke invokeInitialize =
			 new MethodInvoke(instance, "initialize")
			 {
				 Parameters =
				 {
					 new Const { Value = _dialog.InstanceName },
					 new Const { Type = typeof(string), Value = _dialog.ClientID },
				 }
			 };
			// The script key includes the instance name, so each instance registers its initialize
			// call only once per page.
			this.Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", this.ScriptWriter.Write(invokeInitialize), true);
			FunctionInvoke invokeRegister =
			 new FunctionInvoke("setFeedbackDialogInstance")
			 {
				 Parameters =
				 {
					 new Const { Value = _dialog.InstanceName }
				 }
			 };
			this.Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_register", this.ScriptWriter.Write(invokeRegister), true);
		}

		[Command]
		[return: CommandParameter("response")]
		public string Send(string feedback, string email)
		{
			// The email result is recorded first so the report step below can decide whether its
			// own failure is fatal.
			bool emailFailure = !EmailSender.SendFeedbackToAdministrators(ServiceFactory.Instance.Get<IConfiguration>(), feedback);

			try
			{
				string retVal = BugzScout.BugzScout.ReportInquiry("[Customer Feedback]: " + feedback, feedback, email);

				// An empty result counts as failure and is thrown into the catch below, where it
				// is handled like any other error.
				if (retVal == String.Empty)
				{
					throw new Exception("Case was not created");
				}
				return retVal;
			}
			catch (System.Exception)
			{
				// Rethrows only when the email also failed. If the email succeeded, a failed
				// report still returns an empty string, so the feedback counts as delivered.
				if (emailFailure)
				{
					throw;
				}
				return string.Empty;
			}
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		private sealed class SubmitFeedbackDialogTemplate : TemplatedControl
		{
			protected override System.Web.UI.ITemplate GetDefaultTemplate()
			{
				return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.SubmitFeedbackDialog.ascx"));
			}
		}
	}
}
