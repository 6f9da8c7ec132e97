/*
 * Renders one user row of a management list, switching between a read-only view and an inline
 * editor, with the mode kept in view state. Postbacks reach RaisePostBackEvent as a single command
 * word. Edit and Cancel only change the mode, while Lock, Unlock, Enable, Disable and Update
 * change the bound UserContract and save it through UsersDataSource, which also returns the row to
 * the default mode. At prerender, Refresh copies Model into child controls found by ID and
 * rebuilds the command links, so Model must be set, for example by DataBind, before rendering. The
 * owning UserList supplies the icon, the separator image, the delete dialog and the role and
 * password scripts.
 */
namespace QuaveRen.Server.Management.Controls
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using QuaveRen.Server.Management.Resources;
	using QuaveRen.Server.Security;

	using Image = System.Web.UI.WebControls.Image;

	[ToolboxItem(false)]
	public sealed class UserView : Control, IPostBackEventHandler
	{
		/// <summary>
		/// Refresh picks the entry by index: 0 for a locked account, 1 for an active one and 2 for
		/// an inactive one.
		/// </summary>
		private static readonly Color[] NameColors = new[] { Color.Red, Color.FromArgb(63, 89, 122), Color.Gray };

		/// <summary>
		/// Runs client validation for the 'userView' group first, and issues the postback script
		/// inserted at {0} only when that validation passes.
		/// </summary>
		private const string UpdateCommand = "javascript:if (Page_ClientValidate('userView')) {0};";

		public UserList List { get; set; }
		
		internal UserContract Model { get; set; }

		private bool _isSelected;
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
				// Only deselection resets the row to default mode and redraws it, which closes an
				// open editor; setting true leaves the mode as it is.
				if (!_isSelected)
				{
					Selection = SelectionMode.Default;
					Update();
				}
			}
		}

		public override void DataBind()
		{
			// Takes the current data item of the binding container, so the control must sit inside
			// a data-bound template whose items are UserContract.
			Model = (UserContract)DataBinder.GetDataItem(BindingContainer);
        }

		private SelectionMode Selection
		{
			// A missing view-state entry means Default, so a fresh row starts read-only.
			get { return (SelectionMode)(ViewState["Selection"] ?? SelectionMode.Default); }
			set { ViewState["Selection"] = value; }
		}

		public event EventHandler Selected;

		private void Update()
		{
			// Redraws only when the template has an UpdatePanel with ID _holder; otherwise this
			// does nothing.
			var holder = FindControl("_holder") as UpdatePanel;
			if (holder != null)
			{
				holder.Update();
			}
		}

		private void OnEdit()
		{
			// Selected is raised before the mode changes, so subscribers run while this row is
			// still in default mode.
			OnSelected();
			Selection = SelectionMode.Edit;
		}

		private void OnSelected()
		{
			var handler = Selected;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			var tokens = eventArgument.Split('$');
			// Split always returns at least one element, so this accepts only an argument with no
			// '$'. For example, "Edit" gives one token and is handled, while "Delete$bob" gives
			// two and is ignored here, because deletes are posted to the owning list instead.
			if (tokens.Length > 0 && tokens.Length <= 1)
			{
				var command = tokens[0];
				// An unknown command matches no case but still falls through to the panel redraw
				// below.
				switch (command)
				{
					case Commands.Edit:
						OnEdit();
						break;
					case Commands.Update:
						OnEditApply();
						break;
					case Commands.Cancel:
						OnEditCancel();
						break;
					case Commands.Lock:
						// Lock, unlock, enable and disable save at once, and UpdateUser puts the
						// row back into default mode.
						Model.IsLockedOut = true;
						UpdateUser();
						break;
					case Commands.Unlock:
						Model.IsLockedOut = false;
						UpdateUser();
						break;
					case Commands.Enable:
						Model.Activity = true;
						UpdateUser();
						break;
					case Commands.Disable:
						Model.Activity = false;
						UpdateUser();
						break;
				}

				Update();
			}
		}

		protected override void CreateChildControls()
		{
			// Without an owning list, the icon keeps whatever URL the template gave it.
			if (List == null)
			{
				return;
			}

			var icon = FindControl("_icon") as Image;
			if (icon != null)
			{
				icon.ImageUrl = List.UserIconUrl;
			}
		}

		private bool CanChangeActivity
		{
			// Stops the signed-in user from changing their own account's activity; string !=
			// compares ordinally and is case-sensitive.
			get { return Model.Name != SecurityContext.CurrentIdentity.Name; }
		}

		private void Refresh()
		{
			var isDefault = Selection == SelectionMode.Default;
			var isEdit = Selection == SelectionMode.Edit;

			var name = FindControl("_name") as Label;
			if (name != null)
			{
				// Locked status takes precedence over activity: a locked, inactive user gets index
				// 0 (red), not 2.
				var ind = Model.IsLockedOut ? 0 : (Model.Activity ? 1 : 2);
				name.ForeColor = NameColors[ind];
				if (Model.IsLockedOut)
				{
					name.Text = string.Format("{0} {1}", Model.Name, SR.UserView_LockedHint);
					name.ToolTip = SR.UserView_LockedAccountTip;
				}
				else
				{
					name.Text = Model.Name;
					name.ToolTip = null;
				}
			}

			var activityCheckbox = FindControl("_activityCheckbox") as CheckBox;
			if (activityCheckbox != null)
			{
				activityCheckbox.Checked = Model.Activity;
				// The checkbox can only be changed in edit mode, and never for the current user's
				// own row.
				activityCheckbox.Enabled = isEdit && CanChangeActivity;
				activityCheckbox.ToolTip = Model.Activity ? SR.UserView_EnabledAccountTip : SR.UserView_DisabledAccountTip;
			}
			
			var description = FindControl("_description") as Label;
			var descriptionEditor = FindControl("_descriptionEditor") as TextBox;
			if (description != null && descriptionEditor != null)
			{
				// Label and editor get the same value, so switching modes shows consistent text;
				// visibility then picks the one matching the mode.
				description.Text = descriptionEditor.Text = Model.Description;
				descriptionEditor.Visible = isEdit;
				description.Visible = isDefault;
			}

			var email = FindControl("_email") as Label;
			var emailEditor = FindControl("_emailEditor") as TextBox;
			if (emailEditor != null && email != null)
			{
				email.Text = emailEditor.Text = Model.Email;
				emailEditor.Visible = isEdit;
				email.Visible = isDefault;
			}

			// Validator expressions are set only in edit mode.
			if (isEdit)
			{
				var emailValidator = FindControl("_emailValidator") as RegularExpressionValidator;
				if (emailValidator != null)
				{
					emailValidator.ValidationExpression = InputOutputProcessor.EmailValidationExpression;
					emailValidator.ErrorMessage = SR.EmailValidationErrorMessage;
				}

				var descriptionValidator = FindControl("_descriptionValidator") as RegularExpressionValidator;
				if (descriptionValidator != null)
				{
					descriptionValidator.ValidationExpression = InputOutputProcessor.StringValidationExpression;
					descriptionValidator.ErrorMessage = SR.StringValidationErrorMessage;
				}
			}

			// Commands are rebuilt on every prerender so they match the current mode and model.
			PopulateCommands();
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Refresh();
		}

		private void UpdateUser()
		{
			UsersDataSource.UpdateUser(Model);
			Selection = SelectionMode.Default;
		}

		private void OnEditApply()
		{
			// Only this row's validators are run; the other rows' editors are hidden and their
			// validators have no expression set.
			foreach (var id in new[] { "_emailValidator", "_descriptionValidator" })
			{
				var validator = FindControl(id) as BaseValidator;
				if (validator != null)
				{
					validator.Validate();
					// Stops at the first failing validator without saving, so the row stays in
					// edit mode.
					if (!validator.IsValid)
					{
						return;
					}
				}
			}

			var activityCheckbox = FindControl("_activityCheckbox") as CheckBox;
			if (activityCheckbox != null)
			{
				Model.Activity = activityCheckbox.Checked;
			}

			var descriptionEditor = FindControl("_descriptionEditor") as TextBox;
			if (descriptionEditor != null)
			{
				Model.Description = descriptionEditor.Text;
			}

			var emailEditor = FindControl("_emailEditor") as TextBox;
			if (emailEditor != null)
			{
				Model.Email = emailEditor.Text;
			}

			// Saves the edited model and leaves edit mode.
			UpdateUser();
		}

		private void OnEditCancel()
		{
			// Only leaves edit mode; Model is not changed, and the editors are refilled from it at
			// the next Refresh.
			Selection = SelectionMode.Default;
		}

		private static class Commands
		{
			public const string Edit = "Edit";
			public const string Update = "Update";
			public const string Cancel = "Cancel";
			public const string Unlock = "Unlock";
			public const string Lock = "Lock";
			public const string Enable = "Enable";
			public const string Disable = "Disable";
		}

		private void PopulateCommands()
		{
			var commands = FindControl("_commands") as Repeater;
			if (commands == null)
			{
				return;
			}

			var cs = Page.ClientScript;
			var list = new List<ResourceView.Command>();

			// Default mode lists Edit, then Delete if the user is deletable, then Enable or
			// Disable unless this is the current user, then Edit roles and Reset password, and
			// Unlock last when the account is locked.
			if (Selection == SelectionMode.Default)
			{
				list.Add(new ResourceView.Command(SR.UserView_EditAction, GetCommandUrl(Commands.Edit)));
				if (Model.IsDeletable)
				{
					// Posts "Delete$name" to the owning list, not to this row, and runs it only
					// from the confirmation dialog's callback; the name goes through JsEscape
					// because it sits inside a quoted script string.
					var writeBackUrl = cs.GetPostBackClientHyperlink(List, string.Join("$", "Delete", Model.Name));
					list.Add(new ResourceView.Command(SR.UserView_DeleteAction, string.Format("javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});", List.DeleteConfirmationDialog.InstanceName, SR.ConfirmationDialog_DeleteAction, SR.ConfirmationDialog_UserEntityType, Model.Name.JsEscape(), writeBackUrl)));
				}

				if (CanChangeActivity)
				{
					if (Model.Activity)
					{
						list.Add(new ResourceView.Command(SR.UserView_DisableAction, GetCommandUrl(Commands.Disable)));
					}
					else
					{
						list.Add(new ResourceView.Command(SR.UserView_EnableAction, GetCommandUrl(Commands.Enable)));
					}
				}
				list.Add(new ResourceView.Command(SR.UserView_EditRolesAction, List.GetEditRolesCommandString(Model.Name)));
                list.Add(new ResourceView.Command(SR.UserView_ResetPasswordAction, List.GetResetPasswordCommandScript(Model.Name)));

				if (Model.IsLockedOut)
				{
					list.Add(new ResourceView.Command(SR.UserView_UnlockAction, GetCommandUrl(Commands.Unlock)));
				}
			}
			else if (Selection == SelectionMode.Edit)
			{
				// Update is wrapped in UpdateCommand so that failed client validation blocks the
				// postback.
				list.Add(new ResourceView.Command(SR.UserView_UpdateAction, string.Format(UpdateCommand, GetCommandUrl(Commands.Update))));
				list.Add(new ResourceView.Command(SR.UserView_CancelAction, GetCommandUrl(Commands.Cancel)));
			}

			commands.DataSource = list;
			commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
			commands.DataBind();
        }

		private string GetCommandUrl(string command)
		{
			return Page.ClientScript.GetPostBackClientHyperlink(this, command);
		}

		private void CommandDataBound(RepeaterItem container)
		{
			var separator = container.FindControl("_commandSeparator") as Image;
			if (separator != null)
			{
				// The first item hides its separator, so separators appear only between commands.
				if (container.ItemIndex == 0)
				{
					separator.Visible = false;
				}
				else
				{
					separator.ImageUrl = List.CommandSeparatorUrl;
				}
			}

			var command = container.FindControl("_command") as HyperLink;
			if (command != null)
			{
				command.Text = ((ResourceView.Command)container.DataItem).Name;
				command.NavigateUrl = ((ResourceView.Command)container.DataItem).NavigateUrl;
				// Target is set only when the command supplies one.
				if (!string.IsNullOrEmpty(((ResourceView.Command)container.DataItem).NavigateUrlTarget))
				{
					command.Target = ((ResourceView.Command)container.DataItem).NavigateUrlTarget;
				}
			}

			var description = container.FindControl("_commandDescription");
			if (description != null)
			{
				// The description control is always shown, but it gets text only when it
				// implements ITextControl.
				description.Visible = true;
				if (description is ITextControl)
				{
					((ITextControl)description).Text = ((ResourceView.Command)container.DataItem).Description;
				}
			}
		}

		private enum SelectionMode
		{
			Default,
			Edit
		}
	}
}
