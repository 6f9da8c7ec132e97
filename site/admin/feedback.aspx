<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Feedback" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <p><a id="_openFeedback" href="javascript:window.feedbackDialog.show();">Send feedback</a></p>
    <qr:SubmitFeedbackDialog ID="_feedback" runat="server" />
</asp:Content>
