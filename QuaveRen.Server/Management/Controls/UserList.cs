namespace QuaveRen.Server.Management.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using QuaveRen.Server.Management.Data;
    using QuaveRen.Server.Management.Resources;
    

    /// <summary>
    /// Provides control for representing the Users page.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class UserList : TemplatedControl, IPostBackEventHandler
    {
        /// <summary>
        /// Used to create client script to display the Create New User Dialog.
        /// </summary>
        private const string CreateUserCommand = "javascript:{0}.show(function() {{ {1} }});";

        /// <summary>
        /// Used to create client script to display the User Roles Dialog.
        /// </summary>
        private const string ChangeRolesCommand = "javascript:{0}.show('{1}');";

        /// <summary>
        /// Used to create client script to display the Reset User Password Dialog.
        /// </summary>
        private const string ChangePwdCommand = "javascript:{0}.show('{1}',{2}); {2}.show();";

        /// <summary>
        /// Currently selected user view.
        /// </summary>
        private UserView _selectedUser;

        /// <summary>
        /// Dialog that allows to create new user.
        /// </summary>
        private CreateUserWizard _createUserWizard;

        /// <summary>
        /// Dialog that allows to edit users roles.
        /// </summary>
        private UserRolesDialog _userRolesDialog;

        /// <summary>
        /// Panel to reset user's password.
        /// </summary>
        private ResetPasswordPanel _resetPwdPanel;

        /// <summary>
        /// Dialog that allow changing selected user password.
        /// </summary>
        private Dialog _changePwdDialog;

        /// <summary>
        /// Dialog that asks to confirmation user deletion.
        /// </summary>
        private ConfirmationDialog _deleteConfirmationDialog;

        /// <summary>
        /// Defines user icon URL.
        /// </summary>
        public string UserIconUrl
        {
            get { return (string)ViewState["UserIconUrl"] ?? string.Empty; }
            set { ViewState["UserIconUrl"] = value; }
        }

        /// <summary>
        /// Defines new icon URL.
        /// </summary>
        public string NewUserIconUrl
        {
            get { return (string)ViewState["NewUserIconUrl"] ?? string.Empty; }
            set { ViewState["NewUserIconUrl"] = value; }
        }

        /// <summary>
        /// Defines command separator URL.
        /// </summary>
        public string CommandSeparatorUrl
        {
            get { return (string)ViewState["CommandSeparatorUrl"] ?? string.Empty; }
            set { ViewState["CommandSeparatorUrl"] = value; }
        }
        
        /// <summary>
        /// Gets or sets the selected user name.
        /// </summary>
        internal string SelectedUser
        {
            get { return (string)ViewState["SelectedUser"] ?? string.Empty; }
            set { ViewState["SelectedUser"] = value; }
        }

        /// <summary>
        /// Gets or sets the name of column to sorting by.
        /// </summary>
        public string OrderBy
        {
            get { return (string)ViewState["OrderBy"] ?? "Name"; }
            set { ViewState["OrderBy"] = value; }
        }

        /// <summary>
        /// Gets or sets the sort direction to sorting by.
        /// </summary>
        public SortDirection OrderByDirection
        {
            get { return (SortDirection)(ViewState["OrderByDirection"] ?? SortDirection.Ascending); }
            set { ViewState["OrderByDirection"] = value; }
        }

        /// <summary>
        /// Gets the dialog that asks confirmation to delete user.
        /// </summary>
        internal ConfirmationDialog DeleteConfirmationDialog
        {
            get { return _deleteConfirmationDialog; }
        }

        /// <summary>
        /// Gets the javascript to show user roles dialog.
        /// </summary>
        internal string GetEditRolesCommandString(string user)
        {
            return string.Format(ChangeRolesCommand, this._userRolesDialog.InstanceName, StringExtensions.JsEscape(user));
        }

        /// <summary>
        /// Gets the javascript to show reset user password dialog.
        /// </summary>
        internal string GetResetPasswordCommandScript(string user)
        {
            return string.Format(ChangePwdCommand, this._resetPwdPanel.InstanceName, StringExtensions.JsEscape(user), this._changePwdDialog.InstanceName);
        }

        /// <summary>
        /// Gets a built-in <see cref="ITemplate"/> used to host a set of control contained by the current control at design-time.
        /// </summary>
        /// <returns>A built-in <see cref="ITemplate"/> used to host a set of control contained by the current control at design-time.</returns>
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.UserList.ascx"));
        }

        /// <summary>
        /// When implemented by a class, enables a server control to process an event raised when a form is posted to the server.
        /// </summary>
        /// <param name="eventArgument">A string that represents an optional event argument to be passed to the event handler. </param>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (string.IsNullOrEmpty(eventArgument)) 
            {
                return;
            }

            // Arguments are "Command$arg1$arg2"; the first segment picks the command and the rest
            // are checked by count.
            switch (eventArgument.Split('$')[0])
            {
                case Command.OrderBy:
                    var param = eventArgument.Split('$');
                    // Sorting needs exactly "OrderBy$Column$Direction"; other shapes are ignored.
                    if (param.Length != 3)
                    {
                        break;
                    }

                    OrderBy = param[1];
                    // Only "Desc" gives descending; any other value falls back to ascending.
                    OrderByDirection = (param[2] == "Desc") ? SortDirection.Descending : SortDirection.Ascending;
                    Refresh();
                    break;

                case Command.Delete:
                    // A name holding '$' splits into more parts and the delete is ignored.
                    if (eventArgument.Split('$').Length != 2)
                    {
                        break;
                    }

                    var user = eventArgument.Split('$')[1];
                    UsersDataSource.DeleteUser(new UserContract { Name = user });
                    Refresh();
                    break;

                case Command.Refresh:
                    Refresh();
                    break;
            }
        }

        /// <summary>
        /// Sets values to fields of the control in accordance to the current template.
        /// </summary>
        protected override void InitializeTemplate()
        {
            // Dialogs are added before the callback check so they exist on every request,
            // including callbacks.
            Controls.Add(_deleteConfirmationDialog = new ConfirmationDialog());
            Controls.Add(_userRolesDialog = new UserRolesDialog());

            // The reset panel is built inside the dialog template; the Change button below reads
            // its InstanceName, so the dialog must be added first.
            this.Controls.Add(_changePwdDialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 400,
                Height = 250,
                Title = SR.ResetPassword_Title,
                Content = new Template(x => x.Controls.Add(_resetPwdPanel = new ResetPasswordPanel()))
            });
            _changePwdDialog.Buttons.Add(new DialogButton
            {
                Name = SR.UserList_ChangeAction,
                Handler = _resetPwdPanel.InstanceName + ".change()"
            });

            Controls.Add(_createUserWizard = new CreateUserWizard(this));
            // On callbacks the list is not bound and no client links are built.
            if (Page == null || Page.IsCallback)
            {
                return;
            }

            Refresh();

            var scriptManager = Page.ClientScript;
            this.With<Image>("_newIcon", x => x.ImageUrl = NewUserIconUrl);
            // The create dialog runs a Refresh postback when it completes, so the list shows the
            // new user.
            this.With<HyperLink>("_create", x => x.NavigateUrl = string.Format(CreateUserCommand, _createUserWizard.InstanceName, scriptManager.GetPostBackEventReference(this, Command.Refresh)));
        }

        /// <summary>
        /// Builds the Users list.
        /// </summary>
        private void Refresh()
        {
            var list = Container.FindControl<Repeater>("_list");
            // Without a repeater in the template, nothing is bound.
            if (list == null)
            {
                return;
            }
            
            list.DataSource = GetDataSource();
            // Handlers are attached on every Refresh, so a second Refresh in the same request
            // raises each handler again.
            list.ItemCreated += OnUserCreated;
            list.ItemDataBound += OnUserDataBound;
            list.DataBind();
            
            this.With<UpdatePanel>("_listHolder", x => x.Update());
        }

        /// <summary>
        /// Handles the ItemCreated event of the list control.
        /// </summary>
        private void OnUserCreated(object sender, RepeaterItemEventArgs e)
        {
            // The header holds only sort links, not a user view.
            if (e.Item.ItemType == ListItemType.Header)
            {
                BindHeader(e.Item);
                return;
            }

            var scriptManager = ScriptManager.GetCurrent(Page);
            var view = e.Item.FindControl("_view") as UserView;
            // Without a ScriptManager the view is not registered for async postbacks and gets no
            // selection handler.
            if (scriptManager == null || view == null)
            {
                return;
            }

            scriptManager.RegisterAsyncPostBackControl(view);
            view.List = this;
            view.Selected += OnUserSelected;
        }

        /// <summary>
        /// Binds the controls of the Header item.
        /// </summary>
        private void BindHeader(RepeaterItem header)
        {
            var scriptManager = Page.ClientScript;
            // Each link posts back "OrderBy$Column$Dir", the three-part shape RaisePostBackEvent
            // expects.
            With<HyperLink>(header, "_sortByNameAsc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Name", "Asc")));
            With<HyperLink>(header, "_sortByNameDesc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Name", "Desc")));
            With<HyperLink>(header, "_sortByDescriptionAsc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Description", "Asc")));
            With<HyperLink>(header, "_sortByDescriptionDesc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Description", "Desc")));
            With<HyperLink>(header, "_sortByEmailAsc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Email", "Asc")));
            With<HyperLink>(header, "_sortByEmailDesc", x => x.NavigateUrl = scriptManager.GetPostBackClientHyperlink(this, string.Join("$", Command.OrderBy, "Email", "Desc")));
        }

        /// <summary>
        /// Handles the ItemDataBound event of the list control.
        /// </summary>
        private void OnUserDataBound(object sender, RepeaterItemEventArgs e)
        {
            var view = e.Item.FindControl("_view") as UserView;
            // Only the row matching the stored name in view state is marked selected after a
            // rebind.
            if (view == null || SelectedUser != ((UserContract)e.Item.DataItem).Name)
            {
                return;
            }

            _selectedUser = view;
            view.IsSelected = true;
        }

        /// <summary>
        /// Handles the Selected event of single <see cref="UserView"/> instances.
        /// </summary>
        private void OnUserSelected(object sender, EventArgs e)
        {
            // Only one view stays selected; the previous one is cleared first.
            if (_selectedUser != null)
            {
                _selectedUser.IsSelected = false;
            }
            
            _selectedUser = (UserView)sender;
            SelectedUser = _selectedUser.Model.Name;
            _selectedUser.IsSelected = true;
        }

        /// <summary>
        /// Gets the list of users models.
        /// </summary>
        private ICollection<UserContract> GetDataSource()
        {
            string orderBy = null;
            if (!String.IsNullOrEmpty(OrderBy))
            {
                // Gives a string like "Email DESC"; ascending adds no suffix.
                orderBy = OrderBy + ((OrderByDirection == SortDirection.Descending) ? " DESC" : "");
            }

            // The arguments -1 and 0 are passed through unchanged.
            return UsersDataSource.SelectUsers(-1, 0, orderBy);
        }

        /// <summary>
        /// Contains the names of postback commands.
        /// </summary>
        internal static class Command
        {
            /// <summary>
            /// Used in postback string to invoke user deletion action.
            /// </summary>
            public const string Delete = "Delete";

            /// <summary>
            /// Used in postback string to invoke users list refreshing.
            /// </summary>
            public const string Refresh = "Refresh";
            
            /// <summary>
            /// Used in postback string to invoke users list sorting action.
            /// </summary>
            public const string OrderBy = "OrderBy";
        }
    }
}
