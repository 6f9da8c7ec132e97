<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Agents_Title%</h2>
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%AgentList_Header_ID%</th><th>%AgentList_Header_Host%</th><th>%AgentList_Header_Version%</th><th>%AgentList_Header_ConnectionStatus%</th><th>%AgentList_Header_LicenseStatus%</th><th>%AgentList_Header_Actions%</th></tr></HeaderTemplate>
        <ItemTemplate><tr><qr:AgentView ID="_view" runat="server"><td><asp:Label ID="_agentId" runat="server" /></td><td><asp:Label ID="_agentHost" runat="server" /></td><td><asp:Label ID="_agentVersion" runat="server" /></td><td><asp:Label ID="_agentConnectionStatus" runat="server" /></td><td><asp:Label ID="_agentLicenseStatus" runat="server" /></td><td><asp:HyperLink ID="_agentActivateAction" runat="server" /></td></qr:AgentView></tr></ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
</div>
