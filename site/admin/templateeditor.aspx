<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Schedule template" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SharedPolicyTemplateEditor ID="_editor" runat="server" ListUrl="~/admin/templates.aspx" />
</asp:Content>
