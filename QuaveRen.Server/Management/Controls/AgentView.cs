/*
 * Shows one agent row inside the agent list's repeater: DataBind takes the current repeater item's
 * data, and UpdateControls copies its fields into child text controls found by ID. The same step
 * turns one hyperlink into an activate or deactivate postback link aimed at the owning AgentList.
 * UpdateControls runs in CreateChildControls only once List is set, and again on every PreRender.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class AgentView : Control
    {
        public AgentList List { get; set; }

        internal AgentContract Agent { get; set; }

        /// <summary>
        /// Extracts the agent data from the data container and sets it to the control property.
        /// </summary>
        public override void DataBind()
        {
            // The binding container's data item must be an AgentContract, or the cast throws
            // InvalidCastException.
            Agent = (AgentContract)DataBinder.GetDataItem(BindingContainer);
        }

        protected override void CreateChildControls()
        {
            // List is assigned by AgentList while items are created; until then child controls are
            // not filled here.
            if (List == null) return;
            UpdateControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            UpdateControls();
        }

        private void UpdateControls()
        {
            SetText("_agentId", () => Agent.Id);
            SetText("_agentHost", () => Agent.Host);
            SetText("_agentVersion", () => Agent.Version);
            SetText("_agentLicenseStatus", () => Agent.LicenseStatus);
            SetText("_agentConnectionStatus", () => Agent.ConnectionStatus);

            var activate = FindControl("_agentActivateAction") as HyperLink;
            if (activate == null || List == null) return;

            // A licensed agent gets a deactivate link, disabled for trial licenses; an unlicensed
            // one gets an activate link.
            if (Agent.IsLicensed)
            {
                activate.Text = SR.AgentView_Deactivate;
                activate.NavigateUrl = GetCommandUrl(AgentList.Command.Deactivate);
                activate.Enabled = !Agent.IsTrial;
                activate.CssClass = "commandDisabled";
            }
            else
            {
                activate.Text = SR.AgentView_Activate;
                activate.NavigateUrl = GetCommandUrl(AgentList.Command.Activate);
            }
        }

        private void SetText(string id, Func<string> get)
        {
            // Controls that are missing or lack text are skipped, and the getter runs only for
            // controls that are found.
            var text = FindControl(id) as ITextControl;
            if (text != null) text.Text = get();
        }

        private string GetCommandUrl(string command)
        {
            var mgr = Page.ClientScript;
            // Joins command and id, e.g. "Deactivate$42", into a postback link that calls
            // RaisePostBackEvent on List.
            return mgr.GetPostBackClientHyperlink(List, string.Join("$", new[] { command, Agent.Id }));
        }
    }
}
