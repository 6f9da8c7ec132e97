/*
 * Lists roles from RolesDataSource in a repeater, with sorting, selection, creation and deletion.
 * InitializeTemplate adds four dialogs to the control tree and, outside callbacks, binds the list
 * and wires the create link. Client links post back $-separated arguments such as
 * OrderBy$Name$Desc, which RaisePostBackEvent splits and dispatches; the branches that act end by
 * rebinding through Refresh. The sort settings and the selected role name live in view state. They
 * survive postbacks, and the selection is reapplied each time rows are rebound.
 */
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Errors;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class RoleList : TemplatedControl, IPostBackEventHandler
    {
        /// <summary>
        /// These names form the first $-separated part of the postback arguments handled in
        /// RaisePostBackEvent.
        /// </summary>
        internal static class Command
        {
            public const string Delete = "Delete";
            public const string OrderBy = "OrderBy";
            public const string Refresh = "Refresh";
        }
        /// <summary>
        /// A string.Format template in which doubled braces are literal braces. With dialog
        /// instance dlg and postback script P it yields javascript:dlg.show(function() { P });.
        /// </summary>
        private const string CreateRoleCommand = "javascript:{0}.show(function() {{ {1} }});";
        private ConfirmationDialog _deleteConfirmationDialog;
        private RoleUsersDialog _usersInRoleDialog;
        private CreateRoleDialog _createRoleDialog;
        private RoleView _selectedRole;
        private RoleRelatedItemsDialog _relatedItemsDialog;
        public string RoleIconUrl
        {
            get
            {
                // Each URL property here falls back to an empty string when unset, so readers
                // never get null.
                return (string)(this.ViewState["RoleIconUrl"] ?? string.Empty);
            }
            set
            {
                this.ViewState["RoleIconUrl"] = value;
            }
        }
        public string NewRoleIconUrl
        {
            get
            {
                return (string)(this.ViewState["NewRoleIconUrl"] ?? string.Empty);
            }
            set
            {
                this.ViewState["NewRoleIconUrl"] = value;
            }
        }
        public string CommandSeparatorUrl
        {
            get
            {
                return (string)(this.ViewState["CommandSeparatorUrl"] ?? string.Empty);
            }
            set
            {
                this.ViewState["CommandSeparatorUrl"] = value;
            }
        }
        public string OrderBy
        {
            get
            {
                // An unset sort column defaults to Name and the direction to Ascending.
                // GetDataSource turns that pair into the expression Name.
                return (string)(this.ViewState["OrderBy"] ?? "Name");
            }
            set
            {
                this.ViewState["OrderBy"] = value;
            }
        }
        public SortDirection OrderByDirection
        {
            get
            {
                return (SortDirection)(this.ViewState["OrderByDirection"] ?? SortDirection.Ascending);
            }
            set
            {
                this.ViewState["OrderByDirection"] = value;
            }
        }
        internal string SelectedRole
        {
            get
            {
                return (string)(this.ViewState["SelectedRole"] ?? string.Empty);
            }
            set
            {
                this.ViewState["SelectedRole"] = value;
            }
        }
        internal RoleUsersDialog UsersInRole
        {
            get
            {
                return this._usersInRoleDialog;
            }
        }
        internal RoleRelatedItemsDialog RelatedUsersDialog
        {
            get
            {
                return this._relatedItemsDialog;
            }
        }
        internal ConfirmationDialog DeleteConfirmationDialog
        {
            get
            {
                return this._deleteConfirmationDialog;
            }
        }
        public void CreateRole(string name, bool allowUpload, bool allowSchedule, bool allowAssignSystemTags)
        {
            // Null or empty names fail as missing. Names the pattern accepts are still rejected
            // when they are only whitespace, for example three spaces.
            if (string.IsNullOrEmpty(name))
            {
                throw new ValidationException(SR.RoleNameRequiredErrorMessage);
            }
            Regex regex = new Regex(InputOutputProcessor.RoleNameValidationExpression);
            if (!regex.IsMatch(name) || name.Trim().Length == 0)
            {
                throw new ValidationException(SR.RoleNameValidationErrorMessage);
            }
            RolesDataSource.InsertRole(new RoleContract
            {
                Name = name,
                AllowReportUpload = allowUpload,
                AllowReportSchedule = allowSchedule,
                AllowAssignSystemTags = allowAssignSystemTags
            });
        }
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.RoleList.ascx"));
        }
        /// <summary>
        /// The dialogs are added unconditionally. Binding the list and setting the icon and
        /// create-link URLs happen only when a page exists and the request is not a callback.
        /// </summary>
        protected override void InitializeTemplate()
        {
            this.Controls.Add(this._deleteConfirmationDialog = new ConfirmationDialog());
            this.Controls.Add(this._createRoleDialog = new CreateRoleDialog(this));
            this.Controls.Add(this._usersInRoleDialog = new RoleUsersDialog());
            this.Controls.Add(this._relatedItemsDialog = new RoleRelatedItemsDialog());
            if (this.Page != null && !this.Page.IsCallback)
            {
                this.Refresh();
                ClientScriptManager manager = this.Page.ClientScript;
                this.With<Image>("_newIcon", delegate(Image x)
                {
                    x.ImageUrl = this.NewRoleIconUrl;
                });
                this.With<HyperLink>("_create", delegate(HyperLink x)
                {
                    // The create link opens the create dialog and hands its show method a function
                    // that posts back Refresh to this control.
                    x.NavigateUrl = string.Format(CreateRoleCommand, this._createRoleDialog.InstanceName, manager.GetPostBackEventReference(this, "Refresh"));
                });
            }
        }
        public void RaisePostBackEvent(string eventArgument)
        {
            if (string.IsNullOrEmpty(eventArgument))
            {
                return;
            }
            string[] parts = eventArgument.Split(new char[]
			{
				'$'
			});
            // Example: OrderBy$Name$Desc splits into three parts and sorts by Name descending. Any
            // third part other than Desc means ascending, and any other part count is ignored.
            switch (parts[0])
            {
                case "OrderBy":
                    if (parts.Length == 3)
                    {
                        this.OrderBy = parts[1];
                        this.OrderByDirection = ((parts[2] == "Desc") ? SortDirection.Descending : SortDirection.Ascending);
                        this.Refresh();
                    }
                    break;
                case "Delete":
                    // The role is everything after Delete$, not parts[1], so Delete$a$b deletes
                    // role a$b. Delete or Delete$ alone yields an empty name, and nothing happens.
                    string role = (eventArgument.Length > "Delete".Length + 1) ? eventArgument.Substring("Delete".Length + 1) : "";
                    if (role.Length > 0)
                    {
                        this.DeleteRole(role);
                    }
                    break;
                case "Refresh":
                    this.Refresh();
                    break;
            }
        }
        private void DeleteRole(string role)
        {
            RolesDataSource.DeleteRole(new RoleContract
            {
                Name = role
            });
            this.Refresh();
        }
        /// <summary>
        /// Queries roles in the current order, rebinds the _list repeater and asks the _listHolder
        /// update panel to update. If no _list is found, the query still runs but nothing is bound.
        /// The handlers are attached before DataBind because ItemCreated and ItemDataBound fire
        /// during it.
        /// </summary>
        private void Refresh()
        {
            ICollection<RoleContract> dataSource = this.GetDataSource();
            Repeater repeater = this.Container.FindControl<Repeater>("_list");
            if (repeater != null)
            {
                repeater.DataSource = dataSource;
                repeater.ItemCreated += new RepeaterItemEventHandler(this.OnRoleCreated);
                repeater.ItemDataBound += new RepeaterItemEventHandler(this.OnRoleDataBound);
                repeater.DataBind();
                this.With<UpdatePanel>("_listHolder", delegate(UpdatePanel x)
                {
                    x.Update();
                });
            }
        }
        private void OnRoleCreated(object sender, RepeaterItemEventArgs e)
        {
            // Header rows only get the sort links. Other rows are set up only when a ScriptManager
            // exists and the row holds a RoleView named _view. Such a row is registered as an
            // asynchronous postback control, given a back reference to this list and hooked to
            // selection.
            if (e.Item.ItemType == ListItemType.Header)
            {
                this.BindHeader(e.Item);
                return;
            }
            ScriptManager current = ScriptManager.GetCurrent(this.Page);
            RoleView view = e.Item.FindControl("_view") as RoleView;
            if (current == null || view == null)
            {
                return;
            }
            current.RegisterAsyncPostBackControl(view);
            view.List = this;
            view.Selected += new EventHandler(this.OnReportSelected);
        }
        private void BindHeader(Control header)
        {
            ClientScriptManager manager = this.Page.ClientScript;
            // The two links post back OrderBy$Name$Asc and OrderBy$Name$Desc, the exact format
            // RaisePostBackEvent parses.
            TemplatedControl.With<HyperLink>(header, "_sortByNameAsc", delegate(HyperLink x)
            {
                x.NavigateUrl = manager.GetPostBackClientHyperlink(this, string.Join("$", new string[]
				{
					"OrderBy",
					"Name",
					"Asc"
				}));
            });
            TemplatedControl.With<HyperLink>(header, "_sortByNameDesc", delegate(HyperLink x)
            {
                x.NavigateUrl = manager.GetPostBackClientHyperlink(this, string.Join("$", new string[]
				{
					"OrderBy",
					"Name",
					"Desc"
				}));
            });
        }
        private void OnRoleDataBound(object sender, RepeaterItemEventArgs e)
        {
            RoleView roleView = e.Item.FindControl("_view") as RoleView;
            // Rebinding recreates the row views, so the stored name is matched against each row's
            // RoleContract to mark the selection again. The cast runs only once a view has been
            // found.
            if (roleView != null && this.SelectedRole == ((RoleContract)e.Item.DataItem).Name)
            {
                this._selectedRole = roleView;
                roleView.IsSelected = true;
            }
        }
        private void OnReportSelected(object sender, EventArgs e)
        {
            // Clears the previous row's highlight. It then records the sender as the live view and
            // stores its name in view state for later requests.
            if (this._selectedRole != null)
            {
                this._selectedRole.IsSelected = false;
            }
            this._selectedRole = (RoleView)sender;
            this.SelectedRole = this._selectedRole.Model.Name;
            this._selectedRole.IsSelected = true;
        }
        private ICollection<RoleContract> GetDataSource()
        {
            string orderExpression = null;
            if (!string.IsNullOrEmpty(this.OrderBy))
            {
                // Ascending adds nothing and descending appends " DESC", so Name with Descending
                // becomes Name DESC. An empty OrderBy passes null.
                orderExpression = this.OrderBy + ((this.OrderByDirection == SortDirection.Ascending) ? "" : " DESC");
            }
            return RolesDataSource.SelectRoles(-1, 0, orderExpression);
        }
    }
}
