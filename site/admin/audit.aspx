<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Auditing" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:AuditConfigurationControl ID="_audit" runat="server" />
</asp:Content>
