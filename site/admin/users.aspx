<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Users" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:UserList ID="_users" runat="server" />
</asp:Content>
