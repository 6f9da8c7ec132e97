/*
 * Lists agents through a templated control whose layout comes from an embedded .ascx, and handles
 * postbacks that refresh, activate or deactivate an agent. A postback argument has the form
 * "Command$agentId", which AgentView builds for its link. Every handled command rebinds the
 * repeater from the agent data source and refreshes the surrounding UpdatePanel. While items are
 * created, each AgentView gets a reference back to this list so it can target its postbacks here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class AgentList : TemplatedControl, IPostBackEventHandler
    {
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.AgentList.ascx"));
        }

        #region Commands

        internal static class Command
        {
            public const string Refresh = "Refresh";
            public const string Activate = "Activate";
            public const string Deactivate = "Deactivate";
        }

        #endregion

        /// <summary>
        /// The argument is split on '$': "Activate$42" yields command "Activate" and agent id "42".
        /// Refresh uses only the command, and unknown commands fall through the switch doing
        /// nothing.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (string.IsNullOrEmpty(eventArgument)) return;
            var lArgs = eventArgument.Split('$');
            if (lArgs.Length == 0) return;

            var command = lArgs[0];
            switch (command)
            {
                case Command.Refresh:
                    Refresh();
                    break;
                case Command.Activate:
                    ActivateAgent(lArgs[1]);
                    break;
                case Command.Deactivate:
                    DeactivateAgent(lArgs[1]);
                    break;
            }
        }

        protected override void InitializeTemplate()
        {
            // No binding happens without a page or during a callback; otherwise the list is bound
            // on every template initialization.
            if (Page == null || Page.IsCallback) return;
            Refresh();
        }

        private void Refresh()
        {
            // "_list" and "_listHolder" must be IDs inside AgentList.ascx; if the repeater is
            // missing, the refresh does nothing.
            var repeater = Container.FindControl<Repeater>("_list");
            if (repeater == null) return;
            repeater.DataSource = GetDataSource();
            // Attached before DataBind so that items created by this binding reach the handler.
            repeater.ItemCreated += OnLicenseCreated;
            repeater.DataBind();
            // Forces the update panel to re-render so partial postbacks show the rebound list.
            this.With<UpdatePanel>("_listHolder", x => x.Update());
        }

        private void OnLicenseCreated(object sender, RepeaterItemEventArgs e)
        {
            // Header rows hold no AgentView; views get the back reference only when the page has a
            // ScriptManager.
            if (e.Item.ItemType == ListItemType.Header) return;
            var mgr = ScriptManager.GetCurrent(Page);
            var view = e.Item.FindControl("_view") as AgentView;
            if (mgr == null || view == null) return;
            view.List = this;
        }

        private static ICollection<AgentContract> GetDataSource()
        {
            return AgentDataSource.Select();
        }

        /// <summary>
        /// Changes the agent's state through the data source, then rebinds so the list shows its
        /// new status.
        /// </summary>
        private void ActivateAgent(string id)
        {
            AgentDataSource.Activate(id);
            Refresh();
        }

        private void DeactivateAgent(string id)
        {
            AgentDataSource.Deactivate(id);
            Refresh();
        }
    }
}
