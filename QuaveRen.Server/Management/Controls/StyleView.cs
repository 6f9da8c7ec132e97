/*
 * Shows one report style row with its command links and name validation on rename. The default
 * commands are rename, download and a delete that first opens the list's confirmation dialog.
 * Rename mode replaces them with update and cancel. Each command is bound into the "_commands"
 * repeater through CommandDataBound, which uses the owning StyleList for separator images.
 */
using TeslaDb.Common;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class StyleView : ResourceView<ReportStyle>
	{
		/// <summary>
		/// Wraps a postback so it runs only when client-side validation passes. The doubled braces
		/// are needed because the text is a format string.
		/// </summary>
		private const string RenameUpdateCommand = "javascript:if (Page_ClientValidate()) {0};";

		public StyleList List { get; set; }

		protected override void UpdateView()
		{
			base.UpdateView();
			// Without the owning list there is no icon URL, so the base view is left as it is.
			if (List == null)
			{
				return;
			}
			Image icon = FindControl("_icon") as Image;
			if (icon != null)
			{
				icon.ImageUrl = List.ItemIconUrl;
			}
		}
		protected override void PopulateDefaultCommands()
		{
			Repeater commands = FindControl("_commands") as Repeater;
			if (commands != null)
			{
				ClientScriptManager cs = Page.ClientScript;
				List<ResourceView.Command> cmds = new List<Command>
				{
					new Command(SR.StyleView_Rename, cs.GetPostBackClientHyperlink(this, "Rename")),
					new Command(SR.StyleView_Download, ResolveClientUrl("~/docs/reportstyles/" + Model.Id + "/download?save=true"))
				};
				// This command is not added itself; its postback URL, which sends "Delete$id" to
				// the list, becomes the callback that runs after the user confirms in the dialog.
				var cmd = new Command(SR.StyleView_Delete, cs.GetPostBackClientHyperlink(List, string.Join("$", "Delete", (string)Model.Id)));
				// The style name is escaped for JavaScript because it is placed inside a quoted
				// script argument.
				cmds.Add(new Command(SR.StyleView_Delete, string.Format("javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});",
					List.DeleteConfirmationDialog.InstanceName,
					SR.ConfirmationDialog_DeleteAction,
					SR.ConfirmationDialog_StyleEntityType,
					ModelName.JsEscape(),
					cmd.NavigateUrl
					)));
				commands.DataSource = cmds;
				commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
				commands.DataBind();
			}
		}

		protected override void PopulateRenameCommands()
		{
			Repeater commands = FindControl("_commands") as Repeater;
			if (commands == null)
			{
				return;
			}
			ClientScriptManager cs = Page.ClientScript;
			string updateCommand = string.Format(RenameUpdateCommand, cs.GetPostBackClientHyperlink(this, "Update"));
			commands.DataSource = new[]
			{
				new Command(SR.StyleView_Update, updateCommand),
				new Command(SR.StyleView_Cancel, cs.GetPostBackClientHyperlink(this, "Cancel"))
			};
			commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
			commands.DataBind();
		}

		/// <summary>
		/// Shared binder for both command sets. It fills only the template parts that exist and
		/// leaves the link target unset when the command has none.
		/// </summary>
		private void CommandDataBound(RepeaterItem container)
		{
			Image separator = container.FindControl("_commandSeparator") as Image;
			if (separator != null)
			{
				// The first command is rendered without a visible separator.
				if (container.ItemIndex == 0)
				{
					separator.Visible = false;
				}
				else
				{
					separator.ImageUrl = List.CommandSeparatorUrl;
				}
			}
			HyperLink command = container.FindControl("_command") as HyperLink;
			if (command != null)
			{
				command.Text = ((Command)container.DataItem).Name;
				command.NavigateUrl = ((Command)container.DataItem).NavigateUrl;
				if (!string.IsNullOrEmpty(((Command)container.DataItem).NavigateUrlTarget))
				{
					command.Target = ((Command)container.DataItem).NavigateUrlTarget;
				}
			}
			Control commandVisiblilityCheck = container.FindControl("_commandDescription");
			if (commandVisiblilityCheck != null)
			{
				Control commandDescription = commandVisiblilityCheck;
				commandDescription.Visible = true;
				ITextControl textCommandDescription = commandDescription as ITextControl;
				if (textCommandDescription != null)
				{
					textCommandDescription.Text = ((Command)container.DataItem).Description;
				}
			}
		}

		protected override bool ValidateName(string id, string name)
		{
			// Scans all styles (a page size of int.MaxValue from offset 0) for another id with the
			// same name. Renaming a style to its own current name therefore still passes.
			bool isUnique = StorageDataSource.SelectStyles(int.MaxValue, 0, string.Empty).FirstOrDefault(x => x.Id != id && x.Value.Name == name) == null;
			CustomValidator validator = FindControl("_validator") as CustomValidator;
			if (validator != null)
			{
				validator.IsValid = isUnique;
			}
			return isUnique;
		}
	}
}
