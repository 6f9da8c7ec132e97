<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Models" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ModelList ID="_models" runat="server" ReportUrl="~/example/reports.aspx" NewModelWizardUrl="~/admin/newmodel.aspx" ModelEditorUrl="~/admin/modeleditor.aspx" />
</asp:Content>
