/*
 * Renders one theme entry in a theme list and builds its row of command links. UpdateView sets the
 * icon from the owning ThemeList and shows the default marker, while PopulateDefaultCommands and
 * PopulateRenameCommands fill the "_commands" repeater with Command items whose client postback
 * links target either this control or the List. CommandDataBound then formats each repeater item
 * from its Command. How many reports use this theme is counted once per instance and decides which
 * delete confirmation is shown. ValidateName checks every stored theme for a name clash before a
 * rename is accepted.
 */
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Common;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ThemeView : ResourceView<Theme>
    {
        /// <summary>
        /// Placeholders are {0} the dialog instance name, {1} the escaped theme name, {2} the theme
        /// id and {3} the script run on confirmation; the doubled braces produce literal braces for
        /// the JavaScript function body.
        /// </summary>
        private const string DeleteConfirmation = "javascript:{0}.show('{1}', '{2}', function(){{{3}}});";
        /// <summary>
        /// The update postback fires only when the page's client-side validators pass.
        /// </summary>
        private const string RenameUpdateCommand = "javascript:if (Page_ClientValidate()) {0};";

        public ThemeList List { get; set; }

        /// <summary>
        /// -1 means not yet counted; any value of zero or more is the cached count.
        /// </summary>
        private int _reportCount = -1;

        private int ReportCount
        {
            get
            {
                // The count is computed only when List is set; without a List it stays -1, which
                // PopulateDefaultCommands treats the same as zero reports.
                if (_reportCount < 0 && List != null)
                {
                    var reports = List.GetReports();
                    _reportCount = reports.Count(x => x.Value.ThemeId == Model.Id);
                }
                return _reportCount;
            }
        }

        protected override void UpdateView()
        {
            base.UpdateView();

            // The base update always runs; only the theme-specific icon and default marker need
            // both List and Model.
            if (List == null || Model == null)
            {
                return;
            }

            var image = FindControl("_icon") as Image;
            if (image != null)
            {
                image.ImageUrl = List.ItemIconUrl;
            }

            var isDefault = FindControl("_isDefault");
            if (isDefault != null)
            {
                isDefault.Visible = Model.Value.IsDefault;
            }
        }

        protected override void SetRenameMode()
        {
            // The default marker is hidden before the base switches to rename mode, so it does not
            // show beside the name editor.
            var isDefault = FindControl("_isDefault");
            if (isDefault != null)
            {
                isDefault.Visible = false;
            }

            base.SetRenameMode();
        }

        protected override void PopulateDefaultCommands()
        {
            var commands = FindControl("_commands") as Repeater;
            if (commands != null)
            {
                var clientScript = Page.ClientScript;
                var commandsData = new System.Collections.Generic.List<Command>
                {
                    new Command(SR.ThemeView_Rename, clientScript.GetPostBackClientHyperlink(this, "Rename")),
                    new Command(SR.ThemeView_Download, this.ResolveClientUrl(string.Format("~/docs/themes/{0}/download?save=true", Model.Id)))
                };

                string deleteCommand;
                // A theme still used by reports gets the related-items dialog; one with no reports
                // gets the plain delete confirmation. For example, three reports with ThemeId
                // equal to Model.Id select the DeleteConfirmation branch.
                var reportCount = ReportCount;
                if (reportCount > 0)
                {
                    // The event argument is "Delete$<id>" posted back to List, so the list, not
                    // this view, performs the deletion.
                    deleteCommand = clientScript.GetPostBackEventReference(List, string.Join("$", new[] {"Delete", (string)Model.Id}));
                    deleteCommand = string.Format(DeleteConfirmation, List.RelatedItemsDialog.InstanceName, ModelName.JsEscape(), Model.Id, deleteCommand);
                }
                else
                {
                    deleteCommand = clientScript.GetPostBackClientHyperlink(List, string.Join("$", new[] {"Delete", (string)Model.Id}));
                    deleteCommand = string.Format("javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});",
                        List.DeleteConfirmationDialog.InstanceName, SR.ConfirmationDialog_DeleteAction,
                        SR.ConfirmationDialog_ThemeEntityType, ModelName.JsEscape(), deleteCommand);
                }
                // Delete is always the last command.
                commandsData.Add(new Command(SR.ThemeView_Delete, deleteCommand));

                // Set-as-default is inserted at index 1, right after Rename, only for a theme that
                // is not already the default, giving Rename, SetAsDefault, Download, Delete.
                if (!Model.Value.IsDefault)
                {
                    commandsData.Insert(
                        1,
                        new Command(SR.ThemeView_SetAsDefault,
                            clientScript.GetPostBackClientHyperlink(List,
                                string.Join("$", new string[] {"SetAsDefault", (string)Model.Id}))));
                }
                commands.DataSource = commandsData;
                // CommandDataBound reads each item's Command from DataItem, so it must be attached
                // before DataBind.
                commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
                commands.DataBind();
            }
        }

        protected override void PopulateRenameCommands()
        {
            var commands = FindControl("_commands") as Repeater;
            if (commands == null)
            {
                return;
            }

            var clientScript = Page.ClientScript;
            // Update is gated by client validation, while Cancel posts back directly so it still
            // works with an invalid name.
            var updateReference = string.Format(RenameUpdateCommand, clientScript.GetPostBackClientHyperlink(this, "Update"));
            commands.DataSource = new[]
                {
                    new Command(SR.ThemeView_Update, updateReference),
                    new Command(SR.ThemeView_Cancel, clientScript.GetPostBackClientHyperlink(this, "Cancel"))
                };
            commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            commands.DataBind();
        }

        private void CommandDataBound(RepeaterItem container)
        {
            var commandSeparator = container.FindControl("_commandSeparator") as Image;
            if (commandSeparator != null)
            {
                // The first command has no separator in front of it; each later one gets the
                // list's separator image.
                if (container.ItemIndex == 0)
                {
                    commandSeparator.Visible = false;
                }
                else
                {
                    commandSeparator.ImageUrl = List.CommandSeparatorUrl;
                }
            }

            var command = container.FindControl("_command") as HyperLink;
            if (command != null)
            {
                command.Text = ((Command)container.DataItem).Name;
                command.NavigateUrl = ((Command)container.DataItem).NavigateUrl;
                // Target is set only for a non-empty value, leaving the hyperlink's own default
                // otherwise.
                if (!string.IsNullOrEmpty(((Command)container.DataItem).NavigateUrlTarget))
                {
                    command.Target = ((Command)container.DataItem).NavigateUrlTarget;
                }
            }

            var commandDescription = container.FindControl("_commandDescription");
            if (commandDescription != null)
            {
                // The description control is made visible for every item but gets text only when
                // it implements ITextControl.
                commandDescription.Visible = true;
                var textCommand = commandDescription as ITextControl;
                if (textCommand != null)
                {
                    textCommand.Text = ((Command)container.DataItem).Description;
                }
            }
        }

        protected override bool ValidateName(string id, string name)
        {
            // The name is valid when no theme with a different id has exactly the same name
            // (case-sensitive ==); the theme's own id is excluded, so keeping its current name
            // passes.
            var result = StorageDataSource.SelectThemes(int.MaxValue, 0, string.Empty)
                .FirstOrDefault(x => x.Id != id && x.Value.Name == name) == null;
            var validator = FindControl("_validator") as CustomValidator;
            if (validator != null)
            {
                // The result is pushed into the validator so the page shows the error next to the
                // name field.
                validator.IsValid = result;
            }
            return result;
        }
    }
}
