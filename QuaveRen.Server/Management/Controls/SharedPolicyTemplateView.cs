/*
 * Shows one shared policy template inside the list's repeater: an icon, the name, a count of
 * schedules and a row of commands. The owning SharedPolicyTemplateList is set as List when the
 * item is created, and both UpdateView and the command builder read URLs and dialog instance names
 * from it. Delete is offered only when no schedule policy uses the template. The delete link runs
 * the list's confirmation dialog, whose callback posts "Delete$<id>" back to the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Client;
using TeslaDb.Common;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class SharedPolicyTemplateView : ResourceView<SharedPolicyTemplate>
    {
        #region Constants

        /// <summary>
        /// Placeholders are the dialog instance name, the escaped message and the template id. With
        /// dialog "d" and id "7" this becomes javascript:d.show('&lt;message&gt;', '7');.
        /// </summary>
        private const string SchedulesCommand = "javascript:{0}.show('{1}', '{2}');";
        private const string EditorQuery = "?Id={0}";
        private const string EditorCommand = "javascript:window.location='{0}';";

        #endregion

        #region Interface

        internal SharedPolicyTemplateList List { get; set; }

        protected override void UpdateView()
        {
            // Without a List, only the base view update runs, because every value below comes from
            // the list.
            base.UpdateView();
            if (List == null)
            {
                return;
            }

            var icon = FindControl("_icon") as Image;
            if (icon != null)
            {
                icon.ImageUrl = List.SharedPolicyTemplateIconUrl;
            }

            var name = FindControl("_name") as ITextControl;
            if (name != null)
            {
                name.Text = ModelName;
            }

            // With schedules, the link opens the schedule list dialog with a message built from
            // the template name. With none, only the text is set and the link has no target.
            var schedules = FindControl("_schedules") as HyperLink;
            if (schedules != null)
            {
                var count = ScheduleCount();
                if (count > 0)
                {
                    schedules.Text = string.Format(SR.SharedPolicyTemplateView_SchedulesFormat, count);
                    schedules.NavigateUrl = string.Format(SchedulesCommand, List.ScheduleListDialog.InstanceName, string.Format(SR.ResourceListDialog_CannotDeleteScheduleTemplateFormat, ModelName).JsEscape(), Model.Id);
                }
                else
                {
                    schedules.Text = string.Format(SR.SharedPolicyTemplateView_NoSchedules);
                }
            }
        }

        public override void DataBind()
        {
            // The model is the data item of the binding container, which is the repeater item
            // bound to one template envelope.
            Model = (IDocumentEnvelope<SharedPolicyTemplate>) DataBinder.GetDataItem(BindingContainer);
        }

        #endregion

        #region Implementation

        protected override void PopulateDefaultCommands()
        {
            var list = FindControl("_commands") as Repeater;
            if (list != null)
            {
                // Appends "?Id=<id>" to the configured editor URL, resolves it for the client, and
                // wraps it in a window.location script.
                var editorUrl = ResolveClientUrl(List.SharedPolicyTemplateEditorUrl + string.Format(EditorQuery, Model.Id));
                editorUrl = string.Format(EditorCommand, editorUrl);
                var script = Page.ClientScript;
                var commands = new List<Command>()
                {
                    new Command(SR.SharedPolicyTemplate_Edit, editorUrl)
                };

                var schedules = ScheduleCount();
                // Delete is added only when the schedule count is zero, so a template still in use
                // offers Edit alone.
                if (schedules == 0)
                {
                    // This command only supplies its NavigateUrl: a postback to the list with the
                    // argument "Delete$<id>", which RaisePostBackEvent splits on '$'.
                    var deleteCommand = new Command(SR.SharedPolicyTemplateView_Delete, 
                        script.GetPostBackClientHyperlink(List, string.Join("$", "Delete", (string) Model.Id)));
                    // The doubled braces produce literal braces, so the postback script becomes
                    // the body of the function the confirmation dialog calls when the user
                    // confirms.
                    commands.Add(new Command(SR.SharedPolicyTemplateView_Delete, 
                        string.Format("javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});", List.DeleteConfirmationDialog.InstanceName, SR.ConfirmationDialog_DeleteAction, SR.ConfirmationDialog_SharedPolicyTemplateEntityType, ModelName.JsEscape(), deleteCommand.NavigateUrl)));
                }
                list.DataSource = commands;
                // The handler is attached before DataBind so that each command item is filled in
                // during the bind.
                list.ItemDataBound += (_, args) => CommandDataBound(args.Item);
                list.DataBind();
            }
        }

        private void CommandDataBound(RepeaterItem container)
        {
            var separator = container.FindControl("_commandSeparator") as Image;
            if (separator != null)
            {
                // The separator image is hidden before the first command and shown between the
                // following commands.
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
                command.Text = ((Command) container.DataItem).Name;
                command.NavigateUrl = ((Command) container.DataItem).NavigateUrl;
                // A target is set only when the command defines one, so links open in the same
                // window by default.
                if (!string.IsNullOrEmpty(((Command) container.DataItem).NavigateUrlTarget))
                {
                    command.Target = ((Command)container.DataItem).NavigateUrlTarget;
                }
            }

            var description = container.FindControl("_commandDescription");
            if (description != null)
            {
                description.Visible = true;

                var text = description as ITextControl;
                if (text != null)
                {
                    text.Text = ((Command) container.DataItem).Description;
                }
            }
        }

        /// <summary>
        /// This view supports no rename, so both rename hooks throw.
        /// </summary>
        protected override void PopulateRenameCommands()
        {
            throw new NotSupportedException();
        }

        protected override bool ValidateName(string id, string name)
        {
            throw new NotSupportedException();
        }

        private int ScheduleCount()
        {
            // Each call queries the data source again; UpdateView and PopulateDefaultCommands each
            // make their own call.
            return ScheduleDataSource.SelectSchedulePoliciesCountByTemplateId((string) Model.Id);
        }

        #endregion
    }
}
