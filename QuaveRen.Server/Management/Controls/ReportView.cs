/*
 * Renders one report as a row in a report list, showing its icon, a hint when another listed
 * report uses it as a subreport, its model's name and, when outdated, the model version it was
 * built against. Command links are bound through a Repeater. The default set offers rename,
 * download, preview and, for Rdlx reports when licensing allows, design; the rename set offers
 * update and cancel. Both sets pass through CommandDataBound, which fills each link and its
 * separator. List must be set, since the icon, model cache, separator image and report URLs all
 * come from it.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using QuaveRen.Server.Licensing;
using System.ComponentModel;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ReportView : ResourceView<Report>
    {
        #region Static Fields

        /// <summary>
        /// Format for the Update link: {0} is a postback script, which runs only if client
        /// validation of the 'resourceValidator' group passes.
        /// </summary>
        private const string RenameUpdateCommand = "javascript:if (Page_ClientValidate('resourceValidator')) {0};";
        /// <summary>
        /// {0} is the report id and {1} the URL-escaped report name; the query is appended to
        /// List.ReportUrl.
        /// </summary>
        private const string PreviewQuery = "?ReportId={0}&ReportAction=Preview&UiType=desktop&ReportName={1}";
        private const string DesignQuery = "?ReportId={0}&ReportAction=Design";

        #endregion

        #region Properties

        public ReportList List { get; set; }

        internal bool IsSubreport
        {
            // True when any report in the list's data source has this report's id among its
            // SubreportIds; reports with null SubreportIds are skipped rather than throwing.
            get { return (List != null) && List.GetDataSource().Any(d => (d.Value.SubreportIds != null) && d.Value.SubreportIds.Any(id=>id == Model.Id)); }
        }

        #endregion

        #region Overriden Methods

        protected override void UpdateView()
        {
            base.UpdateView();
            if (List == null)
                return;

            var icon = FindControl("_icon") as Image;
            if (icon != null) 
                icon.ImageUrl = List.ItemIconUrl;

            var info = FindControl("_info") as ITextControl;
            if (info != null)
                info.Text = IsSubreport ? SR.ReportView_SubreportHint : string.Empty;

            IDocumentEnvelope<Model> model;
            var modelId = Model.Value.ModelId;
            // Model name and version are filled only when the report has a model id and that model
            // is in the list's cache; otherwise both controls stay as the template left them.
            if (modelId != null && List.ModelCache.TryGetValue(modelId, out model))
            {
                var modelName = FindControl("_modelName") as ITextControl;
                if (modelName != null)
                    modelName.Text = model.Value.Name;

                var modelVersion = FindControl("_modelVersion") as ITextControl;
                if (modelVersion != null)
                {
                    var actualVersion = model.Version;
                    // Shows the report's recorded model version only when it differs from the
                    // cached model's current version, e.g. a report built against version 3 of a
                    // model now at version 5 shows "(3)".
                    if (Model.Value.ModelVersion != actualVersion)
                    {
                        ((Control)modelVersion).Visible = true;
                        modelVersion.Text = "(" + Model.Value.ModelVersion + ")";
                    }
                }
            }
        }

        protected override void PopulateDefaultCommands()
        {
            var commands = FindControl("_commands") as Repeater;

            if (commands == null)
                return;

            var cs = Page.ClientScript;
            // Download goes to the admin-download handler with save=true. Preview opens in a new
            // window at List.ReportUrl plus the preview query, e.g. id 42 named "Q1 Sales" gives
            // ?ReportId=42&ReportAction=Preview&UiType=desktop&ReportName=Q1%20Sales.
            var commandItems = new System.Collections.Generic.List<Command>
                                   {
                                       new Command(SR.ReportView_Rename,
                                           cs.GetPostBackClientHyperlink(this, "Rename")),
                                       new Command(SR.ReportView_Download,
                                           ResolveClientUrl(string.Format("~/admin-download?collection=reports&id={0}&save=true", Model.Id))),
                                       new Command(SR.ReportView_Preview,
                                           string.Empty,
                                           ResolveClientUrl(List.ReportUrl + string.Format(PreviewQuery, Model.Id, Uri.EscapeDataString(Model.Value.Name))),
                                           "_blank")
                                   };

            if (Model.Value.Type == ReportType.Rdlx && IsDesignSupported)
            {
                commandItems.Add(new Command(
                    SR.ReportView_Design, 
                    string.Empty,
                    ResolveClientUrl(List.ReportUrl + string.Format(DesignQuery, Model.Id)),
                    "_blank"));
            }

            commands.DataSource = commandItems;
            // The handler is attached before DataBind so that each item is filled as it is bound.
            commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            commands.DataBind();
        }

        /// <summary>
        /// Reads licenses from the service factory on every access. Returns true when there is no
        /// controller license at all, or when the designer add-on license is activated or in trial.
        /// Every other case returns false, including a missing license manager.
        /// </summary>
        static bool IsDesignSupported
        {
            get 
            {
                var licenseManager = ServiceFactory.Instance.Get<ILicenseManager>(); 
                if (licenseManager != null)
                {
                    // Check if license exists
                    var controllerLicense = licenseManager.GetLicenseInfo(SubjectFactory.GetControllerId());
                    var adv = licenseManager.GetLicenseInfo(SubjectFactory.GetDesignerAddonId());

                    // No license
                    if (controllerLicense == null)
                        return true;

                    // Addon exists and enabled
                    if (adv != null && (adv.Status == LicenseStatus.Activated || adv.Status == LicenseStatus.Trial)) 
                        return true;
                }
                return false;
            }
        }

        protected override void PopulateRenameCommands()
        {
            var commands = FindControl("_commands") as Repeater;

            if (commands == null)
                return;

            var cs = Page.ClientScript;
            var update = string.Format(RenameUpdateCommand,
                                       cs.GetPostBackClientHyperlink(this, "Update"));
            commands.DataSource = new[]
                                      {
                                          new Command(SR.ReportView_Update, update),
                                          new Command(SR.ReportView_Cancel,
                                                      cs.GetPostBackClientHyperlink(this, "Cancel"))
                                      };
            commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            commands.DataBind();
        }

        private void CommandDataBound(RepeaterItem container)
        {
            var separator = container.FindControl("_commandSeparator") as Image;
            if (separator != null)
            {
                // ItemIndex 0 is the first bound command, so separators appear only between links.
                if (container.ItemIndex == 0)
                {
                    separator.Visible = false; //first element -> no separator
                }
                else
                {
                    separator.ImageUrl = List.CommandSeparatorUrl;
                }
            }
            var command = container.FindControl("_command") as HyperLink;
            if (command != null)
            {
                command.Text = ((Command)container.DataItem).Name;
                command.NavigateUrl = ((Command)container.DataItem).NavigateUrl;
                // Target is set only when the command names one; otherwise the template's default
                // stays. Preview and Design use "_blank".
                if (!string.IsNullOrEmpty(((Command)container.DataItem).NavigateUrlTarget))
                {
                    command.Target = ((Command)container.DataItem).NavigateUrlTarget;
                }
            }
            var description = container.FindControl("_commandDescription");
            if (description == null) 
                return;

            // The description control is made visible whenever it exists, even when the command's
            // description is empty. Its text is set only if it is a text control.
            description.Visible = true;
            if (description is ITextControl)
                ((ITextControl)description).Text = ((Command)container.DataItem).Description;
        }

        /// <summary>
        /// Returns true for every id and name, so this override rejects no name, including one
        /// equal to the current name.
        /// </summary>
        protected override bool ValidateName(string id, string name)
        {
            // DisplayName can be equal to current
            return true;
        }

        protected override void DoRename(string newName)
        {
            // The second argument is a comment built from the resource template with the old name,
            // read before renaming, and the new name.
            Model.Rename(newName,
                         string.Format(SR.ReportView_RenameCommentTemplate, Model.Value.Name, newName));
        }

        #endregion
    }
}
