<%@ Page Language="C#" MasterPageFile="~/admin/Generic.master" Title="Sign in" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:LoginForm ID="_loginForm" runat="server" ConfigurationUrl="~/admin/configuration.aspx" />
</asp:Content>
