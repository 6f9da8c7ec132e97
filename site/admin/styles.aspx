<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Styles" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:StyleList ID="_styles" runat="server" />
</asp:Content>
