<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Security provider" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SecurityProviderConfigControl ID="_securityProvider" runat="server" />
</asp:Content>
