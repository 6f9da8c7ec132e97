<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Dashboard" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:Dashboard ID="_dashboard" runat="server" AgentInstallerUrl="~/admin/agentinstaller.aspx" />
</asp:Content>
