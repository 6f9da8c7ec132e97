/*
 * Shows a dialog offering New or Replace for the model named ModelName, and passes the user's
 * choice to the owning NewModel. OnInit builds the dialog. During rendering the client script is
 * initialized with the dialog's instance name. When IsVisible is set, a block is also registered
 * that opens the dialog on page ready. The two button callbacks are postbacks carrying "New" or
 * "Replace", which RaisePostBackEvent maps to CreateNewModel or ReplaceModel. The Cancel command
 * clears the parent's session variables instead.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	internal sealed class ModelAlreadyExistsDialog : CommandBasedCallbackableControl, IPostBackEventHandler
	{
		#region Fields

		/// <summary>
		/// The owner is required; the constructor rejects null.
		/// </summary>
		private readonly NewModel _parentModel;
		private Dialog _dialog;
		/// <summary>
		/// A plain field, not view state, so it must be set on every request in which the dialog
		/// should appear.
		/// </summary>
		private bool _isVisible;

		#endregion

		#region Constructors

		public ModelAlreadyExistsDialog(NewModel parentModel)
		{
			if (parentModel == null)
				throw new ArgumentNullException("parentModel");
			_parentModel = parentModel;
		}

		#endregion

		#region Properties

		public bool IsVisible
		{
			get { return _isVisible; }
			set { _isVisible = value; }
		}

		public string ModelName { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.ModelAlreadyExistsDialog.js"; }
		}

		#endregion

		#region Inherited Methods

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			_dialog = new Dialog
			{
				ShowStatusBar = false,
				ShowCloseButton = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = 400,
				Height = 180,
				Title = SR.ModelAlreadyExistsDialog_Title,
				Buttons = 
				{
					new DialogButton { Name = SR.DialogButton_New, CustomId = "_newButton",
						Handler = InstanceName + "._onNewButtonClick()"
					},
					new DialogButton { Name = SR.DialogButton_Replace, CustomId = "_replaceButton",
						Handler = InstanceName + "._onReplaceButtonClick()" 
					},
				},
				Content = new UserTemplate(EmbeddedResourceManager.GetVirtualPath(
						"QuaveRen.Server.Management.Resources.Templates.ModelAlreadyExistsDialog.ascx"))
			};

			Controls.Add(_dialog);
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			// Builds the client call initialize on this instance, passing the dialog's instance
			// name.
			var call = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
			{
				Parameters = { new Const { Value = _dialog.InstanceName } }
			};
			Page.ClientScript.RegisterClientScriptBlock(typeof (ModelAlreadyExistsDialog), InstanceName + "_initialize",
				ScriptWriter.Write(call), true);
			if (_isVisible)
			{
				// Both references post back to this control with the Command constants as
				// arguments, so the choice arrives in RaisePostBackEvent.
				string newReference = Page.ClientScript.GetPostBackEventReference(this, Command.New);
				string replaceReference = Page.ClientScript.GetPostBackEventReference(this, Command.Replace);
				// The jQuery ready wrapper opens the dialog after the page loads. ModelName is
				// escaped for the quoted script argument, and doubled braces emit literal braces.
				Page.ClientScript.RegisterClientScriptBlock(typeof(ModelAlreadyExistsDialog), InstanceName + "_show",
					string.Format("$(function() {{ {0}.show( '{1}', function() {{ {2} }}, function() {{ {3} }} ); }});",
						InstanceName, ModelName.JsEscape(), newReference, replaceReference), true);
			}
		}

		#endregion

		#region Implementation of IPostBackEventHandler

		public void RaisePostBackEvent(string eventArgument)
		{
			// Any argument other than "New" or "Replace" is ignored.
			switch (eventArgument)
			{
				case Command.New:
					_parentModel.CreateNewModel();
					return;
				case Command.Replace:
					_parentModel.ReplaceModel();
					return;
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// These values are used both when the postback references are rendered and when the
		/// argument is matched in the switch.
		/// </summary>
		private static class Command
		{
			public const string New = "New";
			public const string Replace = "Replace";
		}

		[Command]
		public void Cancel()
		{
			_parentModel.ClearSessionVariables();
		}

		#endregion
	}
}
