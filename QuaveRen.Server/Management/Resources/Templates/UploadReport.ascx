<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-upload">
    <asp:Image ID="_icon" runat="server" />
    <asp:FileUpload ID="_fileUpload" runat="server" />
    <asp:RegularExpressionValidator ID="_nameValidator" runat="server" ControlToValidate="_fileUpload" Text="*" />
    <asp:CustomValidator ID="_fileValidator" runat="server" Text="*" />
    <qr:UploadCodeBasedReportsDialog ID="_uploadCodeBasedReportsDialog" runat="server" />
    <asp:LinkButton ID="_upload" runat="server">%ActionLabel_Upload%</asp:LinkButton>
</div>
