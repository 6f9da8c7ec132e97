<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="SMTP" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SmtpConfigurationControl ID="_smtp" runat="server" />
</asp:Content>
