<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Themes" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ThemeList ID="_themes" runat="server" />
</asp:Content>
