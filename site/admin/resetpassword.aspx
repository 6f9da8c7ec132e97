<%@ Page Language="C#" MasterPageFile="~/admin/Generic.master" Title="Reset password" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ResetPasswordControl ID="_resetPassword" runat="server" />
</asp:Content>
