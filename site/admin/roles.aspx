<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Roles" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:RoleList ID="_roles" runat="server" />
</asp:Content>
