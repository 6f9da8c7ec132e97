<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Agents_Title%</h2>
    <asp:UpdatePanel ID="_listHolder" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%AgentList_Header_ID%</th><th>%AgentList_Header_Host%</th><th>%AgentList_Header_Version%</th><th>%AgentList_Header_ConnectionStatus%</th><th>%AgentList_Header_LicenseStatus%</th><th>%AgentList_Header_Actions%</th></tr></HeaderTemplate>
        <ItemTemplate><tr><td colspan="6"><qr:AgentView ID="_view" runat="server"><asp:HyperLink ID="_agentActivateAction" runat="server" /></qr:AgentView></td></tr></ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    </ContentTemplate></asp:UpdatePanel>
</div>
