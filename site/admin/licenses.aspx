<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Licenses" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:LicenseList ID="_licenses" runat="server" />
</asp:Content>
