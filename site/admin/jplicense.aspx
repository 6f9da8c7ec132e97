<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="License" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:JpLicenseControl ID="_license" runat="server" />
</asp:Content>
