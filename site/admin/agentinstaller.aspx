<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:AgentInstaller ID="_installer" runat="server" />
</asp:Content>
