<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-upload">
    <asp:Image ID="_iconNew" runat="server" /> <asp:HyperLink ID="_generate" runat="server" Text="%NewModel_Generate%" />
    <asp:Image ID="_commandSeparator" runat="server" />
    <asp:Image ID="_iconUpload" runat="server" />
    <asp:FileUpload ID="_fileUpload" runat="server" />
    <asp:RegularExpressionValidator ID="_nameValidator" runat="server" ControlToValidate="_fileUpload" Text="*" />
    <asp:CustomValidator ID="_fileValidator" runat="server" Text="*" />
    <asp:LinkButton ID="_upload" runat="server">%ActionLabel_Upload%</asp:LinkButton>
</div>
