<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Schedule templates" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SharedPolicyTemplateList ID="_templates" runat="server" NewSharedPolicyTemplateEditorUrl="~/admin/templateeditor.aspx" SharedPolicyTemplateEditorUrl="~/admin/templateeditor.aspx" />
</asp:Content>
