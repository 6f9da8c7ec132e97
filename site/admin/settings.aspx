<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Site settings" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SiteConfigurationControl ID="_settings" runat="server" />
</asp:Content>
