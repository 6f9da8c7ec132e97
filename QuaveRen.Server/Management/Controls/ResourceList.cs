/*
 * Base for management lists of documents of type T, with sorting by column and per-row deletion.
 * Derived classes supply the envelopes through GetDataSource and the upload controls through
 * InitializeUpload. InitializeTemplate adds the upload controls, then a message panel inside an
 * update panel, then the delete confirmation dialog. BindHeader points the header sort links at
 * postbacks carrying "OrderBy$property$direction". Sort reads OrderBy and OrderByDirection from
 * ViewState, so the chosen order survives postbacks.
 */
namespace QuaveRen.Server.Management.Controls
{
    using System;
    using System.ComponentModel;
    using System.Web.UI;
    using System.Linq;
    using System.Web;
    using System.Web.UI.WebControls;
    using QuaveRen.Server.Management.Resources;
    using QuaveRen.Server.Security;
    using Documents;
    using TeslaDb.Common;
    using QuaveRen.Server.Extensibility;

    [ToolboxItem(false)]
    public abstract class ResourceList<T> : TemplatedControl where T : Document
    {
        private readonly ConfirmationDialog _deleteConfirmationDialog = new ConfirmationDialog();
        private UpdatePanel _messageUpdatePanel;
        private MessagePanel _messagePanel;

        internal abstract IDocumentEnvelope<T>[] GetDataSource();

        /// <summary>
        /// Like the other string settings here, returns an empty string rather than null when never
        /// set.
        /// </summary>
        public string CommandSeparatorUrl
        {
            get { return ViewState["CommandSeparatorUrl"] as string ?? string.Empty; }
            set { ViewState["CommandSeparatorUrl"] = value; }
        }

        public string OrderBy
        {
            get { return ViewState["OrderBy"] as string ?? string.Empty; }
            set { ViewState["OrderBy"] = value; }
        }

        public SortDirection OrderByDirection
        {
            // Falls back to Ascending when no direction has been stored.
            get { return (SortDirection)(ViewState["OrderByDirection"] ?? SortDirection.Ascending); }
            set { ViewState["OrderByDirection"] = value; }
        }

        public string ItemIconUrl
        {
            get { return ViewState["ItemIconUrl"] as string ?? string.Empty; }
            set { ViewState["ItemIconUrl"] = value; }
        }

        public string UploadIconUrl
        {
            get { return ViewState["UploadIconUrl"] as string ?? string.Empty; }
            set { ViewState["UploadIconUrl"] = value; }
        }

        internal string SelectedItemId
        {
            get { return ViewState["SelectedItemId"] as string ?? string.Empty; }
            set { ViewState["SelectedItemId"] = value; }
        }

        internal ConfirmationDialog DeleteConfirmationDialog
        {
            get { return _deleteConfirmationDialog; }
        }

        internal UpdatePanel MessageUpdatePanel
        {
            get { return _messageUpdatePanel; }
        }

        internal MessagePanel MessagePanel
        {
            get { return _messagePanel; }
        }

        protected override void InitializeTemplate()
        {
            base.InitializeTemplate();

            InitializeUpload();

            // With Conditional mode the message panel refreshes on a partial postback only when it
            // is updated explicitly or triggered by its own contents.
            Controls.Add(_messageUpdatePanel = new UpdatePanel { UpdateMode = UpdatePanelUpdateMode.Conditional });
            _messageUpdatePanel.ContentTemplateContainer.Controls.Add(_messagePanel = new MessagePanel());
            Controls.Add(_deleteConfirmationDialog);
        }

        protected abstract void InitializeUpload();

        protected virtual void BindHeader(RepeaterItem header)
        {
            var script = Page.ClientScript;
            // For example, ascLink("Created") posts back to this control with the argument
            // "OrderBy$Created$Asc".
            Func<string, string> ascLink =
                property => script.GetPostBackClientHyperlink(this, string.Join("$", "OrderBy", property, "Asc"));
            Func<string, string> descLink =
                property => script.GetPostBackClientHyperlink(this, string.Join("$", "OrderBy", property, "Desc"));

            With<HyperLink>(header, "_sortByNameAsc", x => x.NavigateUrl = ascLink("Name"));
            With<HyperLink>(header, "_sortByNameDesc", x => x.NavigateUrl = descLink("Name"));
            With<HyperLink>(header, "_sortByCreationDateAsc", x => x.NavigateUrl = ascLink("Created"));
            With<HyperLink>(header, "_sortByCreationDateDesc", x => x.NavigateUrl = descLink("Created"));
            With<HyperLink>(header, "_sortByCreatedByAsc", x => x.NavigateUrl = ascLink("CreatedBy"));
            With<HyperLink>(header, "_sortByCreatedByDesc", x => x.NavigateUrl = descLink("CreatedBy"));
            With<HyperLink>(header, "_sortByModifiedAsc", x => x.NavigateUrl = ascLink("Modified"));
            With<HyperLink>(header, "_sortByModifiedDesc", x => x.NavigateUrl = descLink("Modified"));
            With<HyperLink>(header, "_sortByModifiedByAsc", x => x.NavigateUrl = ascLink("ModifiedBy"));
            With<HyperLink>(header, "_sortByModifiedByDesc", x => x.NavigateUrl = descLink("ModifiedBy"));
        }

        protected IDocumentEnvelope<T>[] Sort(IDocumentEnvelope<T>[] dataSource)
        {
            // Name is the default key, so an empty or unrecognised OrderBy sorts by Value.Name.
            // LINQ ordering is stable and returns a new array, leaving dataSource untouched.
            Func<IDocumentEnvelope<T>, object> keys = x => x.Value.Name;

            switch (OrderBy)
            {
                case "Created": keys = x => x.Created; break;
                case "CreatedBy": keys = x => x.CreatedBy; break;
                case "Modified": keys = x => x.Modified; break;
                case "ModifiedBy": keys = x => x.ModifiedBy; break;
            }

            return OrderByDirection == SortDirection.Descending
                       ? dataSource.OrderByDescending(keys).ToArray()
                       : dataSource.OrderBy(keys).ToArray();
        }

        protected void DeleteById(IDocumentEnvelope<T>[] dataSource, string id)
        {
            // Ids are compared after converting the string to DocumentId. An id that is not found
            // makes the call do nothing.
            var index = Array.FindIndex(dataSource, it => it.Id == (DocumentId)id);
            if (index < 0)
                return;

            var list = Container.FindControl<Repeater>("_list");
            if (list != null)
            {
                // The position in dataSource is reused as the repeater row index, so dataSource
                // must be in the same order as the bound rows. A shorter repeater makes
                // Items[index] throw.
                var holder = list.Items[index].FindControl("_holder") as UpdatePanel;
                if (holder != null)
                    holder.Update();
            }

            // The row's panel has already been marked for update before the document itself is
            // deleted.
            dataSource[index].Delete();
        }
    }
}
