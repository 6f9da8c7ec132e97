<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Agents" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:AgentList ID="_agents" runat="server" />
</asp:Content>
