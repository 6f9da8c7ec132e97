<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Feedback" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:SubmitFeedbackDialog ID="_feedback" runat="server" />
</asp:Content>
