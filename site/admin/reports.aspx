<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Reports" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ReportList ID="_reports" runat="server" ReportUrl="~/example/reports.aspx" />
</asp:Content>
