/*
 * Lists reports in a repeater and drives bulk actions on the rows whose checkboxes are checked.
 * Report data is loaded once per request into a cached array, sorted either in storage or, for
 * model name, in memory through a cache of models keyed by id. The Delete, Categories and
 * Permissions buttons don't change anything themselves; each registers a startup script that opens
 * a client dialog with the chosen ids. A confirmed delete posts back "Delete$id$id…", which
 * RaisePostBackEvent handles together with "OrderBy$field$direction" sort links. After any
 * postback event both caches are cleared and the child controls are marked for rebuilding, so the
 * list is bound again with fresh data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Kept out of the designer toolbox, since the list only works inside its embedded
    /// ReportList.ascx template.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class ReportList : ResourceList<Report>, IPostBackEventHandler
    {
        private SubreportDeleteConfirmationDialog _subreportDeleteConfirmationDialog;
        private ChangePermissionsDialog _permissionsDialog;
        private AssignCategoriesDialog _assignCategoriesDialog;
        /// <summary>
        /// Reports for the current request; null means not loaded yet, and InvalidateDataSource
        /// resets it.
        /// </summary>
        private IDocumentEnvelope<Report>[] _dataSource;
        /// <summary>
        /// Models keyed by model id, built on first use of ModelCache and used only to sort by
        /// model name.
        /// </summary>
        private Dictionary<string, IDocumentEnvelope<Model>> _modelCache;
        /// <summary>
        /// Row view currently highlighted, so a new selection can turn the old one off.
        /// </summary>
        private ReportView _selectedReport;

        private static bool ShowModel
        {
            // Fixed to true, so ColumnsCount is 8 and ModelNameDisplayStyle is the empty string.
            get { return true; }
        }

        public static int ColumnsCount
        {
            get { return ShowModel ? 8 : 7; }
        }

        public static string ModelNameDisplayStyle
        {
            get { return ShowModel ? "" : "display: none; "; }
        }

        public string ReportUrl
        {
            // Kept in view state so it survives postbacks; an unset value reads as an empty
            // string.
            get { return (string)ViewState["ReportUrl"] ?? string.Empty; }
            set { ViewState["ReportUrl"] = value; }
        }

        internal ChangePermissionsDialog Permissions
        {
            get { return _permissionsDialog; }
        }

        internal SubreportDeleteConfirmationDialog SubreportDeleteConfirmationDialog
        {
            get { return _subreportDeleteConfirmationDialog; }
        }

        /// <summary>
        /// Clearing ChildControlsCreated makes the control build its children again when next
        /// needed, and with both caches null that rebuild reads reports and models afresh.
        /// </summary>
        internal void InvalidateDataSource()
        {
            _dataSource = null;
            _modelCache = null;
            ChildControlsCreated = false;
        }

        internal Dictionary<string, IDocumentEnvelope<Model>> ModelCache
        {
            get
            {
                // Grouping by id before ToDictionary keeps only the first envelope per id, so two
                // models sharing id "m1" give one entry instead of a duplicate-key exception.
                return _modelCache ?? (_modelCache = SemanticModelStorageDataSource.Select().GroupBy(x => x.Value.Id)
                                                                                           .ToDictionary(x => x.Key, x => x.FirstOrDefault()));
            }
        }

        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.ReportList.ascx"));
        }

        protected override void InitializeUpload()
        {
            Controls.Add(new UploadReport(this));
        }

        protected override void InitializeTemplate()
        {
            base.InitializeTemplate();

            // The dialogs are added on every initialization, callbacks included, before the early
            // returns, so their instance names exist whenever a handler writes a script that uses
            // them.
            Controls.Add(_subreportDeleteConfirmationDialog = new SubreportDeleteConfirmationDialog());
            Controls.Add(_permissionsDialog = new ChangePermissionsDialog(PermissionSubject.Report));
            Controls.Add(_assignCategoriesDialog = new AssignCategoriesDialog());

            // Callbacks and controls outside a page skip binding and the button wiring below.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            var list = Container.FindControl<Repeater>("_list");
            if (list == null)
            {
                return;
            }

            // The handlers are attached before DataBind so ItemCreated and ItemDataBound fire for
            // the rows built by this bind.
            list.DataSource = GetDataSource();
            list.ItemCreated += OnReportCreated;
            list.ItemDataBound += OnReportDataBound;
            list.DataBind();
            this.With<Button>("_deleteButton", x => x.Click += DeleteClickHandler);
            this.With<Button>("_categoriesButton", x => x.Click += CategoriesClickHandler);
            this.With<Button>("_permissionsButton", x => x.Click += PermissionsClickHandler);
        }

        /// <summary>
        /// Collects views whose "_select" checkbox is checked; rows without a ReportView or
        /// checkbox are skipped, and a missing repeater gives an empty list.
        /// </summary>
        private IEnumerable<ReportView> GetSelectedReports()
        {
            var selected = new List<ReportView>();
            var list = Container.FindControl<Repeater>("_list");
            if (list == null)
            {
                return selected;
            }
            selected.AddRange(
                list.Items.Cast<RepeaterItem>()
                    .Select(item => item.FindControl("_view"))
                    .OfType<ReportView>()
                    .Select(reportView => new { reportView, selectCheckBox = reportView.FindControl("_select") as CheckBox })
                    .Where(a => a.selectCheckBox != null && a.selectCheckBox.Checked)
                    .Select(a => a.reportView)
            );
            return selected;
        }

        private void ShowDeleteConfirmationDialog()
        {
            // The separator closes one quotation and opens the next, so names A and B become A,
            // closing quote, delimiter, opening quote, B; the outermost quotes are not added here.
            var separator = SR.ConfirmationDialog_ClosingQuotation + SR.ConfirmationDialog_Delimiter + SR.ConfirmationDialog_OpeningQuotation;
            string reportNames = string.Join(separator, GetSelectedReports().Select(x => x.ModelName));
            var functionBody = new System.Text.StringBuilder();
            functionBody.Append("function() {");
            // The confirm function posts back to this control with "Delete" and the ids joined by
            // '$', which RaisePostBackEvent splits again.
            functionBody.Append(Page.ClientScript.GetPostBackClientHyperlink(
                this,
                String.Join("$", "Delete", String.Join("$", GetSelectedReports().Select(x => x.Model.Id)))));
            functionBody.Append("}");

            var dialogShowCall = new MethodInvoke(
                new Const {Value = DeleteConfirmationDialog.InstanceName},
                "show")
            {
                Parameters = {
                    new Const {Type = typeof(string), Value = SR.ConfirmationDialog_DeleteAction},
                    new Const {Type = typeof(string), Value = SR.ConfirmationDialog_ReportEntityType},
                    new Const {Type = typeof(string), Value = reportNames},
                    new Const {Value = functionBody.ToString()}
                }
            };

            var jsWriter = new ScriptWriter();
            // As a startup script the show call runs when the returned page loads, registered once
            // per dialog type and key.
            Page.ClientScript.RegisterStartupScript(
                DeleteConfirmationDialog.GetType(),
                "openDeleteConfirmationDialog",
                jsWriter.Write(dialogShowCall),
                true
                );
        }

        /// <summary>
        /// Opens the subreport warning for one document, passing its script-escaped name and its
        /// id.
        /// </summary>
        private void ShowSubreportDeleteConfirmationDialog<T>(ResourceView<T> view) where T : Document
        {
            var document = view.Model;

            var dialogShowCall = new MethodInvoke(
                new Const {Value = SubreportDeleteConfirmationDialog.InstanceName},
                "show")
            {
                Parameters = {
                    new Const {Type = typeof(string), Value = document.Value.Name.JsEscape()},
                    new Const {Type = typeof(string), Value = (string)document.Id},
                }
            };

            var jsWriter = new ScriptWriter();
            Page.ClientScript.RegisterStartupScript(
                SubreportDeleteConfirmationDialog.GetType(),
                "openSubreportDeleteConfirmationDialog",
                jsWriter.Write(dialogShowCall),
                true
                );
        }

        /// <summary>
        /// Blocks deleting a subreport that some unselected report still uses. If subreport S is
        /// used by M1 and M2 and only S and M1 are checked, M2 is unselected, so the subreport
        /// dialog opens for S and the general confirmation is not shown.
        /// </summary>
        private void DeleteClickHandler(object sender, EventArgs eventArgs)
        {
            var selected = GetSelectedReports().ToArray();
            if (selected.Length == 0)
            {
                return;
            }

            // Check sub reports are removed with master report
            var allReports = GetDataSource();
            var selectedIds = new HashSet<DocumentId>(selected.Select(r => r.Model.Id));
            foreach (var subreportView in selected.Where(x => x.IsSubreport))
            {
                var report = subreportView.Model;
                // A report with null SubreportIds counts as using no subreports.
                var masterReports = allReports.Where(x => x.Value.SubreportIds != null && x.Value.SubreportIds.Contains(report.Id));
                if (masterReports.Any(masterReport => !selectedIds.Contains(masterReport.Id)))
                {
                    ShowSubreportDeleteConfirmationDialog(subreportView);
                    return;
                }
            }

            ShowDeleteConfirmationDialog();
        }

        private void PermissionsClickHandler(object sender, EventArgs eventArgs)
        {
            // Ids are joined with ';' and the trailing one trimmed, so ids a and b are sent as
            // "a;b".
            var selected = GetSelectedReports().Select(report => report.Model.Id).ToArray();
            if (selected.Length == 0)
            {
                return;
            }
            var reportIds = new System.Text.StringBuilder();
            foreach (var id in selected)
            {
                reportIds.Append((string)id);
                reportIds.Append(";");
            }
            var dialogShowCall = new MethodInvoke(
                new Const {Value = Permissions.InstanceName},
                "show")
            {
                Parameters = {
                    new Const {Type = typeof(string), Value = reportIds.ToString().TrimEnd(';')}
                }
            };

            var jsWriter = new ScriptWriter();
            Page.ClientScript.RegisterStartupScript(
                Permissions.GetType(),
                "openPermissionDialog",
                jsWriter.Write(dialogShowCall),
                true
                );
        }

        /// <summary>
        /// Each call returns a session from ServiceFactory that the caller disposes.
        /// </summary>
        static IDocumentSession CreateClient()
        {
            return ServiceFactory.Get<IDocumentSession>();
        }
        private void CategoriesClickHandler(object sender, EventArgs eventArgs)
        {
            var selected = GetSelectedReports().Select(x => (string) x.Model.Id).ToArray();
            if (selected.Length == 0)
            {
                return;
            }
            // Both the report ids and the category ids they all share are sent to the dialog
            // joined by '$'.
            var reportIds = String.Join("$", selected);
            var choices = String.Join("$", GetCommonCategories(selected));

            var dialogShowCall = new MethodInvoke(
                new Const { Value = _assignCategoriesDialog.InstanceName },
                "show")
            {
                Parameters =
                {
                    new Const {Type = typeof (string), Value = reportIds},
                    new Const {Type = typeof (string), Value = choices} }
            };

            var jsWriter = new ScriptWriter();
            Page.ClientScript.RegisterStartupScript(
                _assignCategoriesDialog.GetType(),
                "openAssignCategoriesDialog",
                jsWriter.Write(dialogShowCall),
                true
            );
        }

        /// <summary>
        /// Intersects the tag ids of all given reports. The aggregate starts from null so the first
        /// report's tags become the starting set; tags {t1,t2} and {t2,t3} give {t2}, and a report
        /// with null Tags makes the result empty. ToList forces the lazy query to run before the
        /// session is disposed.
        /// </summary>
        static IEnumerable<string> GetCommonCategories(IEnumerable<string> reportIds)
        {
            using (var store = CreateClient())
            {
                return reportIds
                    .Select(reportId => store.Get<Report>(reportId).Value)
                    .Select(report => report.Tags ?? Enumerable.Empty<DocumentId>())
                    .Select(tags => tags.Select(tag => tag))
                    .Aggregate((IEnumerable<DocumentId>)null,
                        (current, filter) =>
                            current == null ?
                            filter :
                            current.Intersect(filter))
                    .Select(id => (string) id)
                    .ToList();
            }
            
        }

        /// <summary>
        /// Handles the postback arguments "OrderBy$field$direction" and "Delete$id$id…"; other
        /// commands do nothing, but the data source is invalidated after every event so the list is
        /// rebuilt.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            var args = eventArgument.Split('$');
            if (args.Length < 1)
            {
                return;
            }

            switch (args[0])
            {
                case "OrderBy":
                    // Sorting needs exactly three parts; any direction other than "Desc" sorts
                    // ascending.
                    if (args.Length == 3)
                    {
                        OrderBy = args[1];
                        OrderByDirection = args[2] == "Desc" ? SortDirection.Descending : SortDirection.Ascending;
                    }
                    break;

                case "Delete":
                    // The store refuses to delete a subreport while a report still uses it, so
                    // the selected masters go before their subreports.
                    var ids = args.Skip(1).Select(id => new DocumentId(id))
                        .OrderBy(id => GetDataSource().Any(x => x.Value.SubreportIds != null && x.Value.SubreportIds.Contains(id))).ToArray();
                    // The ids are removed in one call on a session disposed right after.
                    using(var store = ServiceFactory.Get<IDocumentSession>()) {
                        store.GetCollection<Report>().Remove(ids);
                    }
                    // Panels are refreshed before InvalidateDataSource runs, so the lookup uses
                    // the list as currently cached; an id not found there updates nothing.
                    foreach (var id in ids)
                    {
                        UpdateReportPanel((string)id);
                    }
                    break;
            }

            InvalidateDataSource();
        }

        /// <summary>
        /// Repeater item i is taken to be the row for data source entry i, since the repeater was
        /// bound to that same array.
        /// </summary>
        private void UpdateReportPanel(string reportId)
        {
            var reports = GetDataSource();
            int i;
            for (i = 0; i < reports.Length; i++)
            {
                if (reports[i].Id == (DocumentId)reportId) break;
            }
            if (i != reports.Length)
            {
                var list = Container.FindControl<Repeater>("_list");
                if (list != null)
                {
                    var panel = list.Items[i].FindControl("_holder") as System.Web.UI.UpdatePanel;
                    panel?.Update();
                }
            }
        }

        /// <summary>
        /// Header rows get sort links; each report row's view is registered for asynchronous
        /// postback, linked back to this list, and its Selected event routed here.
        /// </summary>
        private void OnReportCreated(object sender, RepeaterItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Header)
            {
                BindHeader(e.Item);
                return;
            }

            var scriptManager = ScriptManager.GetCurrent(Page);
            var view = e.Item.FindControl("_view") as ReportView;
            if (scriptManager == null || view == null)
            {
                return;
            }
            scriptManager.RegisterAsyncPostBackControl(view);
            view.List = this;
            view.Selected += OnReportSelected;
        }

        protected override void BindHeader(RepeaterItem header)
        {
            base.BindHeader(header);

            var manager = Page.ClientScript;
            // These links post back "OrderBy$ModelName$Asc" or "…$Desc", which RaisePostBackEvent
            // turns into OrderBy and OrderByDirection.
            With<HyperLink>(header, "_sortByModelNameAsc",
                x => x.NavigateUrl = manager.GetPostBackClientHyperlink(this, String.Join("$", "OrderBy", "ModelName", "Asc"))
                );
            With<HyperLink>(header, "_sortByModelNameDesc",
                x => x.NavigateUrl = manager.GetPostBackClientHyperlink(this, String.Join("$", "OrderBy", "ModelName", "Desc"))
                );
        }

        private void OnReportDataBound(object sender, RepeaterItemEventArgs e)
        {
            var view = e.Item.FindControl("_view") as ReportView;
            // Only the row whose id equals SelectedItemId is marked, which restores the selection
            // after each bind.
            if (view == null || (DocumentId)SelectedItemId != ((IDocumentInfo)e.Item.DataItem).Id)
            {
                return;
            }

            _selectedReport = view;
            _selectedReport.IsSelected = true;
        }

        /// <summary>
        /// Turns off the previous row, then stores the new id in SelectedItemId so later binds
        /// select the same report.
        /// </summary>
        private void OnReportSelected(object sender, EventArgs e)
        {
            if (_selectedReport != null)
            {
                _selectedReport.IsSelected = false;
            }

            _selectedReport = (ReportView)sender;
            SelectedItemId = (string)_selectedReport.Model.Id;
            _selectedReport.IsSelected = true;
        }

        /// <summary>
        /// Model name is not a report field, so that sort resolves names through ModelCache and
        /// sorts in memory; every other column is passed to storage as text, so OrderBy "Name"
        /// descending becomes "Name DESC" and an empty OrderBy is passed unchanged.
        /// </summary>
        internal override IDocumentEnvelope<Report>[] GetDataSource()
        {
            if (_dataSource == null)
            {
                var orderBy = OrderBy;
                if (orderBy == "ModelName")
                {
                    var reports = StorageDataSource.SelectReports()
                                                   .Select(report => new { report, modelName = GetModelName(report) });
                    _dataSource = (
                        OrderByDirection == SortDirection.Ascending ?
                        reports.OrderBy(x => x.modelName) :
                        reports.OrderByDescending(x => x.modelName)
                    ).Select(x => x.report).ToArray();
                }
                else
                {
                    if (!String.IsNullOrEmpty(orderBy))
                    {
                        orderBy += OrderByDirection == SortDirection.Descending ? " DESC" : " ASC";
                    }
                    _dataSource = StorageDataSource.SelectReports(orderBy: orderBy);
                }
            }
            return _dataSource;
        }

        /// <summary>
        /// Returns the empty string when the report has no model id, the model is not cached, or
        /// its name is null, so the sort never meets a null key.
        /// </summary>
        private string GetModelName(IDocumentEnvelope<Report> report)
        {
            if (String.IsNullOrEmpty(report.Value.ModelId))
            {
                return String.Empty;
            }

            IDocumentEnvelope<Model> model;
            return ModelCache.TryGetValue(report.Value.ModelId, out model) ? model.Value.Name ?? String.Empty : String.Empty;
        }
    }
}
