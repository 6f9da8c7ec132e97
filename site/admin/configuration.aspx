<%@ Page Language="C#" MasterPageFile="~/admin/Generic.master" Title="Configuration" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ConfigurationControl ID="_configuration" runat="server" />
</asp:Content>
