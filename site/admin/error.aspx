<%@ Page Language="C#" MasterPageFile="~/admin/Generic.master" Title="Error" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:CustomError ID="_error" runat="server" AdminDiagnosticsUrl="~/admin/diagnostics.aspx" />
</asp:Content>
