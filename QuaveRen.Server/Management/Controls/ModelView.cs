/*
 * Renders one model as an item in a model list: its icon, name, a report count link, a row of
 * command links and, on request, its version history. DataBind takes the model envelope from the
 * binding container, and CreateChildControls fills in the parts that do not depend on the mode.
 * Postbacks arrive in RaisePostBackEvent as "Command" or "Command$parameter" strings. These switch
 * the mode kept in ViewState, or rename or revert the model, and then refresh the item's update
 * panel. OnPreRender applies the current mode by rebinding the command repeater and the history
 * table. The parent List supplies URLs, dialog instance names and the message panel, and receives
 * the Clone and Delete postbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;
using System.Web;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Storage;
using TeslaDb.Client;
using TeslaDb.Common;
using Image = System.Web.UI.WebControls.Image;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ModelView : Panel, IPostBackEventHandler
    {
        /// <summary>
        /// Default shows the name with the full command set, Rename swaps the name for an editor
        /// with Update and Cancel, and History adds the versions table under the default commands.
        /// </summary>
        private enum ModelSelectionMode { Default, Rename, History };
        /// <summary>
        /// Client script templates: {0} is the client instance name of a dialog, and the remaining
        /// placeholders are the message text, model id or target URL.
        /// </summary>
        private const string ReportsCommand       = "javascript:{0}.show('{1}', '{2}');";
        private const string CreateQuery          = "?ModelName={0}&ReportAction=Create";
        private const string EditorQuery          = "?Id={0}";
        private const string EditorCommand        = "javascript:window.location='{0}';";
        private const string PermissionsCommand   = "javascript:{0}.show('{1}');";
        /// <summary>
        /// Wraps a postback script so it runs only when client-side page validation succeeds.
        /// </summary>
        private const string RenameUpdateCommand  = "javascript:if (Page_ClientValidate()) {0};";

        /// <summary>
        /// -1 marks the count as not yet computed, so the query runs at most once per control
        /// instance.
        /// </summary>
        private int _reportCount = -1;
        private bool _isSelected;

        /// <summary>
        /// Counts the reports in List whose ModelId equals this model's id; while List is null the
        /// value stays -1.
        /// </summary>
        private int ReportCount
        {
            get
            {
                if ((List != null) && (_reportCount < 0))
                    _reportCount = List.GetReports().Count(d => d.Value.ModelId == ModelId);
                return _reportCount;
            }
        }

        public ModelList List { get; set; }

        /// <summary>
        /// Set by DataBind, and replaced by the reverted envelope after a revert.
        /// </summary>
        internal IDocumentEnvelope<Model> Model { get; set; }

        private string ModelName
        {
            get { return Model.Value.Name; }
        }

        private string ModelId
        {
            get { return Model.Value.Id; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            // Deselecting resets the mode to Default and refreshes the update panel; selecting
            // only records the flag.
            set
            {
                _isSelected = value;
                if (_isSelected)
                    return;
                SelectionMode = ModelSelectionMode.Default;
                Update();
            }
        }

        private ModelSelectionMode SelectionMode
        {
            // The mode survives postbacks through ViewState; a missing entry reads as Default.
            get { return (ModelSelectionMode)(this.ViewState["SelectionMode"] ?? ModelSelectionMode.Default); }
            set { this.ViewState["SelectionMode"] = value; }
        }

        /// <summary>
        /// Raised when the user enters Rename or History mode, before the mode changes.
        /// </summary>
        public event EventHandler Selected;

        public override void DataBind()
        {
            // The binding container's data item must be an IDocumentEnvelope<Model>, or the cast
            // throws; base.DataBind is not called, so children are not data-bound here.
            Model = (IDocumentEnvelope<Model>)DataBinder.GetDataItem(BindingContainer);
        }

        protected override void CreateChildControls()
        {
            // Without a parent list none of the child controls are filled.
            if (List == null)
                return;

            Image icon = FindControl("_icon") as Image;
            if (icon != null)
                icon.ImageUrl = List.ModelIconUrl;

            ITextControl name = FindControl("_name") as ITextControl;
            if (name != null)
                name.Text = ModelName;

            HyperLink reports = FindControl("_reports") as HyperLink;
            if (reports != null)
            {
                var count = ReportCount;
                // With 3 reports the text is the count format applied to 3, and the link opens the
                // Reports dialog with a JS-escaped message naming the model plus the model id;
                // with 0 only the text is set and no link target.
                if (count > 0)
                {
                    reports.Text = string.Format(SR.ModelView_NReportsFormat, count);
                    reports.NavigateUrl = string.Format(ReportsCommand,
                                                        List.Reports.InstanceName,
                                                        string.Format(SR.ResourceListDialog_CannotDeleteModelFormat,
                                                                      ModelName).JsEscape(),
                                                        ModelId);
                }
                else
                    reports.Text = string.Format(SR.ModelView_NoReports);
            }
            // Kept hidden here; SetHistoryMode makes it visible during prerender when History mode
            // is active.
            Repeater versions = FindControl("_versions") as Repeater;
            if (versions != null)
                versions.Visible = false;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Runs after postback events have changed the mode, so the page renders the mode the
            // user just chose; an unknown value throws.
            switch (SelectionMode)
            {
                case ModelSelectionMode.Default:
                    SetDefaultMode();
                    break;
                case ModelSelectionMode.Rename:
                    SetRenameMode();
                    break;
                case ModelSelectionMode.History:
                    SetHistoryMode();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The editor is reset to the current name on every render, including after a
            // successful rename.
            ITextControl nameEditor = FindControl("_nameEditor") as ITextControl;
            if (nameEditor != null)
                nameEditor.Text = ModelName;

            // Runs after the mode switch so it can see whether SetHistoryMode bound a data source.
            UpdateVersions();
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // "Revert$5" gives command "Revert" and parameter "5"; an argument with two or more
            // '$' signs splits into more than two parts and is ignored without an update.
            var args = eventArgument.Split('$');
            if (args.Length == 0 || args.Length > 2)
                return;
            var command = args[0];
            var parameter = args.Length == 2 ? args[1] : null;
            switch (command)
            {
                case "Rename":
                    OnRename();
                    break;
                case "Update":
                    OnRenameUpdate();
                    break;
                case "Cancel":
                    OnRenameCancel();
                    break;
                case "History":
                    OnToggleHistory();
                    break;
                case "Revert":
                    // Convert.ToInt32 returns 0 for a null parameter and throws on non-numeric
                    // text.
                    OnRevertTo(Convert.ToInt32(parameter));
                    break;
            }
            // Every argument that passes the length check refreshes the panel, including
            // unrecognised commands.
            Update();
        }

        private void OnRename()
        {
            RegularExpressionValidator nameValidator = FindControl("_nameValidator") as RegularExpressionValidator;
            if (nameValidator != null)
            {
                // The validator gets its expression and message only when rename mode is entered.
                nameValidator.ValidationExpression = InputOutputProcessor.ResourceNameValidationExpression;
                nameValidator.ErrorMessage = SR.ResourceNameValidationErrorMessage;
            }
            OnSelected();
            SelectionMode = ModelSelectionMode.Rename;
        }

        private void OnRenameUpdate()
        {

            ITextControl nameEditor = FindControl("_nameEditor") as ITextControl;
            if (nameEditor == null)
                return;
            try
            {
                // Any exception from the rename, including a rejected name, is shown through the
                // validator, and the control stays in Rename mode.
                Rename(ModelName, nameEditor.Text);
            }
            catch (Exception e)
            {
                RegularExpressionValidator nameValidator = FindControl("_nameValidator") as RegularExpressionValidator;
                if (nameValidator != null)
                {
                    nameValidator.IsValid = false;
                    nameValidator.ErrorMessage = e.Message;
                }
                return;
            }
            // The in-memory envelope and label are updated only after the stored rename has
            // succeeded.
            Model.Value.Name = nameEditor.Text;
            ITextControl name = FindControl("_name") as ITextControl;
            if (name != null)
                name.Text = Model.Value.Name;
            SelectionMode = ModelSelectionMode.Default;
            // Redirecting to the same URL reloads the page with a plain GET, so the list is
            // rebuilt from storage rather than from posted state.
            Page.Response.Redirect(Page.Request.RawUrl);
        }

        private void OnRenameCancel()
        {
            SelectionMode = ModelSelectionMode.Default;
        }

        private void OnToggleHistory()
        {
            // Clicking History a second time goes through IsSelected, which resets the mode to
            // Default and refreshes the panel.
            if (SelectionMode == ModelSelectionMode.History)
            {
                IsSelected = false;
                return;
            }
            OnSelected();
            SelectionMode = ModelSelectionMode.History;
        }

        private void OnRevertTo(int version)
        {
            var revert = Revert(version);
            Model = revert;
            ChildControlsCreated = false; // to force update UI in EnsureChildControls
        }

        private void SetDefaultMode()
        {
            Control name = FindControl("_name");
            if (name != null)
                name.Visible = true;
            Control nameEditor = FindControl("_nameEditor");
            if (nameEditor != null)
                nameEditor.Visible = false;
            PopulateDefaultCommands();
        }

        private void SetRenameMode()
        {
            Control name = FindControl("_name");
            if (name != null)
                name.Visible = false;
            Control nameEditor = FindControl("_nameEditor");
            if (nameEditor != null)
                nameEditor.Visible = true;
            PopulateRenameCommands();
        }

        private void SetHistoryMode()
        {
            Repeater versions = FindControl("_versions") as Repeater;
            if (versions == null)
                return;
            versions.Visible = true;
            // Versions are bound newest first, and the item handler is attached before each bind.
            versions.DataSource = GetVersions();
            versions.ItemDataBound += VersionDataBound;
            versions.DataBind();
            PopulateDefaultCommands();
        }

        /// <summary>
        /// Opens its own session for each call and returns true when a draft of this model exists
        /// for the given user.
        /// </summary>
        internal static bool HasDraft(string modelId, string userName)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.FindModelDraft(modelId, userName) != null;
        }

        private void PopulateDefaultCommands()
        {
            Repeater commands = FindControl("_commands") as Repeater;
            if (commands != null)
            {
                var editor = ResolveClientUrl(List.ModelEditorUrl + string.Format(EditorQuery, ModelId));
                editor = string.Format(EditorCommand, editor);
                // The download link uses the envelope id in the path and the URL-escaped model
                // name as a query value.
                var file = ResolveClientUrl(string.Format("~/docs/models/{0}/download?save=true&zip=true&name={1}", Model.Id, Uri.EscapeDataString(ModelName)));
                var cm = Page.ClientScript;
                var hasDraft = HasDraft(ModelId, HttpContext.Current.User.Identity.Name);
                // The semantic model is recognised by comparing its id, as a string, with the
                // audit configuration id; it gets no Edit, Clone or Delete commands.
                var isSemanticModel = ModelId == AuditConfiguration.SemanticModelId.ToString();
                var commandList = new List<ResourceView.Command>();

                var rename = new ResourceView.Command(SR.ModelView_Rename, cm.GetPostBackClientHyperlink(this, "Rename"));
                var permission = new ResourceView.Command(SR.ModelView_Permissions,
                                                          string.Format(PermissionsCommand, List.Permissions.InstanceName, ModelId));
                var history = new ResourceView.Command(SR.ModelView_History, cm.GetPostBackClientHyperlink(this, "History"));
                var download = new ResourceView.Command(SR.ModelView_Download, file);


                // Order: Create Report (opens in a new window), Edit, Rename, Permissions,
                // History, Download, Clone, Delete, so a regular model with no reports gets 8
                // commands and the semantic model gets 5.
                commandList.Add(new ResourceView.Command(SR.ModelView_CreateReport, string.Empty, ResolveClientUrl(List.ReportUrl + string.Format(CreateQuery, ModelId)), "_blank"));
                if (!isSemanticModel)
                    commandList.Add(new ResourceView.Command(SR.ModelView_Edit, hasDraft ? SR.ModelView_DraftSavedMark : null, editor));
                commandList.AddRange(new[] {rename, permission, history, download});
                if (!isSemanticModel)
                    commandList.Add(new ResourceView.Command(SR.ModelView_Clone, cm.GetPostBackClientHyperlink(List, string.Join("$", "Clone", ModelId))));
                // Delete is offered only when no report uses the model; its postback script runs
                // as the confirmation dialog's callback, and the delete command object only
                // supplies that script.
                if ((ReportCount == 0) && !isSemanticModel)
                {
                    var delete = new ResourceView.Command(SR.ModelView_Delete, cm.GetPostBackClientHyperlink(List, string.Join("$", "Delete", ModelId)));
                    commandList.Add(new ResourceView.Command(SR.ModelView_Delete,
                                                             string.Format(@"javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});",
                                                                           List.DeleteConfirmationDialog.InstanceName,
                                                                           SR.ConfirmationDialog_DeleteAction,
                                                                           SR.ConfirmationDialog_ModelEntityType, ModelName.JsEscape(),
                                                                           delete.NavigateUrl)));
                }

                commands.DataSource = commandList;
                // The lambda adds the separator, link and description for each command row.
                commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
                commands.DataBind();
            }
        }
        private void PopulateRenameCommands()
        {
            Repeater commands = FindControl("_commands") as Repeater;
            if (commands == null)
                return;
            var cm = Page.ClientScript;
            // The Update postback fires only if the new name passes client-side validation.
            var update = string.Format(RenameUpdateCommand, cm.GetPostBackClientHyperlink(this, "Update"));
            commands.DataSource = new[] 
            {
                new ResourceView.Command(SR.ModelView_Update, update),
                new ResourceView.Command(SR.ModelView_Cancel, cm.GetPostBackClientHyperlink(this, "Cancel")),
            };
            commands.ItemDataBound += (_, args) => CommandDataBound(args.Item);
            commands.DataBind();
        }

        private void CommandDataBound(RepeaterItem container)
        {
            Image separator = container.FindControl("_commandSeparator") as Image;
            if (separator != null)
                if (container.ItemIndex == 0)
                    separator.Visible = false;
                else
                    separator.ImageUrl = List.CommandSeparatorUrl;

            HyperLink link = container.FindControl("_command") as HyperLink;
            if (link != null)
            {
                link.Text = ((ResourceView.Command)container.DataItem).Name;
                link.NavigateUrl = ((ResourceView.Command) container.DataItem).NavigateUrl;
                // The target is set only when the command names one, such as "_blank" for Create
                // Report.
                if(!String.IsNullOrEmpty(((ResourceView.Command)container.DataItem).NavigateUrlTarget))
                    link.Target = ((ResourceView.Command)container.DataItem).NavigateUrlTarget;
            }
            Control description = container.FindControl("_commandDescription");
            if (description != null)
            {
                // The description is made visible for every row; for commands without one the text
                // is empty.
                description.Visible = true;
                if (description is ITextControl)
                    ((ITextControl)description).Text = ((ResourceView.Command)container.DataItem).Description;
            }
        }

        private void UpdateVersions()
        {
            Repeater versions = FindControl("_versions") as Repeater;
            if (versions == null)
                return;
            // DataSource is set only during History prerender; with 4 versions count is 5, so the
            // borders span 6 rows and the header spacers span 5. Without a source count is 0 and
            // the borders span 1.
            var count = versions.DataSource == null ? 0 : ((ICollection)versions.DataSource).Count + 1;
            IAttributeAccessor left = FindControl("_leftBorder") as IAttributeAccessor;
            if (left != null)
                left.SetAttribute("rowspan", (1 + count).ToString());
            IAttributeAccessor right = FindControl("_rightBorder") as IAttributeAccessor;
            if (right != null)
                right.SetAttribute("rowspan", (1 + count).ToString());
            // Finds the header among the repeater's items; without a header the spacers keep their
            // markup values.
            RepeaterItem header = versions.Controls.OfType<RepeaterItem>().AsQueryable().FirstOrDefault(x => x.ItemType == ListItemType.Header);
            if (header == null)
                return;
            IAttributeAccessor actionSpacer = header.FindControl("_actionSpacer") as IAttributeAccessor;
            if (actionSpacer != null)
                actionSpacer.SetAttribute("rowspan", count.ToString());
            IAttributeAccessor versionSpacer = header.FindControl("_versionSpacer") as IAttributeAccessor;
            if (versionSpacer != null)
                versionSpacer.SetAttribute("rowspan", count.ToString());
            IAttributeAccessor dateSpacer = header.FindControl("_dateSpacer") as IAttributeAccessor;
            if (dateSpacer != null)
                dateSpacer.SetAttribute("rowspan", count.ToString());
        }

        private void VersionDataBound(object sender, RepeaterItemEventArgs e)
        {
            var container = e.Item;
            var envelope = (IDocumentEnvelope<Model>)container.DataItem;
            HyperLink revert = container.FindControl("_revert") as HyperLink;
            if (revert != null)
            {
                // Versions are bound newest first, so the first row is the current version and
                // gets no revert link; the others post back "Revert$<version>".
                if (container.ItemIndex == 0)
                    revert.Visible = false;
                else
                    revert.NavigateUrl = Page.ClientScript.GetPostBackClientHyperlink(this, string.Format("Revert${0}", envelope.Version));
            }
            ITextControl version = container.FindControl("_version") as ITextControl;
            if (version != null)
                version.Text = envelope.Version.ToString();
            ITextControl date = container.FindControl("_date") as ITextControl;
            // "d" formats the creation time as a short date in the current culture.
            if (date != null)
                date.Text = envelope.Created.ToString("d");
            ITextControl comment = container.FindControl("_comment") as ITextControl;
            if (comment != null)
                comment.Text = envelope.Comment;
        }

        private IDocumentEnvelope<Model>[] GetVersions()
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.GetCollection<Model>().GetRevisions(Model.Id).OrderByDescending(x => x.Version).ToArray();
        }

        private void Rename(string oldName, string newName)
        {
            // Renaming to the same name writes nothing and adds no history comment.
            if (oldName == newName)
                return;
            var userName = Context.User.Identity.Name;
            var comment = string.Format(SR.ModelView_RenameCommentTemplate, oldName, newName, userName);
            // The stored rename carries a comment recording the old name, the new name and the
            // current user.
            Model.Rename(newName, comment);
        }

        private IDocumentEnvelope<Model> Revert(int version)
        {
            string userName = Context.User.Identity.Name;
            string comment = string.Format(SR.ModelView_RevertCommentTemplate, version, userName);
            ModelEditorImpl.DeploymentResult deploymentResult;
            // The deployment result's messages go to the list's message panel, and its update
            // panel is refreshed so they appear in the partial render.
            IDocumentEnvelope<Model> revertResult = SemanticModelStorageDataSource.Revert(Model, version, comment, out deploymentResult);
            List.MessagePanel.Messages = deploymentResult.Messages;
            List.MessageUpdatePanel.Update();
            return revertResult;
        }

        private void Update()
        {
            // Refreshes only this item's update panel when the template contains one.
            UpdatePanel holder = FindControl("_holder") as UpdatePanel;
            if (holder != null)
                holder.Update();
        }

        private void OnSelected()
        {
            // Raised only when a handler is attached.
            if (Selected != null)
                Selected(this, EventArgs.Empty);
        }
    }
}
