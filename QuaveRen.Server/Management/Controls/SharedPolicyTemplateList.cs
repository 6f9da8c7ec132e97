/*
 * Shows the shared policy templates as a list, with a drop-down for the schedule security mode,
 * and handles selecting and deleting templates. InitializeTemplate adds the dialogs, binds the
 * security options and binds a repeater to the cached array from GetDataSource. The per-item
 * handlers link each SharedPolicyTemplateView back to this list and mark as selected the item
 * whose id is kept in view state. A delete arrives through RaisePostBackEvent as "Delete$<id>": it
 * removes the document from storage, then clears the cache and ChildControlsCreated so the list is
 * rebuilt from fresh data.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Scheduling;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class SharedPolicyTemplateList : TemplatedControl, IPostBackEventHandler
    {
        #region Implementation

        #region Types

        /// <summary>
        /// Pairs a display label with a security value for the drop-down. The property names Label
        /// and Security are the DataTextField and DataValueField strings used in
        /// InitializeTemplate, so renaming them breaks the binding.
        /// </summary>
        private struct SecurityOption
        {
            public SecurityOption(string label, ScheduleSecurity security) : this()
            {
                Label = label;
                Security = security;
            }

            public string Label { get; private set; }

            public ScheduleSecurity Security { get; private set; }
        }

        #endregion

        #region Statics

        /// <summary>
        /// The array order is the drop-down order, and it is also the index that
        /// SelectedSecurityOptionIndex returns. Each option carries a different Security value, so
        /// at most one option can match.
        /// </summary>
        private static readonly SecurityOption[] SecurityOptions = new[]
                                                                        {
                                                                            new SecurityOption(SR.SharedPolicyTemplateList_Security_PublicAccess, ScheduleSecurity.PublicAccess),
                                                                            new SecurityOption(SR.SharedPolicyTemplateList_Security_RoleAccess, ScheduleSecurity.RoleAccess),
                                                                            new SecurityOption(SR.SharedPolicyTemplateList_Security_PrivateSharing, ScheduleSecurity.PrivateSharing)
                                                                        };

        #endregion

        #region Variables

        /// <summary>
        /// Created lazily by SecurityConfiguration.
        /// </summary>
        private ScheduleSecurityConfiguration _security;
        private ResourceListDialog _scheduleListDialog;
        private ConfirmationDialog _deleteConfirmationDialog;
        /// <summary>
        /// The view currently marked as selected in this request, so the next selection can clear
        /// its highlight.
        /// </summary>
        private SharedPolicyTemplateView _selectedSharedPolicyTemplate;
        private NewSharedPolicyTemplate _newSharedPolicyTemplate;
        /// <summary>
        /// Per-request cache of the template documents; the repeater items are built in the same
        /// order as this array.
        /// </summary>
        private IDocumentEnvelope<SharedPolicyTemplate>[] _dataSource;

        #endregion

        #region Event Handler

        private void OnSecurityOptionChanged(object sender, EventArgs e)
        {
            // SelectedValue is the enum name produced by binding the Security field, which is why
            // Enum.Parse can turn it back into ScheduleSecurity.
            With<DropDownList>("_security", x =>
                {
                    if (x.SelectedIndex == -1)
                    {
                        return;
                    }

                    var security = (ScheduleSecurity) Enum.Parse(typeof (ScheduleSecurity), x.SelectedValue);
                    // The configuration is written and applied only when the value really changed,
                    // so a postback that keeps the same option does nothing.
                    if (SecurityConfiguration.Security != security)
                    {
                        SecurityConfiguration.Security = security;
                        SecurityConfiguration.Apply();
                    }
                });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reads IConfiguration from the service factory the first time it is needed. If no
        /// configuration service is registered, this returns null and tries again on the next
        /// access.
        /// </summary>
        private ScheduleSecurityConfiguration SecurityConfiguration
        {
            get
            {
                if (_security == null)
                {
                    var configuration = ServiceFactory.Instance.Get<IConfiguration>();
                    if (configuration != null)
                    {
                        _security = new ScheduleSecurityConfiguration(configuration);
                    }
                }

                return _security;
            }
        }

        private int SelectedSecurityOptionIndex
        {
            get
            {
                // Pairs each option with its position and finds the one that matches the current
                // setting. With PrivateSharing configured, for example, the result is index 2.
                var option = SecurityOptions
                    .Select((x, i) => new { Option = x, Index = i })
                    .SingleOrDefault(x => x.Option.Security == SecurityConfiguration.Security);

                // -1 leaves the drop-down with nothing selected when the configured value matches
                // no option.
                return option == null ? -1 : option.Index;
            }
        }

        #endregion

        #endregion

        #region Interface

        #region IPostBackEventHandler Members

        public void RaisePostBackEvent(string eventArgument)
        {
            // The argument is built by SharedPolicyTemplateView as "Delete$<id>". Splitting that
            // gives ["Delete", "<id>"]; any count other than two or three parts is ignored.
            var eventArgs = eventArgument.Split(new[] { '$' });
            if (eventArgs.Length < 2 || eventArgs.Length > 3)
            {
                return;
            }

            var name = eventArgs[0];
            var id = eventArgs[1];
            switch (name)
            {
                case "Delete":
                    var dataSource = GetDataSource();
                    var index = 0;
                    // A linear search for the id. If it is not found, index ends equal to Length,
                    // and the check below skips the delete.
                    for (; index < dataSource.Length; index++)
                    {
                        if (dataSource[index].Id == (DocumentId) id)
                        {
                            break;
                        }
                    }

                    if (index != dataSource.Length)
                    {
                        var repeater = Container.FindControl<Repeater>("_list");
                        if (repeater != null)
                        {
                            // Repeater.Items[index] matches dataSource[index] because the repeater
                            // was bound to this same cached array.
                            var item = repeater.Items[index];
                            var holder = item.FindControl("_holder") as UpdatePanel;
                            if (holder != null)
                            {
                                // Refreshes the UpdatePanel of the affected item so the partial
                                // postback sends it back to the browser.
                                holder.Update();
                            }
                        }

                        var envelope = dataSource[index];
                        StorageDataSource.DeleteSharedPolicyTemplate((string) envelope.Id);
                    }
                    break;
            }

            // This runs for any argument that passes the length check. Clearing the cache and
            // ChildControlsCreated makes ASP.NET rebuild the child controls and query storage
            // again on the next EnsureChildControls.
            _dataSource = null;
            ChildControlsCreated = false;
        }

        #endregion

        #endregion

        #region Base Overrides

        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.SharedPolicyTemplateList.ascx"));
        }

        protected override void InitializeTemplate()
        {
            // The dialogs are added before the callback check, so they exist in every request and
            // the item views can reference their instance names.
            _scheduleListDialog = new ResourceListDialog(ResourceListDialogType.Schedules);
            _newSharedPolicyTemplate = new NewSharedPolicyTemplate(this);
            _deleteConfirmationDialog = new ConfirmationDialog();

            Controls.Add(_scheduleListDialog);
            Controls.Add(_deleteConfirmationDialog);
            Controls.Add(_newSharedPolicyTemplate);

            // The drop-down and list binding are skipped during client callbacks and when there is
            // no page.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            With<DropDownList>("_security", x =>
                {
                    x.AutoPostBack = true;
                    x.DataSource = SecurityOptions;
                    x.DataTextField = "Label";
                    x.DataValueField = "Security";
                    x.DataBind();
                    x.SelectedIndex = SelectedSecurityOptionIndex;
                    x.SelectedIndexChanged += OnSecurityOptionChanged;
                });

            // The ItemCreated and ItemDataBound handlers are attached before DataBind so that they
            // fire for every item that bind creates.
            var list = Container.FindControl<Repeater>("_list");
            if (list == null)
            {
                return;
            }

            list.DataSource = GetDataSource();
            list.ItemCreated += OnSharedPolicyTemplateCreated;
            list.ItemDataBound += OnSharedPolicyTemplateDataBound;
            list.DataBind();
        }

        #endregion

        #region Properties

        public string SharedPolicyTemplateIconUrl
        {
            get
            {
                // The view-state properties below return an empty string when they were never set.
                return (string) ViewState["SharedPolicyTemplateIconUrl"] ?? string.Empty;
            }
            set
            {
                ViewState["SharedPolicyTemplateIconUrl"] = value;
            }
        }

        public string NewSharedPolicyTemplateIconUrl
        {
            get
            {
                return (string) ViewState["NewSharedPolicyTemplateIconUrl"] ?? string.Empty;
            }
            set
            {
                ViewState["NewSharedPolicyTemplateIconUrl"] = value;
            }
        }

        public string NewSharedPolicyTemplateEditorUrl
        {
            get
            {
                return (string)ViewState["NewSharedPolicyTemplateEditorUrl"] ?? string.Empty;
            }
            set
            {
                ViewState["NewSharedPolicyTemplateEditorUrl"] = value;
            }
        }

        public string CommandSeparatorUrl
        {
            get
            {
                return (string) ViewState["CommandSeparatorUrl"] ?? string.Empty;
            }
            set
            {
                ViewState["CommandSeparatorUrl"] = value;
            }
        }

        public string SharedPolicyTemplateEditorUrl
        {
            get
            {
                return (string)ViewState["SharedPolicyTemplateEditorUrl"] ?? string.Empty;
            }
            set
            {
                ViewState["SharedPolicyTemplateEditorUrl"] = value;
            }
        }

        internal string SelectedSharedPolicyTemplateId
        {
            get
            {
                // Kept in view state so that the selection survives postbacks and
                // OnSharedPolicyTemplateDataBound can highlight it again after a rebind.
                return (string) ViewState["SelectedSharedPolicyTemplateId"] ?? string.Empty;
            }
            set
            {
                ViewState["SelectedSharedPolicyTemplateId"] = value;
            }
        }

        internal ConfirmationDialog DeleteConfirmationDialog
        {
            get
            {
                return _deleteConfirmationDialog;
            }
        }

        internal ResourceListDialog ScheduleListDialog
        {
            get
            {
                return _scheduleListDialog;
            }
        }

        #endregion

        #region Methods

        private void OnSharedPolicyTemplateCreated(object sender, RepeaterItemEventArgs e)
        {
            // Items are wired only when a ScriptManager is present; without one, the views do not
            // get a List reference or a Selected handler.
            var manager = ScriptManager.GetCurrent(Page);
            var item = e.Item.FindControl("_view") as SharedPolicyTemplateView;
            if (manager == null || item == null)
            {
                return;
            }

            // Makes the view's postbacks asynchronous, and gives it the back-reference it needs
            // for icon URLs and dialogs.
            manager.RegisterAsyncPostBackControl(item);
            item.List = this;
            item.Selected += OnSharedPolicyTemplateSelected;
        }

        private void OnSharedPolicyTemplateDataBound(object sender, RepeaterItemEventArgs e)
        {
            var item = e.Item.FindControl("_view") as SharedPolicyTemplateView;
            // Only the item whose document id equals the stored selected id is marked as selected
            // and remembered.
            if (item == null || (DocumentId) SelectedSharedPolicyTemplateId != ((IDocumentInfo) e.Item.DataItem).Id)
            {
                return;
            }

            _selectedSharedPolicyTemplate = item;
            item.IsSelected = true;
        }

        private void OnSharedPolicyTemplateSelected(object sender, EventArgs e)
        {
            // Clears the highlight of the previous selection before the sender becomes the
            // selected view and its id is stored.
            if (_selectedSharedPolicyTemplate != null)
            {
                _selectedSharedPolicyTemplate.IsSelected = false;
            }

            _selectedSharedPolicyTemplate = (SharedPolicyTemplateView) sender;
            SelectedSharedPolicyTemplateId = (string) _selectedSharedPolicyTemplate.Model.Id;
            _selectedSharedPolicyTemplate.IsSelected = true;
        }

        /// <summary>
        /// Forces a fresh query and a rebuild of the child controls, in the same way as the end of
        /// RaisePostBackEvent.
        /// </summary>
        internal void InvalidateDataSource()
        {
            _dataSource = null;
            ChildControlsCreated = false;
        }

        private IDocumentEnvelope<SharedPolicyTemplate>[] GetDataSource()
        {
            // Queries storage once per request and caches the array; later calls in the same
            // request reuse it until it is cleared.
            return _dataSource ?? (_dataSource = StorageDataSource.SelectSharedPolicyTemplates(-1, 0, "Name").ToArray());
        }

        #endregion
    }
}
