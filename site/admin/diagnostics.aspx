<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Diagnostics" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:Doctor ID="_doctor" runat="server" />
</asp:Content>
