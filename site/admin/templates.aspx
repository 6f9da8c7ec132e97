<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Schedule templates" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SharedPolicyTemplateList ID="_templates" runat="server" />
</asp:Content>
