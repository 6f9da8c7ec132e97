<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="New model" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:NewModelWizard ID="_wizard" runat="server" CompleteRedirectUrl="~/admin/models.aspx" />
</asp:Content>
