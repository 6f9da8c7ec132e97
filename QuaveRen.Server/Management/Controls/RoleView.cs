/*
 * Renders one role row in a management list: an icon, the HTML-encoded role name, three permission
 * checkboxes and a repeater of command links. The row switches between a read-only default mode
 * and an edit mode. The mode is kept in ViewState, so it survives postbacks, and OnPreRender
 * rebinds the checkboxes and commands to match it. Edit, Update and Cancel links post back to this
 * control, and RaisePostBackEvent changes the mode, saves changed permissions on Update and
 * refreshes the enclosing UpdatePanel. Delete, users and refresh links post back to the parent
 * List through client dialog scripts. DataBind must run before CreateChildControls and
 * OnPreRender, because both read Model.
 */
namespace QuaveRen.Server.Management.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using QuaveRen.Server.Management.Resources;

    [ToolboxItem(false)]
    public sealed class RoleView : Panel, IPostBackEventHandler
    {
        #region Properties

        /// <summary>
        /// Parent list that supplies the icon and separator URLs and the dialog instance names. It
        /// also receives the Delete and Refresh postbacks. CreateChildControls does nothing while
        /// this is null.
        /// </summary>
        public RoleList List { get; set; }

        /// <summary>
        /// Set only by DataBind in this code. Rendering and the postback handlers assume it is
        /// already set.
        /// </summary>
        internal RoleContract Model { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                // Setting true only records the flag. Setting false also forces Default mode and
                // refreshes the panel, so deselecting a row takes it out of edit mode.
                _isSelected = value;
                if (_isSelected)
                {
                    return;
                }

                Selection = SelectionMode.Default;
                Update();
            }
        }

        private SelectionMode Selection
        {
            get
            {
                // A missing ViewState entry reads as Default, so a new row starts read-only.
                return (SelectionMode)(ViewState["Selection"] ?? SelectionMode.Default);
            }

            set
            {
                ViewState["Selection"] = value;
            }
        }

        private CheckBox AllowUploadCheckBox
        {
            get
            {
                // These child lookups may return null when the template lacks the control, which
                // is why callers go through IfNotNull.
                return FindControl("_uploadPermissions") as CheckBox;
            }
        }

        private CheckBox AllowScheduleCheckBox
        {
            get
            {
                return FindControl("_schedulePermissions") as CheckBox;
            }
        }

        private CheckBox AllowAssignSystemTagsCheckBox
        {
            get
            {
                return FindControl("_assignSystemTagsPermissions") as CheckBox;
            }
        }

        #endregion

        #region Events

        public event EventHandler Selected;

        #endregion

        #region Overrides

        public override void DataBind()
        {
            // Takes the current data item from the binding container, for example a repeater item.
            // A non-null item that is not a RoleContract throws InvalidCastException.
            // base.DataBind is not called, so child controls are not data-bound here.
            Model = (RoleContract)DataBinder.GetDataItem(BindingContainer);
        }

        protected override void CreateChildControls()
        {
            if (List == null)
            {
                return;
            }

            var icon = FindControl("_icon") as Image;
            if (icon != null)
            {
                icon.ImageUrl = List.RoleIconUrl;
            }

            var name = FindControl("_name") as ITextControl;
            if (name != null)
            {
                // The name is HTML-encoded before it reaches the text control.
                name.Text = InputOutputProcessor.HtmlEncode(Model.Name);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // After an Edit postback, ViewState holds Edit, so this render shows enabled
            // checkboxes and the Update/Cancel commands. Any value other than the two modes falls
            // through to the exception.
            switch (Selection)
            {
                case SelectionMode.Default:
                    SetDefaultMode();
                    return;

                case SelectionMode.Edit:
                    SetEditMode();
                    return;
            }

            throw new ArgumentOutOfRangeException();
        }

        #endregion

        #region State

        private static class Command
        {
            public const string Edit = "Edit";
            public const string Update = "Update";
            public const string Cancel = "Cancel";
        }

        /// <summary>
        /// {0} is the dialog instance name, {1} the escaped role name and {2} the postback script
        /// run as the dialog callback. The doubled braces come out as literal braces.
        /// </summary>
        private const string PermissionsCommand = "javascript:{0}.show('{1}', function() {{ {2} }})";

        #endregion

        #region Actions

        private void SetDefaultMode()
        {
            InitPermissionCheckBoxes(false);

            PopulateDefaultCommands();
        }

        private void SetEditMode()
        {
            InitPermissionCheckBoxes(true);

            PopulateEditCommands();
        }

        /// <summary>
        /// The checked state always mirrors Model; the boxes are editable only in edit mode.
        /// </summary>
        private void InitPermissionCheckBoxes(bool enabled)
        {
            AllowUploadCheckBox.IfNotNull(allowUpload =>
            {
                allowUpload.Checked = Model.AllowReportUpload;
                allowUpload.Enabled = enabled;
            });

            AllowScheduleCheckBox.IfNotNull(allowSchedule =>
            {
                allowSchedule.Checked = Model.AllowReportSchedule;
                allowSchedule.Enabled = enabled;
            });

            AllowAssignSystemTagsCheckBox.IfNotNull(allowAssignSystemTags =>
            {
                allowAssignSystemTags.Checked = Model.AllowAssignSystemTags;
                allowAssignSystemTags.Enabled = enabled;
            });
        }

        private void PopulateDefaultCommands()
        {
            var repeater = FindControl("_commands") as Repeater;
            if (repeater == null)
            {
                return;
            }

            var script = Page.ClientScript;
            var roleName = Model.Name;
            var commands = new List<ResourceView.Command>();

            if (Model.IsEditable)
            {
                commands.Add(new ResourceView.Command(SR.RoleView_EditAction, script.GetPostBackClientHyperlink(this, Command.Edit)));
            }

            if (Model.IsDeletable)
            {
                // A role with related items is deleted through the related-users dialog rather
                // than the plain confirmation dialog.
                if (Model.HasRelatedItems)
                {
                    // For a role named Editors this yields "Delete$Editors". It is posted to List,
                    // not to this control.
                    string args = string.Format("{0}${1}", "Delete", roleName);
                    string post = script.GetPostBackEventReference(List, args);
                    string relatedUsersCommand = string.Format(
                        "javascript:{0}.remove('{1}', function(){{ {2} }});", List.RelatedUsersDialog.InstanceName, roleName.JsEscape(), post);
                    commands.Add(new ResourceView.Command(SR.RoleView_DeleteAction, relatedUsersCommand));
                }
                else
                {
                    // Builds the same "Delete$name" argument, passed to the confirmation dialog
                    // along with the action label, entity-type label and escaped name.
                    var validationArgs = string.Join("$", "Delete", Model.Name);
                    var validationPost = script.GetPostBackClientHyperlink(List, validationArgs);
                    var deletionScript = string.Format(
                        "javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});",
                        List.DeleteConfirmationDialog.InstanceName,
                        SR.ConfirmationDialog_DeleteAction,
                        SR.ConfirmationDialog_RoleEntityType,
                        Model.Name.JsEscape(),
                        validationPost);
                    commands.Add(new ResourceView.Command(SR.RoleView_DeleteAction, deletionScript));
                }
            }

            // The users command is added in every case. Its callback posts "Refresh" to List after
            // the users dialog closes.
            var refreshPost = script.GetPostBackClientHyperlink(List, "Refresh");
            commands.Add(new ResourceView.Command(SR.RoleView_UsersAction, string.Format(PermissionsCommand, List.UsersInRole.InstanceName, roleName.JsEscape(), refreshPost)));

            repeater.DataSource = commands;
            // Each item is filled by CommandDataBound while the DataBind call below runs.
            repeater.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            repeater.DataBind();
        }

        private void PopulateEditCommands()
        {
            var repeater = FindControl("_commands") as Repeater;
            if (repeater == null)
            {
                return;
            }

            var script = Page.ClientScript;

            // Edit mode offers only Update and Cancel, and both post back to this control.
            repeater.DataSource = new[]
            {
                new ResourceView.Command(SR.RoleView_UpdateAction, script.GetPostBackClientHyperlink(this, Command.Update)),
                new ResourceView.Command(SR.RoleView_CancelAction, script.GetPostBackClientHyperlink(this, Command.Cancel)),
            };
            repeater.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            repeater.DataBind();
        }

        private void CommandDataBound(RepeaterItem container)
        {
            var separator = container.FindControl("_commandSeparator") as Image;
            if (separator != null)
            {
                // The first item hides its separator, so separators appear only between commands.
                // With three commands, items 1 and 2 show one each.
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

                // The target is set only when the command has one; otherwise the hyperlink keeps
                // its default.
                if (!string.IsNullOrEmpty(((ResourceView.Command)container.DataItem).NavigateUrlTarget))
                {
                    command.Target = ((ResourceView.Command)container.DataItem).NavigateUrlTarget;
                }
            }

            var commandDescription = container.FindControl("_commandDescription");
            if (commandDescription != null)
            {
                commandDescription.Visible = true;

                var commandDescriptionText = commandDescription as ITextControl;
                if (commandDescriptionText != null)
                {
                    commandDescriptionText.Text = ((ResourceView.Command)container.DataItem).Description;
                }
            }
        }

        #endregion

        #region Commands

        public void RaisePostBackEvent(string eventArgument)
        {
            const char Separator = '$';

            var arguments = eventArgument.Split(Separator);
            // Split always returns at least one element, so this rejects only arguments containing
            // '$'. "Edit" passes, while "Delete$Editors", which is meant for List, is ignored.
            if (arguments.Length <= 0 || arguments.Length > 1)
            {
                return;
            }

            var command = arguments[0];

            // An unrecognised single-token command changes nothing but still reaches Update below.
            switch (command)
            {
                case Command.Edit:
                    {
                        OnEdit();
                        break;
                    }

                case Command.Update:
                    {
                        OnEditApply();
                        break;
                    }

                case Command.Cancel:
                    {
                        OnEditCancel();
                        break;
                    }
            }

            Update();
        }

        private void OnEdit()
        {
            // Listeners are notified before the mode switches to Edit.
            OnSelected();

            Selection = SelectionMode.Edit;
        }

        private void OnEditApply()
        {
            // Values come from the checkboxes as posted back, reflecting what the user ticked in
            // edit mode.
            var allowUpload = AllowUploadCheckBox.IfNotNull(checkBox => checkBox.Checked);
            var allowSchedule = AllowScheduleCheckBox.IfNotNull(checkBox => checkBox.Checked);
            var allowAssignSystemTags = AllowAssignSystemTagsCheckBox.IfNotNull(checkBox => checkBox.Checked);

            SetPermissions(allowUpload, allowSchedule, allowAssignSystemTags);

            Selection = SelectionMode.Default;
        }

        private void OnEditCancel()
        {
            Selection = SelectionMode.Default;
        }

        private void SetPermissions(bool allowUpload, bool allowSchedule, bool allowAssignSystemTags)
        {
            // If nothing changed, no data-source call is made. For example, ticking and then
            // unticking upload before pressing Update saves nothing.
            if (Model.AllowReportUpload == allowUpload && Model.AllowReportSchedule == allowSchedule &&
                Model.AllowAssignSystemTags == allowAssignSystemTags)
            {
                return;
            }

            // Model is changed before the update call, so the following render shows the new
            // values.
            Model.AllowReportUpload = allowUpload;
            Model.AllowReportSchedule = allowSchedule;
            Model.AllowAssignSystemTags = allowAssignSystemTags;

            RolesDataSource.UpdateRole(Model);
        }

        #endregion

        #region Helper methods

        private void Update()
        {
            // Only the enclosing "_holder" UpdatePanel is refreshed, and only if the template
            // contains it.
            var holder = FindControl("_holder") as UpdatePanel;
            if (holder != null)
            {
                holder.Update();
            }
        }

        #endregion

        #region Event helpers

        private void OnSelected()
        {
            // Copying to a local variable makes the null check and the invocation use the same
            // delegate.
            var handler = Selected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region State

        /// <summary>
        /// A plain field, not ViewState, so it is not kept across requests unless IsSelected is
        /// assigned again.
        /// </summary>
        private bool _isSelected;

        #endregion

        /// <summary>
        /// Stored in ViewState through Selection.
        /// </summary>
        private enum SelectionMode
        {
            Default,
            Edit,
        }
    }
}
