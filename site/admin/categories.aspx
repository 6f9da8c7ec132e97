<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Categories" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:TagTree ID="_categories" runat="server" />
</asp:Content>
